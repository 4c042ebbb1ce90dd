/*
 * Runs a complete test-product purchase and resolves to its result.
 */
using System.Threading.Tasks;
using Elbevo.Services.Models.GameApi;

namespace Elbevo.Services.Interfaces
{
    public interface ICurrencyPurchaseFlow
    {
        Task<CurrencyPurchaseResultDto> BuyTestProductAsync();
    }
}
