using Elbevo.Core.ECS.Entities;

namespace Elbevo.Core.ECS
{
    /// <summary>
    /// Injects events into a tick between the decisions and the sensors.
    /// </summary>
    public interface ITickEventSource
    {
        void ApplyEvents(World world);
    }
}
