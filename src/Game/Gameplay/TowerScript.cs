using Elbevo.Core.ECS.Entities;
using Elbevo.Game.Utils;
using UnityEngine;

namespace Elbevo.Game.Gameplay
{
    /// <summary>
    /// Pooled view of a base's tower: the base stands in team color, the head turns to its target.
    /// </summary>
    public class TowerScript : MonoBehaviour, IPoolObject<TowerState>
    {
        [SerializeField] private MeshRenderer surface;
        [SerializeField] private Transform head;

        public void Reset()
        {
            transform.position = Vector3.zero;
            gameObject.SetActive(false);
        }

        public void Init(TowerState state, World world)
        {
            // Team ids start at 1, as in BaseHouse.
            surface.material.color = MatchData.Instance.colors[state._ownerId - 1];
            SetState(state);
        }

        public void SetState(TowerState state)
        {
            transform.position = state._position.FromVec3();
            head.localRotation = Quaternion.Euler(0f, state._yaw * Mathf.Rad2Deg, 0f);
        }
    }
}
