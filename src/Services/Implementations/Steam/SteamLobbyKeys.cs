namespace Elbevo.Services.Implementations.Steam
{
    /// <summary>
    /// Lobby-data key names this game writes and reads.
    /// </summary>
    public static class SteamLobbyKeys
    {
        /// <summary>
        /// Every member reads these keys, so host and guests must use identical strings.
        /// </summary>
        public const string OwnerName = "owner";
        public const string MapName = "map";
        public const string MaxPlayers = "maxplayers";
        public const string ServerAddress = "server";

        // server-allocated match identifier (Game API)
        public const string MatchId = "match";

        // "1" once the host has started the match
        public const string Started = "started";

        // per-app tag so the lobby list can be filtered to elbevo lobbies
        public const string GameTag = "game";
        /// <summary>
        /// The lobby list is filtered on this value, so changing it hides lobbies from older
        /// clients.
        /// </summary>
        public const string GameTagValue = "elbevo";

        // "0" = blue, "1" = red - a member's own team choice
        public const string Team = "team";

        // comma-joined "0"/"1" per bot - the host's team picks for bots
        public const string BotTeams = "botteams";

        /// <summary>
        /// Number of bots as a decimal string. It should match the number of entries in BotTeams.
        /// </summary>
        public const string BotCount = "botcount";
    }
}
