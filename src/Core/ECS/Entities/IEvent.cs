namespace Elbevo.Core.ECS.Entities
{
    /// <summary>
    /// Marker for the per-tick events a world carries (shots, melee hits).
    /// </summary>
    public interface IEvent
    {
    }
}
