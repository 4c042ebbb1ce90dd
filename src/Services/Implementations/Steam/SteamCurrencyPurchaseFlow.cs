/*
 * Runs a test currency purchase in three steps. The backend creates the order, the flow waits up
 * to two minutes for Steam to report whether the player authorized that order, and the backend
 * then confirms it with that outcome. The confirm call is made whether the player authorized,
 * refused or let the wait time out.
 */
using System;
using System.Threading.Tasks;
using Elbevo.Services.Interfaces;
using Elbevo.Services.Models.GameApi;
using Steamworks;
using UnityEngine;

namespace Elbevo.Services.Implementations.Steam
{
    /// <summary>
    /// Waehrungskauf ueber den Steam-Store. Die Bestellung legt das Backend an, Steam meldet
    /// die Autorisierung durch den Spieler, und das Backend bestaetigt den Kauf.
    /// </summary>
    public class SteamCurrencyPurchaseFlow : ICurrencyPurchaseFlow
    {
        private static readonly TimeSpan AuthorizationTimeout = TimeSpan.FromMinutes(2);

        private readonly ICurrencyPurchaseApiClient _purchaseApi;

        private Callback<MicroTxnAuthorizationResponse_t> _authorizationResponse;
        private TaskCompletionSource<bool> _pendingAuthorization;
        /// <summary>
        /// The order id a Steam callback must match; Steam's unsigned id is cast to long for the
        /// comparison.
        /// </summary>
        private long _pendingOrderId;

        public SteamCurrencyPurchaseFlow(ICurrencyPurchaseApiClient purchaseApi)
        {
            _purchaseApi = purchaseApi;
        }

        public async Task<CurrencyPurchaseResultDto> BuyTestProductAsync()
        {
            var init = await _purchaseApi.InitTestPurchase();

            if (_authorizationResponse == null)
            {
                // Registered once and kept, so later purchases reuse the same callback.
                _authorizationResponse = Callback<MicroTxnAuthorizationResponse_t>.Create(OnAuthorizationResponse);
            }

            _pendingOrderId = init.OrderId;
            _pendingAuthorization = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            var confirmation = await Task.WhenAny(_pendingAuthorization.Task, Task.Delay(AuthorizationTimeout));
            // A timeout counts the same as a refusal: ordered becomes false, and the backend is
            // told so.
            var ordered = confirmation == _pendingAuthorization.Task && _pendingAuthorization.Task.Result;

            return await _purchaseApi.ConfirmPurchase(init.OrderId, ordered);
        }

        private void OnAuthorizationResponse(MicroTxnAuthorizationResponse_t response)
        {
            if ((long)response.m_ulOrderID != _pendingOrderId)
            {
                return;
            }

            _pendingAuthorization?.TrySetResult(response.m_bAuthorized != 0);
        }
    }
}
