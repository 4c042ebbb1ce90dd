/*
 * Immutable lobby member: the constructor sets the Steam id, display name and owner flag once, and
 * the get-only properties expose them afterwards.
 */
namespace Elbevo.Services.Models.Lobby
{
    /// <summary>Ein Mitglied einer Lobby, unabhaengig von seinem Spielstand.</summary>
    public readonly struct LobbyMember
    {
        public LobbyMember(ulong steamId, string displayName, bool isOwner)
        {
            SteamId = steamId;
            DisplayName = displayName;
            IsOwner = isOwner;
        }

        public ulong SteamId { get; }
        public string DisplayName { get; }
        public bool IsOwner { get; }
    }
}
