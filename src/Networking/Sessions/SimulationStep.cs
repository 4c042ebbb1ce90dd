/*
 * Runs one tick against a world in a fixed order: the local player's intent is decided, optional
 * tick events are applied, sensors are built and systems run. The id provider then resolves spawns
 * and despawns before the final simulate phase.
 */
using Elbevo.Core.ECS;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Types;

namespace Elbevo.Networking.Sessions
{
    /// <summary>
    /// One simulation tick, shared by the local and the networked session.
    /// </summary>
    public static class SimulationStep
    {
        public static void Run(Simulation simulation, IIdProvider idProvider, int localPlayerId,
            World world, Intent input, ITickEventSource? eventSource = null)
        {
            simulation.Decide(world, (byte)localPlayerId, input);
            eventSource?.ApplyEvents(world);
            simulation.BuildSensors(world);
            simulation.System(world);
            idProvider.ProcessSpawnsAndDespawns(world);
            simulation.Simulate(world);
        }
    }
}
