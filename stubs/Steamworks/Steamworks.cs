// Stand-in for Steamworks.NET (the Steam client API) and its sample SteamManager: only the members the game calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
namespace Steamworks
{
    public static class SteamAPI
    {
        private static readonly ConcurrentQueue<Action> s_pending = new ConcurrentQueue<Action>();
        private static ulong s_lastCall;

        public static bool Init() => true;
        public static void Shutdown() { }

        // Delivers the queued callbacks and call results on the calling (main) thread.
        public static void RunCallbacks()
        {
            SteamMicroTxn.Poll();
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
    public enum EChatRoomEnterResponse { k_EChatRoomEnterResponseSuccess = 1 }

    public struct LobbyCreated_t { public EResult m_eResult; public ulong m_ulSteamIDLobby; }
    public struct LobbyEnter_t { public ulong m_ulSteamIDLobby; public uint m_EChatRoomEnterResponse; }
    public struct LobbyMatchList_t { public uint m_nLobbiesMatching; }
    public struct LobbyChatUpdate_t { public ulong m_ulSteamIDLobby; }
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
        public static void CancelAuthTicket(HAuthTicket hAuthTicket) { }
    }
    public static class SteamFriends
    {
        public static string GetPersonaName() => SteamUser.Name;
        public static string GetFriendPersonaName(CSteamID steamIDFriend) => steamIDFriend.m_SteamID == SteamUser.Id ? SteamUser.Name : string.Empty;
        public static bool SetRichPresence(string pchKey, string pchValue) => default;
        public static void ClearRichPresence() { }
        public static void ActivateGameOverlay(string pchDialog) { }
        public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby) { }
    }

    // Steam's purchase dialog. A backend that starts an order leaves a file "<steam id>.<order id>" in
    // "microtxn" under ELBEVO_STEAM_DIR (default: elbevo-steam in the temp folder); the user's answer
    // arrives as MicroTxnAuthorizationResponse_t. It is "not authorised" unless a test sets Authorizes.
    public static class SteamMicroTxn
    {
        public static bool Authorizes { get; set; }

        internal static string Folder => Path.Combine(Environment.GetEnvironmentVariable("ELBEVO_STEAM_DIR") ?? Path.Combine(Path.GetTempPath(), "elbevo-steam"), "microtxn");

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
                    SteamAPI.Post(new MicroTxnAuthorizationResponse_t { m_ulOrderID = orderId, m_bAuthorized = (byte)(Authorizes ? 1 : 0) });
            }
        }
    }

    public static class SteamMatchmaking
    {
        public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers) => default;
        public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby) => default;
        public static void LeaveLobby(CSteamID steamIDLobby) { }
        public static SteamAPICall_t RequestLobbyList() => default;
        public static void AddRequestLobbyListStringFilter(string pchKeyToMatch, string pchValueToMatch, ELobbyComparison eComparisonType) { }
        public static void AddRequestLobbyListResultCountFilter(int cMaxResults) { }
        public static CSteamID GetLobbyByIndex(int iLobby) => default;
        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby) => default;
        public static int GetNumLobbyMembers(CSteamID steamIDLobby) => default;
        public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int iMember) => default;
        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey) => default;
        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue) => default;
        public static string GetLobbyMemberData(CSteamID steamIDLobby, CSteamID steamIDUser, string pchKey) => default;
        public static void SetLobbyMemberData(CSteamID steamIDLobby, string pchKey, string pchValue) { }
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
