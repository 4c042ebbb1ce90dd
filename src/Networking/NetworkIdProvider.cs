using Elbevo.Core.ECS.Entities;

namespace Elbevo.Networking
{
    /// <summary>
    /// Networked play: predicted spawns keep _id 0 and their prediction id until a server
    /// snapshot confirms them (World.ConfirmPredictedSpawns); despawns are removed at once.
    /// </summary>
    public sealed class NetworkIdProvider : IIdProvider
    {
        public void ProcessSpawnsAndDespawns(World world) => world.RemoveDespawned();
    }
}
