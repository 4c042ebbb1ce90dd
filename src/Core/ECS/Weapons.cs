/*
 * Holds a fixed stats table indexed by weapon type and maps picked-up items to weapon types. Of
 * indexes the table by the enum's integer value, so the rows must stay in WeaponType's declaration
 * order. FromItem is how an item becomes the weapon whose stats Of then returns.
 */
using Elbevo.Core.ECS.Types;

namespace Elbevo.Core.ECS
{
    /// <summary>
    /// Stats of one weapon: hit-scan (Pellets > 0), projectile (Speed > 0) or melee (neither).
    /// Cooldown in ticks, ranges in world units.
    /// </summary>
    internal struct WeaponStats
    {
        public short Damage, Cooldown, Ammo;
        public byte Pellets;
        public float Range, Speed, Radius;
        public bool Lobbed;

        /// <summary>
        /// The row index equals (int)WeaponType; a value past the last row makes Of throw
        /// IndexOutOfRangeException. The first row has no ammo, no pellets and no speed, which
        /// makes it the melee entry.
        /// </summary>
        private static readonly WeaponStats[] s_table =
        {
            new WeaponStats { Damage = 20, Cooldown = 32, Range = 1.6f },                                             // None: melee
            new WeaponStats { Damage = 15, Cooldown = 20, Ammo = 30, Pellets = 1, Range = 14 },                       // Pistole
            new WeaponStats { Damage = 10, Cooldown = 8, Ammo = 60, Pellets = 1, Range = 18 },                        // Rifle
            new WeaponStats { Damage = 60, Cooldown = 64, Ammo = 6, Range = 16, Speed = 14, Radius = 2.5f },           // LaserRifle (bazooka)
            new WeaponStats { Damage = 50, Cooldown = 80, Ammo = 6, Range = 14, Speed = 9, Radius = 3, Lobbed = true }, // Mortar
            new WeaponStats { Damage = 8, Cooldown = 48, Ammo = 12, Pellets = 5, Range = 8 },                          // Shotgun
            new WeaponStats { Damage = 40, Cooldown = 48, Ammo = 8, Range = 10, Speed = 8, Radius = 2.5f, Lobbed = true } // BoomerangGranade
        };

        public static WeaponStats Of(WeaponType type) => s_table[(int)type];

        public static WeaponType FromItem(ItemType item)
        {
            switch (item)
            {
                case ItemType.Pistol: return WeaponType.Pistole;
                case ItemType.Rifle: return WeaponType.Rifle;
                case ItemType.Bazooka: return WeaponType.LaserRifle;
                case ItemType.Mortar: return WeaponType.Mortar;
                case ItemType.Shotgun: return WeaponType.Shotgun;
                case ItemType.Granades: return WeaponType.BoomerangGranade;
                // Any other item, Ammo for example, maps to None, which is the melee row.
                default: return WeaponType.None;
            }
        }
    }
}
