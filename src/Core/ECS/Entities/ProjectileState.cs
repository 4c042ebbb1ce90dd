using System.Numerics;
using Elbevo.Core.ECS.Types;

namespace Elbevo.Core.ECS.Entities
{
    /// <summary>
    /// A flying shot (bazooka, mortar, grenade); _ownerId is the shooter's base.
    /// </summary>
    public struct ProjectileState : IEntity
    {
        public byte _id;
        public PredictionId _predictionId;
        byte IEntity._id { get => _id; set => _id = value; }
        PredictionId IEntity._predictionId => _predictionId;

        public Vector3 _position;
        public Vector3 _linearVelocity;
        public WeaponType _weaponType;
        public byte _ownerId;
        public short _lifeTicks;
    }
}
