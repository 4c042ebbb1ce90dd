using System.Numerics;
using Elbevo.Core.ECS.Ai;
using Elbevo.Core.ECS.Types;

namespace Elbevo.Core.ECS.Entities
{
    /// <summary>
    /// A hellmet unit. _baseId is its 1-based base, _slot its place among the base's hellmets,
    /// _health 0..100 (0 = dead, removed after _deathTimer ticks). Yaw in radians.
    /// </summary>
    public struct ElbeVotate : IEntity
    {
        public byte _id;
        public PredictionId _predictionId;
        byte IEntity._id { get => _id; set => _id = value; }
        PredictionId IEntity._predictionId => _predictionId;

        public Vector3 _position;
        public float _yaw;
        public Vector3 _linearVelocity;
        public bool _isGrounded;
        public byte _baseId;
        public byte _slot;
        public short _health;
        public short _deathTimer;
        public short _ammo;
        public short _cooldown;
        public WeaponType _weaponType;
        public bool _isSuper;
        public bool _isCrushed;
        // This tick's orders, from the player's intent or the AI; System carries them out.
        public bool _attack, _carry, _action, _destroy;
        public byte _vehicleId;
        public byte _carryingBoxId;
        public byte _boxInRangeId;
        public byte _itemInRangeId;
        public byte _vehicleInRangeId;
        public byte _enemyInRangeId;
        public HellmetAi _hellmetAi;
    }
}
