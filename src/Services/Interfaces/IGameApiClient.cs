using System;
using System.Threading.Tasks;
using Elbevo.Core.ECS.Entities;
using Elbevo.Services.Models.GameApi;

namespace Elbevo.Services.Interfaces
{
    public interface IGameApiClient
    {
        /// <summary>
        /// Authorizes against the Game API. IsInitialized flips true on success.
        /// </summary>
        Task Init();

        /// <summary>
        /// Ends the current session, so a fresh Init re-handshakes.
        /// </summary>
        Task Stop();

        /// <summary>
        /// Loads the player's data on game enter.
        /// </summary>
        Task GetInitPlayerData();

        /// <summary>
        /// Sets the player's skin and resolves to the stored skin data.
        /// </summary>
        Task<SkinDataDto> SetSkin(SkinDataDto skinData);

        /// <summary>
        /// Raised when Init has connected.
        /// </summary>
        event Action OnConnectedToServices;

        /// <summary>
        /// Delivers the data fetched by GetInitPlayerData.
        /// </summary>
        event Action<InitPlayerData> OnPlayerDataLoaded;

        bool IsInitialized { get; }
    }
}
