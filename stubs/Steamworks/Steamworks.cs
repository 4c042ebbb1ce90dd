// Stand-in for Steamworks.NET (the Steam client API) and its sample SteamManager: only the members the game calls.
using System;
namespace Steamworks
{
    public sealed class Callback<T> : IDisposable
    {
        public delegate void DispatchDelegate(T param);
        public static Callback<T> Create(DispatchDelegate func) => default;
        public void Dispose() { }
    }
    public sealed class CallResult<T> : IDisposable
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);
        public static CallResult<T> Create(APIDispatchDelegate func = null) => default;
        public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null) { }
        public void Dispose() { }
    }
    public struct SteamAPICall_t { }
    public struct CSteamID
    {
        public ulong m_SteamID;
        public static readonly CSteamID Nil = default;
        public CSteamID(ulong id) { m_SteamID = id; }
        public bool IsValid() => default;
        public static bool operator ==(CSteamID x, CSteamID y) => default;
        public static bool operator !=(CSteamID x, CSteamID y) => default;
        public override bool Equals(object other) => default;
        public override int GetHashCode() => default;
    }
    public struct HAuthTicket
    {
        public static readonly HAuthTicket Invalid = default;
        public static bool operator ==(HAuthTicket x, HAuthTicket y) => default;
        public static bool operator !=(HAuthTicket x, HAuthTicket y) => default;
        public override bool Equals(object other) => default;
        public override int GetHashCode() => default;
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

    public static class SteamUser
    {
        public static CSteamID GetSteamID() => default;
        public static HAuthTicket GetAuthSessionTicket(byte[] pTicket, int cbMaxTicket, out uint pcbTicket, ref SteamNetworkingIdentity pSteamNetworkingIdentity) { pcbTicket = 0; return default; }
        public static void CancelAuthTicket(HAuthTicket hAuthTicket) { }
    }
    public static class SteamFriends
    {
        public static string GetPersonaName() => default;
        public static string GetFriendPersonaName(CSteamID steamIDFriend) => default;
        public static bool SetRichPresence(string pchKey, string pchValue) => default;
        public static void ClearRichPresence() { }
        public static void ActivateGameOverlay(string pchDialog) { }
        public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby) { }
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
    public static bool Initialized => default;
}

