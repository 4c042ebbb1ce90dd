// Stand-in for Steamworks.NET (the Steam client API) and its sample SteamManager: only the members the game calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
namespace Steamworks
{
    public static class SteamAPI
    {
        private static readonly ConcurrentQueue<Action> s_pending = new ConcurrentQueue<Action>();
        private static ulong s_lastCall;

        // The folder that clients on this machine share: ELBEVO_STEAM_DIR, read on each use (default: elbevo-steam in the temp folder).
        internal static string Folder => Environment.GetEnvironmentVariable("ELBEVO_STEAM_DIR") ?? Path.Combine(Path.GetTempPath(), "elbevo-steam");

        /// <summary>
        /// Always reports success. Steamworks.NET's Init returns false when the Steam client isn't
        /// running or the app can't be initialised, and SteamManager then stays uninitialised.
        /// </summary>
        public static bool Init() => true;
        /// <summary>
        /// The body is empty in this stub. In Steamworks.NET, Shutdown releases the Steam API for
        /// the process.
        /// </summary>
        public static void Shutdown() { }

        // Delivers the queued callbacks and call results on the calling (main) thread.
        public static void RunCallbacks()
        {
            SteamMicroTxn.Poll();
            SteamFriends.Poll();
            SteamMatchmaking.Poll();
            while (s_pending.TryDequeue(out var dispatch))
                dispatch();
        }

        internal static void Post<T>(T data) => s_pending.Enqueue(() => Callback<T>.Dispatch(data));

        internal static SteamAPICall_t PostResult<T>(T data)
        {
            var call = new SteamAPICall_t(++s_lastCall);
            s_pending.Enqueue(() => CallResult<T>.Dispatch(call, data));
            return call;
        }
    }

    public sealed class Callback<T> : IDisposable
    {
        public delegate void DispatchDelegate(T param);
        private static readonly List<Callback<T>> s_registered = new List<Callback<T>>();
        private readonly DispatchDelegate _func;
        private Callback(DispatchDelegate func) { _func = func; }
        public static Callback<T> Create(DispatchDelegate func)
        {
            var callback = new Callback<T>(func);
            lock (s_registered) s_registered.Add(callback);
            return callback;
        }
        public void Dispose() { lock (s_registered) s_registered.Remove(this); }
        internal static bool Listening { get { lock (s_registered) return s_registered.Count > 0; } }
        internal static void Dispatch(T data)
        {
            Callback<T>[] targets;
            lock (s_registered) targets = s_registered.ToArray();
            foreach (var callback in targets) callback._func(data);
        }
    }

