/*
 * Turns a base's build order into the reward its box gives, per weapon set, and holds the fixed
 * list of sets a match can pick. A set looks the order up in its dictionary and falls back to
 * ammo; WeaponSets.Get finds a set by id and falls back to the first.
 */
using System.Collections.Generic;

namespace Elbevo.Core.ECS.Types
{
    /// <summary>
    /// Maps every build order to its reward; building with no order gives ammo.
    /// </summary>
    public sealed class WeaponSet
    {
        /// <summary>
        /// The dictionary passed to the constructor is kept as given, not copied.
        /// </summary>
        private readonly Dictionary<BoxBuildType, BoxReward> _rewards;

        public WeaponSet(WeaponSetId id, string displayName, Dictionary<BoxBuildType, BoxReward> rewards)
        {
            Id = id;
            DisplayName = displayName;
            _rewards = rewards;
        }

        public WeaponSetId Id { get; }
        public string DisplayName { get; }

        /// <summary>
        /// Any order missing from the dictionary yields an Ammo item reward, so this method never
        /// fails.
        /// </summary>
        public BoxReward GetReward(BoxBuildType type) =>
            _rewards.TryGetValue(type, out var reward) ? reward : new BoxReward(BoxRewardKind.Item, ItemType.Ammo);
    }

    public static class WeaponSets
    {
        /// <summary>
        /// The two sets share the hellmet, super-hellmet and tank rewards and differ only in the
        /// item orders. Their order in the array matters, because Get falls back to index 0.
        /// </summary>
        public static WeaponSet[] All { get; } =
        {
            new WeaponSet(WeaponSetId.Standard, "Standard", new Dictionary<BoxBuildType, BoxReward>
            {
                [BoxBuildType.Rifle] = new BoxReward(BoxRewardKind.Item, ItemType.Rifle),
                [BoxBuildType.Shotgun] = new BoxReward(BoxRewardKind.Item, ItemType.Shotgun),
                [BoxBuildType.BattleRifle] = new BoxReward(BoxRewardKind.AlternatingItem, ItemType.Bazooka, ItemType.Mortar),
                [BoxBuildType.Dominator] = new BoxReward(BoxRewardKind.Hellmet, isSuperHellmet: true),
                [BoxBuildType.BuildWall] = new BoxReward(BoxRewardKind.Hellmet),
                [BoxBuildType.BuildElevator] = new BoxReward(BoxRewardKind.Vehicle, vehicle: VehicleType.Tank),
            }),
            new WeaponSet(WeaponSetId.Explosive, "Explosiv", new Dictionary<BoxBuildType, BoxReward>
            {
                [BoxBuildType.Rifle] = new BoxReward(BoxRewardKind.Item, ItemType.Granades),
                [BoxBuildType.Shotgun] = new BoxReward(BoxRewardKind.Item, ItemType.Mortar),
                [BoxBuildType.BattleRifle] = new BoxReward(BoxRewardKind.AlternatingItem, ItemType.Bazooka, ItemType.Granades),
                [BoxBuildType.Dominator] = new BoxReward(BoxRewardKind.Hellmet, isSuperHellmet: true),
                [BoxBuildType.BuildWall] = new BoxReward(BoxRewardKind.Hellmet),
                [BoxBuildType.BuildElevator] = new BoxReward(BoxRewardKind.Vehicle, vehicle: VehicleType.Tank),
            }),
        };

        public static WeaponSet Get(WeaponSetId id)
        {
            foreach (var set in All)
                if (set.Id == id) return set;
            // An unknown id gets the first set, Standard.
            return All[0];
        }
    }
}
