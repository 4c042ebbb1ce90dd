/*
 * Resolves sprite artwork for a rolled box reward by switching on its kind: item and
 * alternating-item rewards search the serialized item table, vehicle rewards search the vehicle
 * table, and hellmet rewards pick one of two fixed sprites by the super flag. The tables are
 * edited on the ScriptableObject asset, and the cancel sprite is exposed separately through
 * CancelIcon rather than through Resolve.
 */
using Elbevo.Core.ECS.Types;
using UnityEngine;

namespace Elbevo.UI.Screens
{
    // Maps a rolled `BoxReward` (`ItemType` / `VehicleType` / hellmet flag) to its artwork, so a
    // new reward only needs an icon registered here - not a new UI component.
    //
    // Returns null when no icon is registered for a reward.
    [CreateAssetMenu(menuName = "Elbevo/Reward Icon Set", fileName = "RewardIconSet")]
    public class RewardIconSet : ScriptableObject
    {
        [Header("Elbevo")]
        [Tooltip("Belohnung 'ein weiterer Hellmet fuer die Basis'.")]
        [SerializeField] private Sprite hellmetIcon;
        [Tooltip("Dasselbe, aber fuer den staerkeren Super-Hellmet.")]
        [SerializeField] private Sprite superHellmetIcon;

        [Header("Gegenstaende")]
        [Tooltip("Deckt Item- und AlternatingItem-Belohnungen ab sowie den Ersatz, den es gibt, wenn eine Basis ihre Elbevo schon voll hat.")]
        [SerializeField] private ItemIcon[] itemIcons = System.Array.Empty<ItemIcon>();

        [Header("Fahrzeuge")]
        [SerializeField] private VehicleIcon[] vehicleIcons = System.Array.Empty<VehicleIcon>();

        [Header("Bedienung")]
        [Tooltip("Mitte des Bauauftrags-Rads: loslassen, ohne sich fuer etwas zu entscheiden.")]
        [SerializeField] private Sprite cancelIcon;

        public Sprite CancelIcon => cancelIcon;

        /// <summary>
        /// Both item kinds read reward.Item the same way, and any kind not listed falls through to
        /// null.
        /// </summary>
        public Sprite Resolve(BoxReward reward)
        {
            switch (reward.Kind)
            {
                case BoxRewardKind.Item:
                case BoxRewardKind.AlternatingItem:
                    return FindItemIcon(reward.Item);
                case BoxRewardKind.Hellmet:
                    return reward.IsSuperHellmet ? superHellmetIcon : hellmetIcon;
                case BoxRewardKind.Vehicle:
                    return FindVehicleIcon(reward.Vehicle);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Linear scan where the first matching entry wins, so with duplicates [A→s1, A→s2] item A
        /// resolves to s1; a matching entry with no sprite assigned also yields null.
        /// </summary>
        private Sprite FindItemIcon(ItemType item)
        {
            for (int i = 0; i < itemIcons.Length; i++)
            {
                if (itemIcons[i].item == item)
                {
                    return itemIcons[i].icon;
                }
            }
            return null;
        }

        /// <summary>
        /// Same first-match rule as the item lookup.
        /// </summary>
        private Sprite FindVehicleIcon(VehicleType vehicle)
        {
            for (int i = 0; i < vehicleIcons.Length; i++)
            {
                if (vehicleIcons[i].vehicle == vehicle)
                {
                    return vehicleIcons[i].icon;
                }
            }
            return null;
        }

        /// <summary>
        /// Serializable so each type-to-sprite pair can be edited as an array element on the asset.
        /// </summary>
        [System.Serializable]
        public struct ItemIcon
        {
            public ItemType item;
            public Sprite icon;
        }

        [System.Serializable]
        public struct VehicleIcon
        {
            public VehicleType vehicle;
            public Sprite icon;
        }
    }
}
