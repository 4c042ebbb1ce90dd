using System;
using System.Threading.Tasks;
using Elbevo.Services.Models.GameApi;

namespace Elbevo.Services.Interfaces
{
    /// <summary>
    /// The high-level matchmaking flow behind the main menu's lobby: host or join,
    /// backed by the Steam lobby and the Game API match endpoints.
    /// LobbyHost.cs drives the UI off this service instead of owning Steam and API
    /// calls itself.
    /// </summary>
    public interface IMatchFlow
    {
        /// <summary>
        /// True only on the client that created the lobby.
        /// </summary>
        bool IsHost { get; }

        bool IsInLobby { get; }

        /// <summary>False when the game was launched outside Steam.</summary>
        bool IsSteamAvailable { get; }

        /// <summary>The local player's persona name.</summary>
        string LocalDisplayName { get; }

        /// <summary>
        /// Raised with a fresh snapshot of the lobby each time it changes.
        /// </summary>
        event Action<LobbyStateDto> OnLobbyStateChanged;

        /// <summary>Raised once the host has created the lobby.</summary>
        event Action OnHostStarted;

        /// <summary>
        /// Raised once the match's game server is allocated, handing over its
        /// connection info.
        /// </summary>
        event Action<GameServerInfo> OnGameAllocated;

        /// <summary>Raised once the lobby has closed.</summary>
        event Action OnLobbyClosed;

        /// <summary>Raised when the match could not be set up.</summary>
        event Action<string> OnMatchFailed;

        /// <summary>
        /// Raised whenever a lobby invite is accepted for this client. Only relevant
        /// while on the main menu; an invite that arrives in-game is latched via
        /// TryTakePendingInvite() instead so it is never lost on a scene change.
        /// </summary>
        event Action<Guid> OnInviteAccepted;

        /// <summary>
        /// Returns and clears an invite that arrived too early to act on (cold
        /// start, or while in-game); call from the menu host's OnEnable.
        /// </summary>
        bool TryTakePendingInvite(out Guid lobbyId);

        /// <summary>
        /// Creates the lobby and the match as host.
        /// </summary>
        Task HostAsync(string mapName, int maxPlayers, bool isPrivate, byte weaponSet, int matchDurationMinutes, bool friendlyFire, int botCount);

        /// <summary>
        /// Switches this client's team while the match is still gathering.
        /// </summary>
        Task SetTeamAsync(byte team);

        /// <summary>
        /// Host-only: switches one bot's team while the match is still gathering.
        /// </summary>
        Task SetBotTeamAsync(int botIndex, byte team);

        /// <summary>Opens the native Steam overlay's friends list.</summary>
        void OpenFriendsOverlay();

        /// <summary>
        /// Lists the joinable matches.
        /// </summary>
        Task<LobbyListDto> GetLobbyListAsync();

        /// <summary>Joins the lobby, e.g. one delivered by OnInviteAccepted.</summary>
        Task JoinAsync(Guid lobbyId);

        /// <summary>
        /// Leaves both the lobby and the match.
        /// </summary>
        Task LeaveAsync();

        /// <summary>Host-only: starts the match.</summary>
        Task StartAsync();
    }
}
