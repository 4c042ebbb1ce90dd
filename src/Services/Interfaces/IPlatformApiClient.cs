using System.Threading.Tasks;
using Elbevo.Services.Models.Platform;

namespace Elbevo.Services.Interfaces
{
    /// <summary>
    /// The third-party platform account service, separate from the Game API
    /// (IGameApiClient) - not interchangeable.
    /// </summary>
    public interface IPlatformApiClient
    {
        /// <summary>
        /// The access token platform calls are authenticated with.
        /// </summary>
        Task<string> GetAccessTokenAsync();

        /// <summary>
        /// Fetches the player's platform profile.
        /// </summary>
        Task<PlayerDto> GetProfile();
    }
}
