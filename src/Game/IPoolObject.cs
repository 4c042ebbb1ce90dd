/*
 * Contract for pooled objects that are reset, initialized with a world, and given states.
 */
using Elbevo.Core.ECS.Entities;

namespace Elbevo.Game
{
    public interface IPoolObject<STATE>
    {
        void Reset();

        void Init(STATE state, World world);

        void SetState(STATE state);
    }
}
