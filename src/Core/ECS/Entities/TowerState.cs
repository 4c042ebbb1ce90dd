using System.Numerics;
using Elbevo.Core.ECS.Types;

namespace Elbevo.Core.ECS.Entities
{
    /// <summary>
    /// A tower of base _ownerId; it fires at enemies in range while its base is in the game.
    /// </summary>
    public struct TowerState : IEntity
    {
        public byte _id;
        public PredictionId _predictionId;
        byte IEntity._id { get => _id; set => _id = value; }
        PredictionId IEntity._predictionId => _predictionId;

        public Vector3 _position;
        public float _yaw;
        public byte _ownerId;
        public short _cooldown;
    }
}
