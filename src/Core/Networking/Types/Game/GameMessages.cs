using System.Collections.Generic;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Networking.Types.Lobby;
using Elbevo.Core.Networking.Types.Types;

namespace Elbevo.Core.Networking.Types.Game
{
    /// <summary>One player of the match as the init message lists it; _id is the 1-based base id.</summary>
    public struct InitPlayer
    {
        public int _id;
        public string _bodyName, _faceName, _helmetName, _legsName, _platformName, _playerName;
        public byte _team;
        public bool _isBot;
    }

    /// <summary>Everything a client needs to build the match's world; Id is the receiver's player id.</summary>
    public class SendGameInitMessage
    {
        public int Id { get; set; }
        public InitPlayer[] PlayerData { get; set; }
        public string MapName { get; set; }
        public byte StartElbevo { get; set; }
        public WeaponSetId WeaponSet { get; set; }
        public int MaxTicks { get; set; }
        public bool FriendlyFire { get; set; }
    }

    public class GoMessage { }

    public class NotifyIsReadyMessage { }

    public class EndGameMessage
    {
        public byte WinnerId { get; set; }
        public EndGameReason Reason { get; set; }
        public PlayerScore[] Scores { get; set; }
    }

    /// <summary>
    /// The server's world after Tick. TimeStamp echoes the receiver's newest ReplicateData stamp
    /// (0 before the first one), so the receiver can measure the round trip on its own clock.
    /// </summary>
    public class BroadcastGameStateMessage
    {
        public int Tick { get; set; }
        public float TimeStamp { get; set; }
        public ReconcileData GameState { get; set; }
    }

    /// <summary>A client's recent inputs, oldest first, and its level clock when it sent them.</summary>
    public class ReplicateData
    {
        public List<Intent> Inputs { get; set; }
        public float TimeStamp { get; set; }

        public ReplicateData(List<Intent> inputs, float timeStamp)
        {
            Inputs = inputs;
            TimeStamp = timeStamp;
        }
    }
}
