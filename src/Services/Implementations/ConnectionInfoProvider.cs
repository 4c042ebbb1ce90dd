using Elbevo.Services.Interfaces;
using Elbevo.Services.Models.GameApi;

namespace Elbevo.Services.Implementations
{
    /// <summary>
    /// Holds the game server the menu was given until the game scene connects to it.
    /// </summary>
    public class ConnectionInfoProvider : IConnectionInfoProvider
    {
        private GameServerInfo _gameServerInfo;

        public GameServerInfo GetGameServerInfo() => _gameServerInfo;

        public void SetGameServerInfo(GameServerInfo gameServerInfo) => _gameServerInfo = gameServerInfo;
    }
}
