using System.Collections.Generic;
using Elbevo.Core.Networking.Types.Types;

namespace Elbevo.Core.Networking.Types.Lobby
{
    public class LobbyData
    {
        public List<PlayerData> Players { get; set; } = new List<PlayerData>();
    }

    /// <summary>The server's welcome: the receiver's player id and the lobby so far.</summary>
    public class SendHelloMessage
    {
        public int Id { get; set; }
        public LobbyData LobbyData { get; set; }
    }

    public class SendPlayerJoinedMessage
    {
        public PlayerData PlayerData { get; set; }
    }

    public class SendPlayerLeftMessage
    {
        public int Id { get; set; }
    }
}
