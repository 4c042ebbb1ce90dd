using Elbevo.Core.ECS.Entities;
using Elbevo.Game.Utils;
using UnityEngine;

namespace Elbevo.Game.Gameplay
{
    /// <summary>
    /// Pooled view of a pickup lying on the map. Only the child for its item type is shown.
    /// </summary>
    public class Item : MonoBehaviour, IPoolObject<ItemState>
    {
        [Tooltip("Ein Kind je ItemType, in der Reihenfolge des Enums (Index 0 = None).")]
        [SerializeField] private GameObject[] typeVisuals;

        public void Reset()
        {
            transform.position = Vector3.zero;
            gameObject.SetActive(false);
        }

        public void Init(ItemState state, World world)
        {
            for (var i = 0; i < typeVisuals.Length; i++)
                typeVisuals[i].SetActive(i == (int)state._itemType);
            SetState(state);
        }

        public void SetState(ItemState state)
        {
            transform.position = state._position.FromVec3();
        }
    }
}
