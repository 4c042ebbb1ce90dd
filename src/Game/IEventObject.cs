/*
 * Contract for objects that are reset and initialized from a state.
 */
namespace Elbevo.Game
{
    public interface IEventObject<STATE>
    {
        void Reset();

        void Init(STATE state);
    }
}
