using Elbevo.Core.ECS.Entities;

namespace Elbevo.Networking
{
    /// <summary>
    /// Local play: despawns are removed and new entities get their ids at once.
    /// </summary>
    public sealed class LocalIdProvider : IIdProvider
    {
        public void ProcessSpawnsAndDespawns(World world)
        {
            world.RemoveDespawned();
            world.AssignPendingIds();
        }
    }
}
