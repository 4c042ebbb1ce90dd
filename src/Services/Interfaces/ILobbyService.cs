using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Elbevo.Services.Models.Lobby;

namespace Elbevo.Services.Interfaces
{
    /// <summary>
    /// The Steam lobby abstracted away from gameplay code, so the screens depend
    /// only on this interface and keep compiling when Steam is absent from the build.
    ///
    /// Everything is a no-op while IsAvailable is false (Steam not running), so callers
    /// can invoke freely without guarding.
    /// </summary>
    public interface ILobbyService
    {
        /// <summary>True when Steamworks initialized - lobbies only work in a Steam-launched game.</summary>
        bool IsAvailable { get; }

        /// <summary>True between entering a lobby (created or joined) and leaving it.</summary>
        bool IsInLobby { get; }

        /// <summary>The local player's persona name, for display in guest lists.</summary>
        string LocalDisplayName { get; }

        /// <summary>The lobby being hosted or joined; 0 while not in one.</summary>
        ulong CurrentLobbyId { get; }

        /// <summary>True when the local client owns the current lobby (the "host").</summary>
        bool IsOwner { get; }

        /// <summary>Raised once a lobby has been entered.</summary>
        event Action<ulong> OnLobbyEntered;

        /// <summary>Raised once the lobby has been left.</summary>
        event Action OnLobbyLeft;

        /// <summary>Raised whenever a guest joins or leaves.</summary>
        event Action OnMembersChanged;

        /// <summary>Raised when shared lobby data changed.</summary>
        event Action OnLobbyDataChanged;

        /// <summary>
        /// Raised when the local user accepted an invite to a lobby. The value is the
        /// target lobby's SteamID.
        /// </summary>
        event Action<ulong> OnJoinRequested;

        /// <summary>Creates a lobby with the given visibility and member cap; resolves to its SteamID.</summary>
        Task<ulong> CreateAsync(LobbyVisibility visibility, int maxMembers);

        /// <summary>Joins the lobby with the given SteamID; resolves to whether it was entered.</summary>
        Task<bool> JoinAsync(ulong lobbyId);

        /// <summary>Leaves the current lobby, if any.</summary>
        void Leave();

        /// <summary>Lists joinable lobbies.</summary>
        Task<IReadOnlyList<LobbyInfo>> GetListAsync(int maxResults = 50);

        /// <summary>The members of the current lobby; empty when not in one.</summary>
        IReadOnlyList<LobbyMember> GetMembers();

        /// <summary>The local player's SteamID; 0 while Steam is unavailable.</summary>
        ulong LocalSteamId { get; }

        /// <summary>
        /// Owner-only: writes a key/value into the current lobby's shared data, readable by
        /// every member.
        /// </summary>
        void SetData(string key, string value);

        /// <summary>Reads shared data from the current lobby.</summary>
        string GetData(string key);

        /// <summary>
        /// Sets one key on the local member's own lobby data, readable by the rest of the
        /// lobby via GetMemberData.
        /// </summary>
        void SetMemberData(string key, string value);

        /// <summary>
        /// The value another lobby member set for this key (via SetMemberData).
        /// </summary>
        string GetMemberData(ulong steamId, string key);

        /// <summary>Opens the native Steam overlay's invite dialog for the current lobby.</summary>
        void OpenInviteOverlay();

        /// <summary>Opens the native Steam overlay's friends list.</summary>
        void OpenFriendsOverlay();

        /// <summary>
        /// Publishes the player's current lobby status to the native Steam rich
        /// presence. Discord presence is separate (IDiscordService).
        /// </summary>
        void PublishLobbyStatus(string mapName, int numPlayers, int maxPlayers);

        /// <summary>Publishes the main-menu status.</summary>
        void PublishMenuStatus();

        /// <summary>Publishes an in-map status.</summary>
        void PublishIngameStatus(string mapName, int membersCount);
    }
}
