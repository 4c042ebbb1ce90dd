namespace Elbevo.Core.ECS.Entities
{
    /// <summary>
    /// A melee strike of this tick: the striker's base and hellmet.
    /// </summary>
    public struct MeleeEvent : IEvent
    {
        public byte _ownerId;
        public byte _hellmetId;
    }
}
