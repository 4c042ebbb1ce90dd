/*
 * An item entity: its id and prediction id, shown to generic IEntity code through explicit
 * members, plus its world position and item type.
 */
using System.Numerics;
using Elbevo.Core.ECS.Types;

namespace Elbevo.Core.ECS.Entities
{
    public struct ItemState : IEntity
    {
        public byte _id;
        public PredictionId _predictionId;
        byte IEntity._id { get => _id; set => _id = value; }
        PredictionId IEntity._predictionId => _predictionId;

        public Vector3 _position;
        public ItemType _itemType;
    }
}
