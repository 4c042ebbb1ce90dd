/*
 * Lobby list entry keyed by a ulong Id; OwnerName and MapName have no initial value and stay null
 * unless set.
 */
namespace Elbevo.Services.Models.Lobby
{
    /// <summary>
    /// Anzeigbare Lobby-Uebersicht fuer die Lobbyliste.
    /// </summary>
    public sealed class LobbyInfo
    {
        public ulong Id { get; set; }
        public string OwnerName { get; set; }
        public int MemberCount { get; set; }
        public int MaxMembers { get; set; }
        public string MapName { get; set; }
    }
}
