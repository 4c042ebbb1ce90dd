// Stand-in for the client's WorldRenderer (not in the build until the GameScene issue brings it): only the call NetworkedGameSession makes.
using Elbevo.Core.Networking.Types.Types;
using UnityEngine;

namespace Elbevo.Game
{
    public class WorldRenderer : MonoBehaviour
    {
        public void ExecuteOtherEvents(ReconcileData world, int playerId) { }
    }
}
