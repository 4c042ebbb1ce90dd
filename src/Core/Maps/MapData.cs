using System.Numerics;
using Elbevo.Core.ECS.MathTypes;

namespace Elbevo.Core.Maps
{
    /// <summary>
    /// A box obstacle standing on y = 0: Min/Max in XZ, Top its height in world units.
    /// </summary>
    public struct StaticBoxCollider
    {
        public Vector2 Min;
        public Vector2 Max;
        public float Top;
    }

    /// <summary>
    /// A cylinder obstacle standing on y = 0: Center in XZ.
    /// </summary>
    public struct StaticCylinderCollider
    {
        public Vector2 Center;
        public float Radius;
        public float Top;
    }

    /// <summary>
    /// A tower placed on the map; OwnerId is the 1-based player id, 0 = unowned.
    /// </summary>
    public struct MapTower
    {
        public byte OwnerId;
        public ShortVector2 Position;
    }

    /// <summary>
    /// A loaded map. Height maps are [x, z] in steps of 0.125 world units; the gameplay map
    /// has the colliders raised into it, the visual map is the bare terrain.
    /// </summary>
    public sealed class MapData
    {
        public byte[,] HeightMap { get; set; }
        public byte[,] VisualHeightMap { get; set; }
        public ShortVector2[] SpawnPoints { get; set; }
        public ShortVector2[] BaseHouses { get; set; }
        public Vector2[] BoxSpawner { get; set; }
        public MapTower[] Towers { get; set; }
        public StaticBoxCollider[] BoxColliders { get; set; }
        public StaticCylinderCollider[] CylinderColliders { get; set; }
    }
}