    public sealed class CallResult<T> : IDisposable
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);
        private static readonly List<CallResult<T>> s_registered = new List<CallResult<T>>();
        private APIDispatchDelegate _func;
        private SteamAPICall_t _call;
        public static CallResult<T> Create(APIDispatchDelegate func = null) => new CallResult<T> { _func = func };
        public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
        {
            if (func != null) _func = func;
            _call = hAPICall;
            lock (s_registered) if (!s_registered.Contains(this)) s_registered.Add(this);
        }
        public void Dispose() { lock (s_registered) s_registered.Remove(this); }
        internal static void Dispatch(SteamAPICall_t call, T data)
        {
            CallResult<T>[] targets;
            lock (s_registered) targets = s_registered.FindAll(r => r._call.m_SteamAPICall == call.m_SteamAPICall).ToArray();
            foreach (var result in targets)
            {
                result.Dispose();
                // The second argument is always false here, so a handler's I/O-failure branch
                // never runs. Steam passes true when the call could not complete.
                result._func?.Invoke(data, false);
            }
        }
    }

    public struct SteamAPICall_t
    {
        public ulong m_SteamAPICall;
        public SteamAPICall_t(ulong value) { m_SteamAPICall = value; }
    }
    public struct CSteamID
    {
        public ulong m_SteamID;
        public static readonly CSteamID Nil = default;
        public CSteamID(ulong id) { m_SteamID = id; }
        /// <summary>
        /// In this stub, only zero counts as invalid. Steamworks.NET's IsValid also checks the
        /// account type, universe and instance bits, so an arbitrary nonzero number is valid here
        /// but not there.
        /// </summary>
        public bool IsValid() => m_SteamID != 0;
        public static bool operator ==(CSteamID x, CSteamID y) => x.m_SteamID == y.m_SteamID;
        public static bool operator !=(CSteamID x, CSteamID y) => x.m_SteamID != y.m_SteamID;
        public override bool Equals(object other) => other is CSteamID id && id == this;
        public override int GetHashCode() => m_SteamID.GetHashCode();
    }
    public struct HAuthTicket
    {
        public uint m_HAuthTicket;
        public static readonly HAuthTicket Invalid = default;
        public HAuthTicket(uint value) { m_HAuthTicket = value; }
        public static bool operator ==(HAuthTicket x, HAuthTicket y) => x.m_HAuthTicket == y.m_HAuthTicket;
        public static bool operator !=(HAuthTicket x, HAuthTicket y) => x.m_HAuthTicket != y.m_HAuthTicket;
        public override bool Equals(object other) => other is HAuthTicket t && t == this;
        public override int GetHashCode() => (int)m_HAuthTicket;
    }
    public struct SteamNetworkingIdentity { }
    public enum EResult { k_EResultNone = 0, k_EResultOK = 1, k_EResultFail = 2 }
    public enum ELobbyType { k_ELobbyTypePrivate = 0, k_ELobbyTypeFriendsOnly = 1, k_ELobbyTypePublic = 2, k_ELobbyTypeInvisible = 3 }
    public enum ELobbyComparison { k_ELobbyComparisonEqual = 0 }
    public enum EChatRoomEnterResponse { k_EChatRoomEnterResponseSuccess = 1, k_EChatRoomEnterResponseDoesntExist = 2, k_EChatRoomEnterResponseFull = 4 }
    [Flags] public enum EChatMemberStateChange { k_EChatMemberStateChangeEntered = 1, k_EChatMemberStateChangeLeft = 2, k_EChatMemberStateChangeDisconnected = 4 }

    public struct LobbyCreated_t { public EResult m_eResult; public ulong m_ulSteamIDLobby; }
    public struct LobbyEnter_t { public ulong m_ulSteamIDLobby; public uint m_EChatRoomEnterResponse; }
    public struct LobbyMatchList_t { public uint m_nLobbiesMatching; }
    public struct LobbyChatUpdate_t { public ulong m_ulSteamIDLobby; public ulong m_ulSteamIDUserChanged; public ulong m_ulSteamIDMakingChange; public uint m_rgfChatMemberStateChange; }
    public struct LobbyDataUpdate_t { public ulong m_ulSteamIDLobby; }
    public struct GameLobbyJoinRequested_t { public CSteamID m_steamIDLobby; }
    public struct GetAuthSessionTicketResponse_t { public HAuthTicket m_hAuthTicket; public EResult m_eResult; }
    public struct MicroTxnAuthorizationResponse_t { public ulong m_ulOrderID; public byte m_bAuthorized; }

    // The local user: ELBEVO_STEAM_ID and ELBEVO_STEAM_NAME, with defaults.
    public static class SteamUser
    {
        private static uint s_lastTicket;
        internal static ulong Id => ulong.TryParse(Environment.GetEnvironmentVariable("ELBEVO_STEAM_ID"), out var id) ? id : 76561190000000001UL;
        internal static string Name => Environment.GetEnvironmentVariable("ELBEVO_STEAM_NAME") ?? "Player";

        public static CSteamID GetSteamID() => new CSteamID(Id);

        // The ticket is "<steam id>:<persona name>" in UTF-8; Steam confirms it through GetAuthSessionTicketResponse_t.
        public static HAuthTicket GetAuthSessionTicket(byte[] pTicket, int cbMaxTicket, out uint pcbTicket, ref SteamNetworkingIdentity pSteamNetworkingIdentity)
        {
            var ticket = Encoding.UTF8.GetBytes(Id + ":" + Name);
            pcbTicket = 0;
            if (ticket.Length > cbMaxTicket) return HAuthTicket.Invalid;
            ticket.CopyTo(pTicket, 0);
            pcbTicket = (uint)ticket.Length;
            var handle = new HAuthTicket(++s_lastTicket);
            SteamAPI.Post(new GetAuthSessionTicketResponse_t { m_hAuthTicket = handle, m_eResult = EResult.k_EResultOK });
            return handle;
        }
        /// <summary>
        /// The body is empty in this stub. In Steam, CancelAuthTicket invalidates the ticket so it
        /// can no longer be used.
        /// </summary>
        public static void CancelAuthTicket(HAuthTicket hAuthTicket) { }
    }
    // Persona names of others come from the lobbies this client is in; rich presence and the overlay are printed.
    public static class SteamFriends
    {
        private static readonly Dictionary<string, string> s_richPresence = new Dictionary<string, string>();

        public static string GetPersonaName() => SteamUser.Name;
        public static string GetFriendPersonaName(CSteamID steamIDFriend) =>
            steamIDFriend.m_SteamID == SteamUser.Id ? SteamUser.Name : SteamMatchmaking.MemberName(steamIDFriend.m_SteamID) ?? string.Empty;
        /// <summary>
        /// This stub always returns true and applies no length or count limits. Steam returns false
        /// when a key or value exceeds its limits.
        /// </summary>
        public static bool SetRichPresence(string pchKey, string pchValue)
        {
            if (s_richPresence.TryGetValue(pchKey, out var old) && old == pchValue) return true;
            s_richPresence[pchKey] = pchValue;
            UnityEngine.Debug.Log($"[Steam] rich presence {pchKey} = {pchValue}");
            return true;
        }
        public static void ClearRichPresence()
        {
            s_richPresence.Clear();
            UnityEngine.Debug.Log("[Steam] rich presence cleared");
        }
        public static void ActivateGameOverlay(string pchDialog) => UnityEngine.Debug.Log($"[Steam] overlay opens: {pchDialog}");
        public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby) => UnityEngine.Debug.Log($"[Steam] overlay opens: invite friends to lobby {steamIDLobby.m_SteamID}");

        // This user accepts an invite in Steam: a file "<steam id>" in "invites" under ELBEVO_STEAM_DIR that holds the
        // lobby's id becomes GameLobbyJoinRequested_t.
        internal static void Poll()
        {
            var file = Path.Combine(SteamAPI.Folder, "invites", SteamUser.Id.ToString());
            if (!File.Exists(file) || !Callback<GameLobbyJoinRequested_t>.Listening) return;
            var lobby = File.ReadAllText(file).Trim();
            File.Delete(file);
            if (ulong.TryParse(lobby, out var id)) SteamAPI.Post(new GameLobbyJoinRequested_t { m_steamIDLobby = new CSteamID(id) });
        }
    }

    // Steam's purchase dialog. A backend that starts an order leaves a file "<steam id>.<order id>" in
    // "microtxn" under ELBEVO_STEAM_DIR (default: elbevo-steam in the temp folder); the user's answer
    // arrives as MicroTxnAuthorizationResponse_t, always "not authorised".
    public static class SteamMicroTxn
    {
        internal static string Folder => Path.Combine(SteamAPI.Folder, "microtxn");

        internal static void Poll()
        {
            // The dialog answers once the game listens for the answer.
            if (!Directory.Exists(Folder) || !Callback<MicroTxnAuthorizationResponse_t>.Listening) return;
            foreach (var file in Directory.GetFiles(Folder, SteamUser.Id + ".*"))
            {
                // The player looks at the dialog for a moment before answering.
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) < TimeSpan.FromSeconds(1)) continue;
                File.Delete(file);
                if (ulong.TryParse(Path.GetExtension(file).TrimStart('.'), out var orderId))
                    SteamAPI.Post(new MicroTxnAuthorizationResponse_t { m_ulOrderID = orderId, m_bAuthorized = 0 });
            }
        }
    }

    // Lobbies: a file "<lobby id>.json" each in "lobbies" under ELBEVO_STEAM_DIR, so that clients on this machine see
    // one another's. RunCallbacks compares the lobbies this client is in with their files and raises LobbyChatUpdate_t
    // (a member entered or left) and LobbyDataUpdate_t (lobby or member data) for each change, whoever made it.
    public static class SteamMatchmaking
    {
        private sealed class Member
        {
            public ulong Id { get; set; }
            public string Name { get; set; }
            public Dictionary<string, string> Data { get; set; } = new Dictionary<string, string>();
        }
        private sealed class Lobby
        {
            public ELobbyType Type { get; set; }
            public int Max { get; set; }
            public ulong Owner { get; set; }
            public List<Member> Members { get; set; } = new List<Member>();
            public Dictionary<string, string> Data { get; set; } = new Dictionary<string, string>();
            internal string DataKey() => JsonSerializer.Serialize(Data) + JsonSerializer.Serialize(Members.Select(m => m.Data));
        }

        // The lobbies each user of this process is in, as last seen.
        private static readonly Dictionary<(ulong User, ulong Lobby), Lobby> s_seen = new Dictionary<(ulong, ulong), Lobby>();
        private static readonly List<KeyValuePair<string, string>> s_filters = new List<KeyValuePair<string, string>>();
        private static int s_maxResults = 50;
        private static List<ulong> s_listed = new List<ulong>();

        private static string Folder => Path.Combine(SteamAPI.Folder, "lobbies");
        private static string FileOf(ulong lobby) => Path.Combine(Folder, lobby + ".json");

        public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers)
        {
            Directory.CreateDirectory(Folder);
            // Steam's lobby ids carry the chat-room type in their high bits.
            var id = 0x0186000000000000UL | (ulong)Random.Shared.NextInt64(1, uint.MaxValue);
            var lobby = new Lobby { Type = eLobbyType, Max = cMaxMembers, Owner = SteamUser.Id };
            lobby.Members.Add(new Member { Id = SteamUser.Id, Name = SteamUser.Name });
            File.WriteAllText(FileOf(id), JsonSerializer.Serialize(lobby));
            s_seen[(SteamUser.Id, id)] = lobby;
            var call = SteamAPI.PostResult(new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = id });
            SteamAPI.Post(new LobbyEnter_t { m_ulSteamIDLobby = id, m_EChatRoomEnterResponse = (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess });
            return call;
        }

        public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby)
        {
            var response = EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist;
            Update(steamIDLobby, lobby =>
            {
                if (lobby.Members.Exists(m => m.Id == SteamUser.Id)) response = EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
                else if (lobby.Members.Count >= lobby.Max) response = EChatRoomEnterResponse.k_EChatRoomEnterResponseFull;
                else
                {
                    lobby.Members.Add(new Member { Id = SteamUser.Id, Name = SteamUser.Name });
                    response = EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
                }
                if (response == EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess) s_seen[(SteamUser.Id, steamIDLobby.m_SteamID)] = lobby;
                return true;
            });
            return SteamAPI.PostResult(new LobbyEnter_t { m_ulSteamIDLobby = steamIDLobby.m_SteamID, m_EChatRoomEnterResponse = (uint)response });
        }

        // The last member leaving removes the lobby; the owner leaving passes ownership to the next member.
        public static void LeaveLobby(CSteamID steamIDLobby)
        {
            s_seen.Remove((SteamUser.Id, steamIDLobby.m_SteamID));
            var empty = false;
            Update(steamIDLobby, lobby =>
            {
                lobby.Members.RemoveAll(m => m.Id == SteamUser.Id);
                if (lobby.Owner == SteamUser.Id && lobby.Members.Count > 0) lobby.Owner = lobby.Members[0].Id;
                empty = lobby.Members.Count == 0;
                return true;
            });
            if (empty) File.Delete(FileOf(steamIDLobby.m_SteamID));
        }

        // Only public lobbies are listed; the others are joined by their id.
        public static SteamAPICall_t RequestLobbyList()
        {
            var files = Directory.Exists(Folder) ? Directory.GetFiles(Folder, "*.json") : Array.Empty<string>();
            s_listed = files
                .Select(file => ulong.TryParse(Path.GetFileNameWithoutExtension(file), out var id) ? id : 0)
                .Select(id => (Id: id, Lobby: Load(id)))
                .Where(l => l.Lobby != null && l.Lobby.Type == ELobbyType.k_ELobbyTypePublic
                    && s_filters.All(f => l.Lobby.Data.TryGetValue(f.Key, out var value) && value == f.Value))
                .Take(s_maxResults).Select(l => l.Id).ToList();
            // As in Steam, the filters hold for one request.
            s_filters.Clear();
            s_maxResults = 50;
            return SteamAPI.PostResult(new LobbyMatchList_t { m_nLobbiesMatching = (uint)s_listed.Count });
        }

        /// <summary>
        /// The comparison type is ignored, so every filter here is a string equality. Steam also
        /// supports not-equal and ordering comparisons.
        /// </summary>
        public static void AddRequestLobbyListStringFilter(string pchKeyToMatch, string pchValueToMatch, ELobbyComparison eComparisonType) =>
            s_filters.Add(new KeyValuePair<string, string>(pchKeyToMatch, pchValueToMatch));
        public static void AddRequestLobbyListResultCountFilter(int cMaxResults) => s_maxResults = cMaxResults;
        public static CSteamID GetLobbyByIndex(int iLobby) => iLobby >= 0 && iLobby < s_listed.Count ? new CSteamID(s_listed[iLobby]) : CSteamID.Nil;
        /// <summary>
        /// These getters read the lobby's file whether or not the local user is a member. Steam
        /// gives a lobby's owner and members only to users who are in it.
        /// </summary>
        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby) => new CSteamID(Load(steamIDLobby.m_SteamID)?.Owner ?? 0);
        public static int GetNumLobbyMembers(CSteamID steamIDLobby) => Load(steamIDLobby.m_SteamID)?.Members.Count ?? 0;
        public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int iMember) =>
            new CSteamID(Load(steamIDLobby.m_SteamID)?.Members.ElementAtOrDefault(iMember)?.Id ?? 0);
        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey) =>
            Load(steamIDLobby.m_SteamID)?.Data.GetValueOrDefault(pchKey) ?? string.Empty;

        // Only the owner sets the lobby's data, as in Steam.
        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue) => Update(steamIDLobby, lobby =>
        {
            if (lobby.Owner != SteamUser.Id) return false;
            lobby.Data[pchKey] = pchValue;
            return true;
        });

        public static string GetLobbyMemberData(CSteamID steamIDLobby, CSteamID steamIDUser, string pchKey) =>
            Load(steamIDLobby.m_SteamID)?.Members.Find(m => m.Id == steamIDUser.m_SteamID)?.Data.GetValueOrDefault(pchKey) ?? string.Empty;

        public static void SetLobbyMemberData(CSteamID steamIDLobby, string pchKey, string pchValue) => Update(steamIDLobby, lobby =>
        {
            var member = lobby.Members.Find(m => m.Id == SteamUser.Id);
            if (member == null) return false;
            member.Data[pchKey] = pchValue;
            return true;
        });

        internal static string MemberName(ulong user) =>
            s_seen.Keys.Where(k => k.User == SteamUser.Id).Select(k => Load(k.Lobby)).SelectMany(l => l?.Members ?? new List<Member>()).FirstOrDefault(m => m.Id == user)?.Name;

        internal static void Poll()
        {
            foreach (var key in s_seen.Keys.Where(k => k.User == SteamUser.Id).ToList())
            {
                var (id, now, before) = (key.Lobby, Load(key.Lobby), s_seen[key]);
                if (now == null) { s_seen.Remove(key); continue; }
                s_seen[key] = now;
                PostMemberChanges(id, before.Members, now.Members, EChatMemberStateChange.k_EChatMemberStateChangeLeft);
                PostMemberChanges(id, now.Members, before.Members, EChatMemberStateChange.k_EChatMemberStateChangeEntered);
                if (now.DataKey() != before.DataKey()) SteamAPI.Post(new LobbyDataUpdate_t { m_ulSteamIDLobby = id });
            }
        }

        // One LobbyChatUpdate_t for each member of "from" that "to" lacks.
        private static void PostMemberChanges(ulong lobby, List<Member> from, List<Member> to, EChatMemberStateChange change)
        {
            foreach (var member in from.Where(m => !to.Exists(other => other.Id == m.Id)))
                SteamAPI.Post(new LobbyChatUpdate_t
                {
                    m_ulSteamIDLobby = lobby, m_ulSteamIDUserChanged = member.Id, m_ulSteamIDMakingChange = member.Id, m_rgfChatMemberStateChange = (uint)change
                });
        }

        private static Lobby Load(ulong lobby)
        {
            for (var attempt = 0; ; attempt++)
            {
                try { return JsonSerializer.Deserialize<Lobby>(File.ReadAllText(FileOf(lobby))); }
                catch (FileNotFoundException) { return null; }
                catch (DirectoryNotFoundException) { return null; }
                // Another client is writing it.
                catch (Exception e) when ((e is IOException || e is JsonException) && attempt < 100) { Thread.Sleep(5); }
            }
        }

        // Changes the lobby's file under an exclusive lock, so that clients on this machine don't overwrite each other.
        private static bool Update(CSteamID steamIDLobby, Func<Lobby, bool> change)
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    using var file = new FileStream(FileOf(steamIDLobby.m_SteamID), FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                    var bytes = new byte[file.Length];
                    file.ReadExactly(bytes);
                    var lobby = JsonSerializer.Deserialize<Lobby>(bytes);
                    if (!change(lobby)) return false;
                    file.Position = 0;
                    file.SetLength(0);
                    JsonSerializer.Serialize(file, lobby);
                    return true;
                }
                catch (FileNotFoundException) { return false; }
                catch (DirectoryNotFoundException) { return false; }
                catch (Exception e) when ((e is IOException || e is JsonException) && attempt < 100) { Thread.Sleep(5); }
            }
        }
    }
}

// Steamworks.NET's sample SteamManager MonoBehaviour (global namespace, shipped with the Steamworks.NET package).
public class SteamManager : UnityEngine.MonoBehaviour
{
    protected static SteamManager s_instance;
    protected bool m_bInitialized;

    // As in the sample: the first use makes the component if the scene has none.
    protected static SteamManager Instance => s_instance != null ? s_instance : new UnityEngine.GameObject("SteamManager").AddComponent<SteamManager>();

    public static bool Initialized => Instance.m_bInitialized;

    protected virtual void Awake()
    {
        if (s_instance != null)
        {
            Destroy(gameObject);
            return;
        }
        s_instance = this;
        DontDestroyOnLoad(gameObject);
        // The sample's Awake also runs package and DLL checks, calls RestartAppIfNecessary and
        // logs an error when Init fails. Here Init cannot fail, so m_bInitialized is always true.
        m_bInitialized = Steamworks.SteamAPI.Init();
    }

    protected virtual void OnDestroy()
    {
        if (s_instance != this) return;
        s_instance = null;
        if (m_bInitialized) Steamworks.SteamAPI.Shutdown();
    }

    protected virtual void Update()
    {
        if (m_bInitialized) Steamworks.SteamAPI.RunCallbacks();
    }
}
