namespace Elbevo.Core.ECS.Types
{
    public enum WeaponType : byte { None, Pistole, Rifle, LaserRifle, Mortar, Shotgun, BoomerangGranade }

    public enum ItemType : byte { None, Ammo, SimpleHealth, BigHeart, Pistol, Bazooka, Granades, Rifle, Mortar, Shotgun }

    public enum VehicleType : byte { None, Tank }

    /// <summary>
    /// The build orders of the build wheel; None with switchTask cancels the running order.
    /// </summary>
    public enum BoxBuildType : byte { None, Rifle, Shotgun, BattleRifle, Dominator, BuildWall, BuildElevator }

    /// <summary>
    /// Choice is the same kind as AlternatingItem (the HUD and the icon set use different names).
    /// </summary>
    public enum BoxRewardKind : byte { None, Item, AlternatingItem, Choice = AlternatingItem, Hellmet, Vehicle }

    public enum WeaponSetId : byte { Standard, Explosive }
}
