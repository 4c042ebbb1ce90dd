using Elbevo.Services.Models.GameApi;

namespace Elbevo.Services.Interfaces
{
    /// <summary>
    /// In-process handoff of the allocated game server's connection info.
    /// </summary>
    public interface IConnectionInfoProvider
    {
        /// <summary>
        /// Returns the info stored by the last SetGameServerInfo call.
        /// </summary>
        GameServerInfo GetGameServerInfo();

        void SetGameServerInfo(GameServerInfo gameServerInfo);
    }
}
