/*
 * Starts a test purchase, then confirms an order by id, passing whether it was authorized.
 */
using System.Threading.Tasks;
using Elbevo.Services.Models.GameApi;

namespace Elbevo.Services.Interfaces
{
    /// <summary>
    /// GameApi purchase calls.
    /// </summary>
    public interface ICurrencyPurchaseApiClient
    {
        Task<InitPurchaseResultDto> InitTestPurchase();

        Task<CurrencyPurchaseResultDto> ConfirmPurchase(long orderId, bool authorized);
    }
}
