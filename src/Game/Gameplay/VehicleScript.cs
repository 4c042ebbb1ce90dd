using Elbevo.Core.ECS.Entities;
using Elbevo.Game.Utils;
using UnityEngine;

namespace Elbevo.Game.Gameplay
{
    /// <summary>
    /// Pooled view of a vehicle. The root follows the simulation; the visual child (VehicleVisual)
    /// carries the turret, the driver's seat and the muzzle.
    /// </summary>
    public class VehicleScript : MonoBehaviour, IPoolObject<VehicleState>
    {
        [SerializeField] private VehicleVisual visualObject;
        public VehicleVisual VisualObject => visualObject;

        public void Reset()
        {
            transform.position = Vector3.zero;
            transform.rotation = Quaternion.identity;
            gameObject.SetActive(false);
        }

        public void Init(VehicleState state, World world) => SetState(state);

        public void SetState(VehicleState state)
        {
            transform.SetPositionAndRotation(state._position.FromVec3(), Quaternion.Euler(0f, state._yaw * Mathf.Rad2Deg, 0f));
            visualObject.SetTurret(state._turretYaw * Mathf.Rad2Deg, state._turretPitch * Mathf.Rad2Deg);
        }
    }
}
