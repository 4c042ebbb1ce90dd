/*
 * Fetches the current shop offer and buys a shop item by its Guid, both asynchronously.
 */
using System;
using System.Threading.Tasks;
using Elbevo.Services.Models.GameApi;

namespace Elbevo.Services.Interfaces
{
    /// <summary>
    /// GameApi shop calls.
    /// </summary>
    public interface IShopApiClient
    {
        Task<ShopOfferDto> GetOffer();

        Task<PurchaseResultDto> Purchase(Guid shopItemId);
    }
}
