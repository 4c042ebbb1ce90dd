using Elbevo.Core.ECS.Types;

namespace Elbevo.Core.ECS.Entities
{
    /// <summary>
    /// An entity of one category. _id is unique among the category's live entities; 0 while the
    /// spawn is only predicted. The id provider sets it.
    /// </summary>
    public interface IEntity
    {
        byte _id { get; set; }
        PredictionId _predictionId { get; }
    }
}
