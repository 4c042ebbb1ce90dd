/*
 * Wraps Steam matchmaking as an ILobbyService. Creating, joining and listing lobbies each return a
 * task backed by its own TaskCompletionSource, which the matching CallResult handler completes.
 * Starting a second operation of the same kind fails the earlier task before the new source
 * replaces it. The service tracks the current lobby and the owner it last saw, publishes a Steam
 * connect string on entering and clears rich presence on leaving. It also turns Steam's member,
 * data and join-request broadcasts into its own events. Every public method checks IsAvailable or
 * IsInLobby first and otherwise does nothing or returns an empty, false or failed result.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Elbevo.Services.Interfaces;
using Elbevo.Services.Models.Lobby;
using Steamworks;
using UnityEngine;

namespace Elbevo.Services.Implementations.Steam
{
    /// <summary>
    /// Steamworks-Lobby-Service. Arbeitet ausschliesslich auf dem Unity-Main-Thread
    /// (SteamManager.Update pumpt die Callbacks). Die Lobby ist reines Matchmaking.
    /// </summary>
    public class SteamLobbyService : ILobbyService, IDisposable
    {
        /// <summary>
        /// A CallResult delivers the answer to the single call bound with Set, while a Callback
        /// receives every broadcast of its type. All six stay null when Steam was not initialized
        /// at construction, hence the null checks in Dispose.
        /// </summary>
        private readonly CallResult<LobbyCreated_t> _lobbyCreated;
        private readonly CallResult<LobbyEnter_t> _lobbyEntered;
        private readonly CallResult<LobbyMatchList_t> _lobbyList;
        private readonly Callback<LobbyChatUpdate_t> _chatUpdate;
        private readonly Callback<LobbyDataUpdate_t> _dataUpdate;
        private readonly Callback<GameLobbyJoinRequested_t> _joinRequested;

        /// <summary>
        /// At most one waiting caller per operation kind; each slot is set to null before its
        /// source is completed or failed.
        /// </summary>
        private TaskCompletionSource<ulong> _pendingCreate;
        private TaskCompletionSource<bool> _pendingJoin;
        private TaskCompletionSource<IReadOnlyList<LobbyInfo>> _pendingList;

        /// <summary>
        /// Set to CSteamID.Nil by Leave; every lobby-bound method and every callback filter reads
        /// this field.
        /// </summary>
        private CSteamID _currentLobby;
        /// <summary>The lobby's owner as last seen; after the owner left, Steam already names the next one.</summary>
        private CSteamID _currentOwner;

        public SteamLobbyService()
        {
            if (!SteamManager.Initialized)
            {
                Debug.LogWarning("[SteamLobby] Steam ist nicht initialisiert -- Lobbies stehen nicht zur Verfuegung. " +
                    "Laeuft der Steam-Client, und steht in steam_appid.txt die richtige AppID?");
                return;
            }

            _lobbyCreated = CallResult<LobbyCreated_t>.Create(OnLobbyCreated);
            _lobbyEntered = CallResult<LobbyEnter_t>.Create(OnLobbyEnterResult);
            _lobbyList = CallResult<LobbyMatchList_t>.Create(OnLobbyListResult);
            _chatUpdate = Callback<LobbyChatUpdate_t>.Create(OnChatUpdate);
            _dataUpdate = Callback<LobbyDataUpdate_t>.Create(OnDataUpdate);
            _joinRequested = Callback<GameLobbyJoinRequested_t>.Create(OnJoinRequestedFromSteam);
        }

        public bool IsAvailable => SteamManager.Initialized;

        public bool IsInLobby => _currentLobby.IsValid();

        public string LocalDisplayName => IsAvailable ? SteamFriends.GetPersonaName() : string.Empty;

        public ulong CurrentLobbyId => _currentLobby.m_SteamID;

        /// <summary>
        /// Asks Steam for the live owner, unlike _currentOwner, which keeps the owner seen at
        /// create or join time.
        /// </summary>
        public bool IsOwner => IsInLobby && SteamMatchmaking.GetLobbyOwner(_currentLobby) == SteamUser.GetSteamID();

        public event Action<ulong> OnLobbyEntered;
        public event Action OnLobbyLeft;
        public event Action OnMembersChanged;
        public event Action OnLobbyDataChanged;
        public event Action<ulong> OnJoinRequested;

        /// <summary>
        /// The returned task completes in OnLobbyCreated with the new lobby id, or fails there;
        /// OnLobbyCreated also makes that lobby current, so no JoinAsync follows.
        /// </summary>
        public Task<ulong> CreateAsync(LobbyVisibility visibility, int maxMembers)
        {
            if (!IsAvailable)
            {
                return Task.FromException<ulong>(new InvalidOperationException("Steam ist nicht verfuegbar."));
            }

            // Without this, the earlier caller's task would never complete once its source is
            // overwritten.
            FailPending(ref _pendingCreate, "Es wurde eine zweite Lobby-Erstellung gestartet.");
            _pendingCreate = new TaskCompletionSource<ulong>(TaskCreationOptions.RunContinuationsAsynchronously);

            var call = SteamMatchmaking.CreateLobby(ToSteamType(visibility), maxMembers);
            _lobbyCreated.Set(call);

            return _pendingCreate.Task;
        }

        /// <summary>
        /// Unlike CreateAsync, a missing Steam client yields false rather than a faulted task; an
        /// entry Steam refuses also gives false, while starting a second join fails the first with
        /// an exception.
        /// </summary>
        public Task<bool> JoinAsync(ulong lobbyId)
        {
            if (!IsAvailable)
            {
                return Task.FromResult(false);
            }

            FailPending(ref _pendingJoin, "Es wurde ein zweiter Beitritt gestartet.");
            _pendingJoin = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            var call = SteamMatchmaking.JoinLobby(new CSteamID(lobbyId));
            _lobbyEntered.Set(call);

            return _pendingJoin.Task;
        }

        public void Leave()
        {
            if (!IsInLobby)
            {
                return;
            }

            SteamMatchmaking.LeaveLobby(_currentLobby);
            // Cleared before OnLobbyLeft is raised, so its handlers already see IsInLobby as
            // false.
            _currentLobby = CSteamID.Nil;

            // Connect-String und Spielstatus gelten raumgebunden -- ohne Lobby
            // wuerde der Freund sonst ins Leere einsteigen.
            SteamFriends.ClearRichPresence();
            // Runs after the clear, so only the menu keys remain set.
            PublishMenuStatus();

            OnLobbyLeft?.Invoke();
        }

        public Task<IReadOnlyList<LobbyInfo>> GetListAsync(int maxResults = 50)
        {
            if (!IsAvailable)
            {
                return Task.FromResult<IReadOnlyList<LobbyInfo>>(Array.Empty<LobbyInfo>());
            }

            FailPending(ref _pendingList, "Es wurde eine zweite Lobby-Abfrage gestartet.");
            _pendingList = new TaskCompletionSource<IReadOnlyList<LobbyInfo>>(TaskCreationOptions.RunContinuationsAsynchronously);

            // Only lobbies tagged by OnLobbyCreated with game=elbevo are listed.
            SteamMatchmaking.AddRequestLobbyListStringFilter("game", "elbevo", ELobbyComparison.k_ELobbyComparisonEqual);
            // Both filters apply to the RequestLobbyList call that follows; with the default of
            // 50, at most 50 tagged lobbies come back.
            SteamMatchmaking.AddRequestLobbyListResultCountFilter(maxResults);

            var call = SteamMatchmaking.RequestLobbyList();
            _lobbyList.Set(call);

            return _pendingList.Task;
        }

        /// <summary>
        /// 0 when Steam is not available.
        /// </summary>
        public ulong LocalSteamId => IsAvailable ? SteamUser.GetSteamID().m_SteamID : 0;

        /// <summary>
        /// Queries Steam on each call rather than caching. The owner flag compares every member
        /// with the live owner, so with three members where the second owns the lobby, only that
        /// entry is flagged.
        /// </summary>
        public IReadOnlyList<LobbyMember> GetMembers()
        {
            if (!IsInLobby)
            {
                return Array.Empty<LobbyMember>();
            }

            var owner = SteamMatchmaking.GetLobbyOwner(_currentLobby);
            var count = SteamMatchmaking.GetNumLobbyMembers(_currentLobby);
            var members = new List<LobbyMember>(count);

            for (var index = 0; index < count; index++)
            {
                var steamId = SteamMatchmaking.GetLobbyMemberByIndex(_currentLobby, index);
                members.Add(new LobbyMember(steamId.m_SteamID, SteamFriends.GetFriendPersonaName(steamId), steamId == owner));
            }

            return members;
        }

        /// <summary>
        /// Outside a lobby, writes are dropped and reads return an empty string; this holds for
        /// GetData and both member-data methods too.
        /// </summary>
        public void SetData(string key, string value)
        {
            if (!IsInLobby)
            {
                return;
            }

            SteamMatchmaking.SetLobbyData(_currentLobby, key, value);
        }

        public string GetData(string key)
        {
            if (!IsInLobby)
            {
                return string.Empty;
            }

            return SteamMatchmaking.GetLobbyData(_currentLobby, key);
        }

        /// <summary>
        /// Member data is per user: this writes the local user's value, and GetMemberData reads the
        /// value of the given user.
        /// </summary>
        public void SetMemberData(string key, string value)
        {
            if (!IsInLobby)
            {
                return;
            }

            SteamMatchmaking.SetLobbyMemberData(_currentLobby, key, value);
        }

        public string GetMemberData(ulong steamId, string key)
        {
            if (!IsInLobby)
            {
                return string.Empty;
            }

            return SteamMatchmaking.GetLobbyMemberData(_currentLobby, new CSteamID(steamId), key);
        }

        /// <summary>
        /// The invite dialog needs a lobby to invite into; the friends overlay needs only Steam.
        /// </summary>
        public void OpenInviteOverlay()
        {
            if (IsInLobby)
            {
                SteamFriends.ActivateGameOverlayInviteDialog(_currentLobby);
            }
        }

        public void OpenFriendsOverlay()
        {
            if (IsAvailable)
            {
                SteamFriends.ActivateGameOverlay("Friends");
            }
        }

        /// <summary>
        /// Example: for lobby id 12345 the value becomes +connect_lobby 12345. Called from
        /// OnLobbyCreated and from a successful OnLobbyEnterResult, once _currentLobby is set.
        /// </summary>
        private void PublishRichPresence()
        {
            // Connect-String fuer den Beitritt ueber die Steam-Freundesliste.
            SteamFriends.SetRichPresence("connect", string.Format("+connect_lobby {0}", _currentLobby.m_SteamID));
        }

        /// <summary>Status in der Lobby: Map und Spielerzahl fuer die Steam-Freundesliste.</summary>
        public void PublishLobbyStatus(string mapName, int numPlayers, int maxPlayers)
        {
            // Sets the display key, gamestatus InLobby, the map and both player counts as strings;
            // the connect string is left as it was.
            if (!IsAvailable)
            {
                return;
            }

            SteamFriends.SetRichPresence("steam_display", "#StatusFormat");
            SteamFriends.SetRichPresence("gamestatus", "InLobby");
            SteamFriends.SetRichPresence("map", mapName);
            SteamFriends.SetRichPresence("numplayers", numPlayers.ToString());
            SteamFriends.SetRichPresence("maxplayers", maxPlayers.ToString());
        }

        /// <summary>Im Hauptmenue: Status ohne Raumdaten und ohne Connect-String.</summary>
        public void PublishMenuStatus()
        {
            // Only overwrites the display and gamestatus keys; map and player counts from earlier
            // calls stay unless ClearRichPresence ran first, as it does in Leave.
            if (!IsAvailable)
            {
                return;
            }

            SteamFriends.SetRichPresence("steam_display", "#StatusFormat");
            SteamFriends.SetRichPresence("gamestatus", "AtMainMenu");
        }

        public void PublishIngameStatus(string mapName, int numPlayers)
        {
            // The same keys as PublishLobbyStatus except maxplayers, with gamestatus InGame.
            if (!IsAvailable)
            {
                return;
            }

            SteamFriends.SetRichPresence("steam_display", "#StatusFormat");
            SteamFriends.SetRichPresence("gamestatus", "InGame");
            SteamFriends.SetRichPresence("map", mapName);
            SteamFriends.SetRichPresence("numplayers", numPlayers.ToString());
        }

        /// <summary>
        /// Leave runs first so Steam, rich presence and OnLobbyLeft subscribers are updated while
        /// the handlers still exist.
        /// </summary>
        public void Dispose()
        {
            Leave();

            _lobbyCreated?.Dispose();
            _lobbyEntered?.Dispose();
            _lobbyList?.Dispose();
            _chatUpdate?.Dispose();
            _dataUpdate?.Dispose();
            _joinRequested?.Dispose();
        }

        /// <summary>
        /// On an I/O failure or any result other than OK, the pending create fails with a logged
        /// reason; otherwise the new lobby becomes current with the local user as owner.
        /// </summary>
        private void OnLobbyCreated(LobbyCreated_t result, bool ioFailure)
        {
            if (ioFailure || result.m_eResult != EResult.k_EResultOK)
            {
                CompletePendingWithError(ref _pendingCreate, "Lobby konnte nicht erstellt werden: " +
                    (ioFailure ? "Verbindungsfehler" : result.m_eResult.ToString()));
                return;
            }

            // Only the creator tags the lobby; lobbies that lack game=elbevo are left out of
            // GetListAsync.
            _currentLobby = new CSteamID(result.m_ulSteamIDLobby);
            _currentOwner = SteamUser.GetSteamID();
            SteamMatchmaking.SetLobbyData(_currentLobby, "game", "elbevo");
            // Der Display-Name des Lobbyowners steht im Lobby-Eintrag -- kein Steam-Roundtrip beim Klick.
            SteamMatchmaking.SetLobbyData(_currentLobby, "owner", SteamFriends.GetPersonaName());

            PublishRichPresence();

            // The slot is cleared first so a later CreateAsync finds nothing to fail; the task
            // completes before OnLobbyEntered is raised.
            var pending = _pendingCreate;
            _pendingCreate = null;
            pending?.TrySetResult(_currentLobby.m_SteamID);
            OnLobbyEntered?.Invoke(_currentLobby.m_SteamID);
        }

        /// <summary>
        /// Completes JoinAsync with true only when there was no I/O failure and Steam returned the
        /// success response; any other response gives false instead of an exception.
        /// </summary>
        private void OnLobbyEnterResult(LobbyEnter_t result, bool ioFailure)
        {
            var success = !ioFailure && result.m_EChatRoomEnterResponse ==
                (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;

            if (success)
            {
                _currentLobby = new CSteamID(result.m_ulSteamIDLobby);
                // Read right after entering; this is the owner OnChatUpdate watches for.
                _currentOwner = SteamMatchmaking.GetLobbyOwner(_currentLobby);
                PublishRichPresence();
            }

            var pending = _pendingJoin;
            _pendingJoin = null;
            pending?.TrySetResult(success);

            if (success)
            {
                OnLobbyEntered?.Invoke(_currentLobby.m_SteamID);
            }
        }

        /// <summary>
        /// Fails GetListAsync only on an I/O failure; otherwise it completes with the matching
        /// lobbies, which may be an empty list.
        /// </summary>
        private void OnLobbyListResult(LobbyMatchList_t result, bool ioFailure)
        {
            if (ioFailure)
            {
                CompletePendingWithError(ref _pendingList, "Lobby-Liste konnte nicht abgerufen werden.");
                return;
            }

            var lobbies = new List<LobbyInfo>((int)result.m_nLobbiesMatching);

            // Steam's count is unsigned, so the index runs as uint and is cast for
            // GetLobbyByIndex.
            for (var index = 0U; index < result.m_nLobbiesMatching; index++)
            {
                var lobby = SteamMatchmaking.GetLobbyByIndex((int)index);
                // MaxMembers comes from the maxplayers value: 8 parses to 8, and a missing or
                // non-numeric value gives 0; OwnerName is the owner value the creator wrote.
                lobbies.Add(new LobbyInfo
                {
                    Id = lobby.m_SteamID,
                    OwnerName = SteamMatchmaking.GetLobbyData(lobby, "owner"),
                    MapName = SteamMatchmaking.GetLobbyData(lobby, "map"),
                    MemberCount = SteamMatchmaking.GetNumLobbyMembers(lobby),
                    MaxMembers = ParseOrZero(SteamMatchmaking.GetLobbyData(lobby, "maxplayers"))
                });
            }

            var pending = _pendingList;
            _pendingList = null;
            pending?.TrySetResult(lobbies);
        }

        private void OnChatUpdate(LobbyChatUpdate_t update)
        {
            if (update.m_ulSteamIDLobby != _currentLobby.m_SteamID)
            {
                return;
            }

            // Leaving the host closes the lobby: the member leaves it too.
            const EChatMemberStateChange gone = EChatMemberStateChange.k_EChatMemberStateChangeLeft | EChatMemberStateChange.k_EChatMemberStateChangeDisconnected;
            // The flags form a bit set, so the mask test is true when either flag is present,
            // alone or with others; any other change, including an ordinary member leaving, only
            // raises OnMembersChanged.
            if (((EChatMemberStateChange)update.m_rgfChatMemberStateChange & gone) != 0 && update.m_ulSteamIDUserChanged == _currentOwner.m_SteamID)
            {
                Leave();
                return;
            }

            OnMembersChanged?.Invoke();
        }

        private void OnDataUpdate(LobbyDataUpdate_t update)
        {
            // The event carries no key, so listeners re-read whatever data they need.
            if (update.m_ulSteamIDLobby != _currentLobby.m_SteamID)
            {
                return;
            }

            OnLobbyDataChanged?.Invoke();
        }

        private void OnJoinRequestedFromSteam(GameLobbyJoinRequested_t request)
        {
            // Only forwards the lobby id the player picked in Steam; joining is left to the
            // subscribers, for example through JoinAsync.
            OnJoinRequested?.Invoke(request.m_steamIDLobby.m_SteamID);
        }

        /// <summary>
        /// Any value other than Private or FriendsOnly, Public included, maps to a public lobby.
        /// </summary>
        private static ELobbyType ToSteamType(LobbyVisibility visibility)
        {
            switch (visibility)
            {
                case LobbyVisibility.Private:
                    return ELobbyType.k_ELobbyTypePrivate;
                case LobbyVisibility.FriendsOnly:
                    return ELobbyType.k_ELobbyTypeFriendsOnly;
                default:
                    return ELobbyType.k_ELobbyTypePublic;
            }
        }

        /// <summary>
        /// Null, empty or non-numeric input gives 0.
        /// </summary>
        private static int ParseOrZero(string value)
        {
            return int.TryParse(value, out var parsed) ? parsed : 0;
        }

        /// <summary>
        /// Fails a superseded request without logging; the ref parameter lets it clear the caller's
        /// slot before the exception is set.
        /// </summary>
        private static void FailPending<T>(ref TaskCompletionSource<T> pending, string reason)
        {
            if (pending == null)
            {
                return;
            }

            var stale = pending;
            pending = null;
            stale.TrySetException(new InvalidOperationException(reason));
        }

        /// <summary>
        /// Used for failures Steam reports: it always logs the message, then fails the pending task
        /// if one is waiting.
        /// </summary>
        private static void CompletePendingWithError<T>(ref TaskCompletionSource<T> pending, string message)
        {
            Debug.LogWarning("[SteamLobby] " + message);

            var stale = pending;
            pending = null;
            stale?.TrySetException(new InvalidOperationException(message));
        }
    }
}
