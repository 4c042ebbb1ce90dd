namespace Elbevo.Services.Interfaces
{
    /// <summary>
    /// Rich-presence publisher. Implementations own the actual transport,
    /// so screens depend on this contract instead of reaching into the SDK
    /// directly.
    /// </summary>
    public interface IDiscordService
    {
        /// <summary>
        /// Mirrors the presence calls of ILobbyService for Discord.
        /// </summary>
        void PublishLobbyStatus(string mapName, int membersCount, int maxPlayers);

        void PublishMenuStatus();

        void PublishIngameStatus(string mapName, int membersCount);
    }
}
