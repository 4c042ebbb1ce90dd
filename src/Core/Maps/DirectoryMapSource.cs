/*
 * Loads maps from JSON files in one folder and turns them into MapData. Names lists the files'
 * base names in sorted order, or none when the folder is missing. TryLoad reads name.json, checks
 * the grids and the spawn and house counts, and converts each optional array into typed structs,
 * treating a missing array as empty. A missing file, malformed JSON or a failed check yields false
 * with a null map.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Elbevo.Core.ECS.MathTypes;
using Newtonsoft.Json;

namespace Elbevo.Core.Maps
{
    /// <summary>
    /// Reads one JSON file per map ("{name}.json") from a folder. Format:
    /// heights (and optional visualHeights): one row of numbers per z, x along the row;
    /// spawnPoints, baseHouses: [x, z]; boxSpawner: [x, z] cells; towers: [owner, x, z];
    /// boxColliders: [minX, minZ, maxX, maxZ, top]; cylinderColliders: [x, z, radius, top].
    /// </summary>
    public sealed class DirectoryMapSource : IMapSource
    {
        private readonly string _folder;

        public DirectoryMapSource(string folder)
        {
            _folder = folder;
        }

        /// <summary>
        /// The folder is read again on every access, so files added later show up.
        /// </summary>
        public IReadOnlyList<string> Names => Directory.Exists(_folder)
            ? Directory.GetFiles(_folder, "*.json").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n).ToArray()
            : new string[0];

        public bool TryLoad(string name, out MapData map)
        {
            map = null;
            string path = Path.Combine(_folder, name + ".json");
            if (!File.Exists(path)) return false;
            MapFile file;
            // Only JSON errors turn into false here; an error while reading the file still throws.
            try { file = JsonConvert.DeserializeObject<MapFile>(File.ReadAllText(path)); }
            catch (JsonException) { return false; }

            // A file holding the JSON literal null deserializes to null, which ToGrid then rejects
            // through file?.Heights.
            byte[,] heights = ToGrid(file?.Heights);
            // At least four spawn points, and exactly one base house per spawn point.
            if (heights == null || file.SpawnPoints == null || file.BaseHouses == null
                || file.SpawnPoints.Length < 4 || file.BaseHouses.Length != file.SpawnPoints.Length) return false;
            // Without visualHeights, both maps refer to the same array.
            byte[,] visual = file.VisualHeights == null ? heights : ToGrid(file.VisualHeights);
            if (visual == null || visual.GetLength(0) != heights.GetLength(0) || visual.GetLength(1) != heights.GetLength(1)) return false;

            map = new MapData
            {
                HeightMap = heights,
                VisualHeightMap = visual,
                SpawnPoints = file.SpawnPoints.Select(ToShort).ToArray(),
                BaseHouses = file.BaseHouses.Select(ToShort).ToArray(),
                BoxSpawner = (file.BoxSpawner ?? new float[0][]).Select(p => new Vector2(p[0], p[1])).ToArray(),
                Towers = (file.Towers ?? new int[0][]).Select(t => new MapTower { OwnerId = (byte)t[0], Position = ToShort(new[] { t[1], t[2] }) }).ToArray(),
                BoxColliders = (file.BoxColliders ?? new float[0][]).Select(b => new StaticBoxCollider
                    { Min = new Vector2(b[0], b[1]), Max = new Vector2(b[2], b[3]), Top = b[4] }).ToArray(),
                CylinderColliders = (file.CylinderColliders ?? new float[0][]).Select(c => new StaticCylinderCollider
                    { Center = new Vector2(c[0], c[1]), Radius = c[2], Top = c[3] }).ToArray()
            };
            return true;
        }

        /// <summary>
        /// Coordinates are cast to short.
        /// </summary>
        private static ShortVector2 ToShort(int[] p) => new ShortVector2((short)p[0], (short)p[1]);

        // Rows are z, columns x; every row must have the same length, at least 2 x 2.
        private static byte[,] ToGrid(int[][] rows)
        {
            if (rows == null || rows.Length < 2 || rows[0].Length < 2 || rows.Any(r => r.Length != rows[0].Length)) return null;
            var grid = new byte[rows[0].Length, rows.Length];
            for (int z = 0; z < rows.Length; z++)
                for (int x = 0; x < rows[z].Length; x++)
                    grid[x, z] = (byte)rows[z][x];
            return grid;
        }

        /// <summary>
        /// Json.NET matches JSON keys to these public fields without regard to case, so heights
        /// fills Heights.
        /// </summary>
        private sealed class MapFile
        {
            public int[][] Heights;
            public int[][] VisualHeights;
            public int[][] SpawnPoints;
            public int[][] BaseHouses;
            public float[][] BoxSpawner;
            public int[][] Towers;
            public float[][] BoxColliders;
            public float[][] CylinderColliders;
        }
    }
}
