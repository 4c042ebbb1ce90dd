/*
 * Adds a fixed 500 test coins to the shared offline balance on each purchase and returns the new
 * total in an already completed task, without any store or backend.
 */
using System.Threading.Tasks;
using Elbevo.Services.Interfaces;
using Elbevo.Services.Models.GameApi;

namespace Elbevo.Services.Implementations.Offline
{
    public class OfflineCurrencyPurchaseFlow : ICurrencyPurchaseFlow
    {
        private const int TestCoinsGranted = 500;

        private readonly OfflineState _state;

        public OfflineCurrencyPurchaseFlow(OfflineState state)
        {
            _state = state;
        }

        public Task<CurrencyPurchaseResultDto> BuyTestProductAsync()
        {
            _state.Balance += TestCoinsGranted;
            return Task.FromResult(new CurrencyPurchaseResultDto { Balance = _state.Balance });
        }
    }
}
