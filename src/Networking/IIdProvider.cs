/*
 * Contract for processing entity spawns and despawns within a given world.
 */
using Elbevo.Core.ECS.Entities;

namespace Elbevo.Networking
{
    public interface IIdProvider
    {
        void ProcessSpawnsAndDespawns(World world);
    }
}
