using System;
using System.Collections.Generic;
using System.Linq;

namespace Elbevo.Core.Maps
{
    /// <summary>
    /// The game's maps. A built map is kept, so every world built from it shares the same
    /// height-map arrays (the renderer rebuilds the terrain only when the reference changes).
    /// </summary>
    public static class MapCatalog
    {
        private static IMapSource _source;
        private static readonly Dictionary<string, MapData> _built = new Dictionary<string, MapData>();

        public static void UseSource(IMapSource source)
        {
            _source = source;
            _built.Clear();
        }

        public static string[] Names => _source?.Names.ToArray() ?? Array.Empty<string>();

        public static bool TryBuild(string name, out MapData map)
        {
            map = null;
            if (_source == null || name == null) return false;
            if (_built.TryGetValue(name, out map)) return true;
            if (!_source.TryLoad(name, out map)) return false;
            BakeColliders(map);
            _built[name] = map;
            return true;
        }

        // Raises the colliders into the gameplay height map; the visual map keeps the bare terrain.
        private static void BakeColliders(MapData map)
        {
            var heights = (byte[,])map.HeightMap.Clone();
            int w = heights.GetLength(0), h = heights.GetLength(1);
            for (int x = 0; x < w; x++)
                for (int z = 0; z < h; z++)
                {
                    float top = 0;
                    foreach (var b in map.BoxColliders)
                        if (x >= Math.Min(b.Min.X, b.Max.X) && x <= Math.Max(b.Min.X, b.Max.X)
                            && z >= Math.Min(b.Min.Y, b.Max.Y) && z <= Math.Max(b.Min.Y, b.Max.Y)) top = Math.Max(top, b.Top);
                    foreach (var c in map.CylinderColliders)
                        if ((x - c.Center.X) * (x - c.Center.X) + (z - c.Center.Y) * (z - c.Center.Y) <= c.Radius * c.Radius) top = Math.Max(top, c.Top);
                    heights[x, z] = (byte)Math.Min(255, Math.Max(heights[x, z], top * 8));
                }
            map.HeightMap = heights;
        }
    }
}
