/*
 * Mirrors a simulated projectile on a pooled Unity object. Init and SetState copy its position and
 * turn its forward axis along its velocity, and Reset moves it to the origin and deactivates it
 * for reuse.
 */
using Elbevo.Core.ECS.Entities;
using Elbevo.Game.Utils;
using UnityEngine;

namespace Elbevo.Game.Gameplay
{
    /// <summary>
    /// Pooled view of a flying shot (bazooka, mortar, grenade); it points along its flight.
    /// </summary>
    public class ProjectileScript : MonoBehaviour, IPoolObject<ProjectileState>
    {
        public void Reset()
        {
            transform.position = Vector3.zero;
            transform.rotation = Quaternion.identity;
            gameObject.SetActive(false);
        }

        public void Init(ProjectileState state, World world) => SetState(state);

        public void SetState(ProjectileState state)
        {
            transform.position = state._position.FromVec3();
            var velocity = state._linearVelocity.FromVec3();
            // At zero velocity the previous rotation is kept, since a zero vector gives no
            // direction to rotate towards.
            if (velocity != Vector3.zero)
                transform.rotation = Quaternion.FromToRotation(Vector3.forward, velocity);
        }
    }
}
