using System.Numerics;
using Elbevo.Core.ECS.Types;

namespace Elbevo.Core.ECS.Entities
{
    /// <summary>
    /// A box; _hellmetId is its carrier (0 = lying free or thrown).
    /// </summary>
    public struct BoxState : IEntity
    {
        public byte _id;
        public PredictionId _predictionId;
        byte IEntity._id { get => _id; set => _id = value; }
        PredictionId IEntity._predictionId => _predictionId;

        public Vector3 _position;
        public Vector3 _linearVelocity;
        public bool _isGrounded;
        public byte _hellmetId;
        public bool _sizeX, _sizeY, _sizeZ;
    }
}
