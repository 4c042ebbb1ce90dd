using System.Numerics;
using Elbevo.Core.ECS.Types;

namespace Elbevo.Core.ECS.Entities
{
    /// <summary>
    /// A vehicle; _driverId is the hellmet inside (0 = empty), the turret turns against the chassis.
    /// </summary>
    public struct VehicleState : IEntity
    {
        public const short MaxHealth = 300;

        public byte _id;
        public PredictionId _predictionId;
        byte IEntity._id { get => _id; set => _id = value; }
        PredictionId IEntity._predictionId => _predictionId;

        public Vector3 _position;
        public Vector3 _linearVelocity;
        public float _yaw;
        public float _turretYaw;
        public float _turretPitch;
        public VehicleType _vehicleType;
        public byte _baseId;
        public byte _driverId;
        public short _health;
        public short _cooldown;
    }
}
