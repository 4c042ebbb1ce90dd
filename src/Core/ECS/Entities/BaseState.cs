using Elbevo.Core.ECS.MathTypes;
using Elbevo.Core.ECS.Types;

namespace Elbevo.Core.ECS.Entities
{
    /// <summary>
    /// One player's base; _id is the player id. _hellmetIds holds one entry per hellmet slot
    /// (0 = empty or not yet confirmed); _activeHellmetIndex is the player-steered slot, -1 = none.
    /// </summary>
    public struct BaseState : IEntity
    {
        public const short MaxHealth = 500;

        public byte _id;
        public PredictionId _predictionId;
        byte IEntity._id { get => _id; set => _id = value; }
        PredictionId IEntity._predictionId => _predictionId;

        public ShortVector2 _constructionSurface;
        public bool _constructionSurfaceDestroyed;
        public ShortVector2 _baseHousePosition;
        public short _baseHealth;
        public bool _isOut;
        public byte _team;
        public bool _isBot;
        public sbyte _activeHellmetIndex;
        public byte[] _hellmetIds;
        public BoxBuildType _buildOrder;
        public bool _alternate;
        public int _kills;
        public int _deaths;

        public bool HasStandingHouse => _baseHealth > 0;
    }
}
