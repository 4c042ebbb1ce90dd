/*
 * Turns a world's visual height map into the terrain mesh used by the renderer and the collider.
 * It then feeds the terrain shader two generated textures through a MaterialPropertyBlock: a
 * splatmap blending grass, edge debris, base and centre ground, and a blurred mask of too-steep
 * cells. DrawMap is the entry point: it skips work for the same height map array and remembers the
 * world so ApplyTheme, ApplyCutouts and the context menu can rebuild later. ApplyCutouts gives the
 * visible mesh holes while the collider keeps its uncut mesh. BuildMesh and SampleMeshHeight split
 * each quad the same way, so sampled heights lie on the drawn surface.
 */
using System;
using System.Collections.Generic;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.MathTypes;
using UnityEngine;

namespace Elbevo.Game
{
    /// <summary>
    /// Baut das Gelaendemesh aus der Hoehenkarte der Welt und erzeugt dazu Splatmap und Begehbarkeitsmaske
    /// fuer den Terrain-Shader.
    /// </summary>
    public class MapRenderer : MonoBehaviour
    {
        [SerializeField] private MeshRenderer meshRenderer;
        [SerializeField] private MeshCollider meshCollider;
        [SerializeField] private MeshFilter meshFilter;

        [Tooltip("Optional. Streut Gras und Geroell anhand der fertigen Splatmap.")]
        [SerializeField] private TerrainDetailScatter detailScatter;

        [Tooltip("Aus, waehrend am eigenen Terrain-Shader gearbeitet wird: das im Inspector gesetzte Material bleibt dann unangetastet, auch wenn eine Kulissenszene ein Theme mitbringt. An, damit jede Karte ihr eigenes Terrain-Material bekommt (Standardverhalten).")]
        [SerializeField] private bool applyThemeMaterial = true;

        [Header("Splatmap")]
        [Tooltip("Erzeugt die Kontroll-Textur fuer Elbevo/TerrainSplat aus der Hoehenkarte. Abschalten, wenn stattdessen eine von Hand gemalte Textur im Material steckt.")]
        [SerializeField] private bool generateSplatmap = true;
        [Tooltip("Aufloesung der Splatmap in Pixeln pro Grid-Zelle. 4 reicht fuer weiche Uebergaenge; hoehere Werte kosten nur Speicher, keine Laufzeit.")]
        [Range(1, 16)]
        [SerializeField] private int pixelsPerCell = 4;
        [Tooltip("Standardwerte fuer alle Karten. Ein MapTheme kann sie pro Karte ueberschreiben.")]
        [SerializeField] private SplatmapSettings splatmap = new SplatmapSettings();

        /// <summary>
        /// True once the first mesh exists; later DrawMap calls rewrite its vertex heights instead
        /// of creating a new mesh.
        /// </summary>
        private bool _mapCreated;

        /// <summary>
        /// Both generated textures are owned here and destroyed when the height map changes and in
        /// OnDestroy; ApplyTheme and RegenerateSplatmap destroy only the splatmap.
        /// </summary>
        private Texture2D _splatmap;
        private Texture2D _walkMask;
        private MaterialPropertyBlock _propertyBlock;
        private static readonly int ControlId = Shader.PropertyToID("_Control");
        private static readonly int WalkMaskId = Shader.PropertyToID("_WalkMask");
        /// <summary>
        /// Last world drawn; ApplyTheme, ApplyCutouts and RegenerateSplatmap reuse it and skip
        /// texture work while it is null.
        /// </summary>
        private World _lastWorld;
        /// <summary>
        /// Set by ApplyTheme; when non-null it replaces the inspector splatmap settings for every
        /// later splatmap build.
        /// </summary>
        private SplatmapSettings _themeSplatmap;
        /// <summary>
        /// While null, BuildSplatmap paints around each base's construction surface taken from the
        /// world.
        /// </summary>
        private ShortVector2[] _baseSites;

        /// <summary>
        /// Compared by reference in DrawMap and used by ApplyCutouts as the uncut source for a new
        /// mesh.
        /// </summary>
        private byte[,] _builtHeightMap;
        /// <summary>
        /// Never null, because ApplyCutouts turns a null argument into an empty array.
        /// </summary>
        private IReadOnlyList<Rect> _cutoutAreas = Array.Empty<Rect>();

        private SplatmapSettings ActiveSplatmap => _themeSplatmap ?? splatmap;

        /// <summary>
        /// Legt die Basisstellen fest, um die die Splatmap gemalt wird; ohne Angabe gelten die Basen der Welt.
        /// Wirkt erst, wenn die Splatmap neu erzeugt wird.
        /// </summary>
        public void SetBaseSites(ShortVector2[] sites) => _baseSites = sites;

        public void DrawMap(World world)
        {
            _lastWorld = world;
            byte[,] heightMap = world._visualHeightMap;

            // Referenzvergleich: nur neu bauen, wenn eine andere Hoehenkarte vorliegt.
            if (ReferenceEquals(heightMap, _builtHeightMap)) return;
            _builtHeightMap = heightMap;
            // Splatmap und Begehbarkeitsmaske gehoeren zur vorigen Karte und werden neu erzeugt.
            if (_splatmap) { Destroy(_splatmap); _splatmap = null; }
            if (_walkMask) { Destroy(_walkMask); _walkMask = null; }

            // On the first call one mesh instance serves both the filter and the collider.
            if (!_mapCreated)
            {
                Mesh mesh = BuildMesh(heightMap);
                meshFilter.mesh = mesh;
                meshCollider.sharedMesh = mesh;
                _mapCreated = true;
            }
            else
            {
                UpdateMesh(meshFilter.mesh, heightMap);
                // After ApplyCutouts the collider keeps its own uncut mesh. It takes new heights
                // only when its mesh is assigned again.
                Mesh colliderMesh = meshCollider.sharedMesh;
                if (colliderMesh != meshFilter.sharedMesh) UpdateMesh(colliderMesh, heightMap);
                meshCollider.sharedMesh = null;
                meshCollider.sharedMesh = colliderMesh;
            }

            // Both textures were destroyed above, so this builds them again for the new map.
            if (generateSplatmap) ApplySplatmap(world);
        }

        /// <summary>
        /// Wendet das Theme einer Karte an: Detail-Ebenen, Splatmap-Einstellungen und (falls erlaubt) das
        /// Terrain-Material. Eine bereits erzeugte Splatmap wird verworfen und neu gebaut.
        /// </summary>
        public void ApplyTheme(MapTheme theme)
        {
            if (!theme) return;

            if (detailScatter) detailScatter.SetThemeLayers(theme.DetailLayers);
            _themeSplatmap = theme.Splatmap;
            // Only the splatmap depends on the theme; the walk mask stays cached.
            if (_splatmap)
            {
                Destroy(_splatmap);
                _splatmap = null;
            }

            if (applyThemeMaterial && theme.TerrainMaterial)
                meshRenderer.sharedMaterial = theme.TerrainMaterial;

            // Returns before building any texture the material cannot use; the theme settings stay
            // stored for the next splatmap build.
            if (generateSplatmap && !meshRenderer.sharedMaterial.HasProperty(ControlId))
            {
                Debug.LogWarning($"[MapRenderer] Material '{meshRenderer.sharedMaterial.name}' kennt kein _Control -- die Splatmap bleibt wirkungslos. Shader Elbevo/TerrainSplat verwenden.");
                return;
            }

            // Before the first DrawMap there is no world, and the stored settings take effect on
            // that first draw.
            if (generateSplatmap && _lastWorld != null) ApplySplatmap(_lastWorld);
        }

        /// <summary>
        /// Schneidet Rechtecke in Zellkoordinaten aus dem Gelaendemesh. Bei null oder leerer Liste
        /// bleibt das Mesh unveraendert.
        /// </summary>
        public void ApplyCutouts(IReadOnlyList<Rect> areas)
        {
            _cutoutAreas = areas ?? Array.Empty<Rect>();
            // The areas are stored even on an early return, so later ApplySplatmap calls pass them
            // to the detail scatter.
            if (!_mapCreated || _builtHeightMap == null || _cutoutAreas.Count == 0) return;
            // The mesh is rebuilt from the uncut height map, so earlier cutouts are replaced
            // rather than added to. A previous cut mesh is destroyed; the collider's uncut one stays.
            Mesh previous = meshFilter.sharedMesh;
            meshFilter.mesh = BuildMesh(_builtHeightMap, BuildCutoutMask(_builtHeightMap, _cutoutAreas));
            // After the first cut the filter and collider still share one mesh, which must stay
            // for the collider; later cut meshes belong only to the filter and are destroyed.
            if (previous != meshCollider.sharedMesh) Destroy(previous);
            // Rebuilds the detail scatter with the current splatmap and the new areas.
            if (generateSplatmap && detailScatter && _lastWorld != null)
                detailScatter.Build(_lastWorld, _splatmap, _cutoutAreas);
        }

        /// <summary>
        /// Markiert alle Zellen, die ein Rechteck beruehrt. Rechtecke werden auf die Hoehenkarte geklemmt.
        /// </summary>
        private static bool[,] BuildCutoutMask(byte[,] heightMap, IReadOnlyList<Rect> areas)
        {
            // One entry per quad, one fewer than the height samples on each axis, matching how
            // BuildMesh indexes its cutout array.
            int cellsX = heightMap.GetLength(0) - 1;
            int cellsZ = heightMap.GetLength(1) - 1;
            var mask = new bool[cellsX, cellsZ];

            foreach (Rect a in areas)
            {
                // Flooring the minimum and ceiling the maximum marks every cell the rectangle
                // overlaps even partly: Rect(2.5, 1, 3, 2) spans x 2.5 to 5.5 and z 1 to 3,
                // marking cells x 2 to 5 and z 1 to 2.
                int minX = Mathf.Clamp(Mathf.FloorToInt(a.xMin), 0, cellsX - 1);
                int maxX = Mathf.Clamp(Mathf.CeilToInt(a.xMax), 0, cellsX);
                int minZ = Mathf.Clamp(Mathf.FloorToInt(a.yMin), 0, cellsZ - 1);
                int maxZ = Mathf.Clamp(Mathf.CeilToInt(a.yMax), 0, cellsZ);

                for (int z = minZ; z < maxZ; z++)
                for (int x = minX; x < maxX; x++)
                    mask[x, z] = true;
            }

            return mask;
        }

        private void OnDestroy()
        {
            if (_splatmap) Destroy(_splatmap);
            if (_walkMask) Destroy(_walkMask);
        }

        [ContextMenu("Splatmap neu erzeugen")]
        private void RegenerateSplatmap()
        {
            if (_lastWorld == null)
            {
                Debug.LogWarning("[MapRenderer] Noch keine Karte gezeichnet -- im Play Mode erneut versuchen.");
                return;
            }
            // Destroying the cached splatmap makes ApplySplatmap build it again with the current
            // settings; the walk mask is reused.
            if (_splatmap)
            {
                Destroy(_splatmap);
                _splatmap = null;
            }
            ApplySplatmap(_lastWorld);
        }

        private void UpdateMesh(Mesh mesh, byte[,] heightMap)
        {
            // Needs a mesh with BuildMesh's vertex layout for a height map of exactly these
            // dimensions, because vertex z * width + x is written directly; triangles, including
            // cut holes, stay unchanged.
            int cellsX = heightMap.GetLength(0);
            int cellsZ = heightMap.GetLength(1);

            // Nur die Hoehenwerte aendern sich: einmal holen, anpassen, einmal setzen.
            Vector3[] vertices = mesh.vertices;
            for (int z = 0;  z < cellsZ; z++)
            for (int x = 0; x < cellsX; x++)
            {
                int index = z * cellsX + x;
                vertices[index].y = heightMap[x, z] * World.HeightScale;
            }
            mesh.vertices = vertices;
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
        }

        public static Mesh BuildMesh(byte[,] heightMap, bool[,] cutout = null)
        {
            // These count height samples, not quads: a 3 by 3 map gives 9 vertices at integer x, z
            // and 2 by 2 quads, with UVs running from 0 to 1 across the whole map.
            int cellsX = heightMap.GetLength(0);
            int cellsZ = heightMap.GetLength(1);
            int quadsX = cellsX - 1;
            int quadsZ = cellsZ - 1;

            Vector3[] vertices = new Vector3[cellsX * cellsZ];
            Vector2[] uvs = new Vector2[vertices.Length];
            for (int z = 0; z < cellsZ; z++)
            for (int x = 0; x < cellsX; x++)
            {
                int index = z * cellsX + x;
                vertices[index] = new Vector3(x, heightMap[x, z] * World.HeightScale, z);
                uvs[index] = new Vector2((float)x / (cellsX - 1), (float)z / (cellsZ - 1));
            }

            // Sized for every quad; each cut quad leaves six unused slots, trimmed after the loop,
            // so 4 quads give 24 indices, or 18 with one cut.
            int[] triangles = new int[quadsX * quadsZ * 6];
            int tri = 0;
            for (int z = 0; z < quadsZ; z++)
            for (int x = 0; x < quadsX; x++)
            {
                // cutout must be at least quadsX by quadsZ, as BuildCutoutMask returns.
                if (cutout != null && cutout[x, z]) continue;

                // a and b are the quad's corners on row z, c and d the corners one row of samples
                // further.
                int a = z * cellsX + x;
                int b = a + 1;
                int c = (z + 1) * cellsX + x;
                int d = c + 1;

                float h00 = vertices[a].y;
                float h10 = vertices[b].y;
                float h01 = vertices[c].y;
                float h11 = vertices[d].y;
                // True splits the quad along the b–c diagonal into a-c-b and b-c-d; false splits
                // it along a–d into a-c-d and a-d-b.
                if (SplitsAlongRisingDiagonal(h00, h10, h01, h11))
                {
                    triangles[tri++] = a; triangles[tri++] = c; triangles[tri++] = b;
                    triangles[tri++] = b; triangles[tri++] = c; triangles[tri++] = d;
                }
                else
                {
                    triangles[tri++] = a; triangles[tri++] = c; triangles[tri++] = d;
                    triangles[tri++] = a; triangles[tri++] = d; triangles[tri++] = b;
                }
            }
            if (tri < triangles.Length) Array.Resize(ref triangles, tri);

            // Over 65535 vertices need 32-bit indices; the default 16-bit format would wrap them.
            var mesh = new Mesh { indexFormat = vertices.Length > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16, vertices = vertices, triangles = triangles, uv = uvs };
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            return mesh;
        }

        private static bool SplitsAlongRisingDiagonal(float h00, float h10, float h01, float h11)
        {
            // Chooses the diagonal whose end heights differ less: with h00 0, h10 4, h01 4 and h11
            // 0 the b–c diagonal joins the two corners at 4. On a tie it chooses b–c.
            return Mathf.Abs(h10 - h01) <= Mathf.Abs(h00 - h11);
        }

        public static float SampleMeshHeight(byte[,] heightMap, float gridX, float gridZ)
        {
            int maxX = heightMap.GetLength(0) - 1;
            int maxZ = heightMap.GetLength(1) - 1;
            // Clamps to the last quad, so points on or past the far edge use it, and the local
            // offset is then clamped to 0..1: gridX 7.3 on an 8-sample axis uses quad 6 with
            // localX 1, and gridX -0.5 uses quad 0 with localX 0.
            int x = Mathf.Clamp((int)gridX, 0, maxX - 1);
            int z = Mathf.Clamp((int)gridZ, 0, maxZ - 1);
            float localX = Mathf.Clamp01(gridX - x);
            float localZ = Mathf.Clamp01(gridZ - z);

            float h00 = heightMap[x, z];
            float h10 = heightMap[x + 1, z];
            float h01 = heightMap[x, z + 1];
            float h11 = heightMap[x + 1, z + 1];

            float height;
            // Same split test as BuildMesh, so the height comes from the triangle actually drawn:
            // the b–c split divides the quad at localX + localZ = 1, the a–d split at localZ =
            // localX.
            if (SplitsAlongRisingDiagonal(h00, h10, h01, h11))
            {
                if (localX + localZ <= 1)
                {
                    height = h00 + (h10 - h00) * localX + (h01 - h00) * localZ;
                }
                else
                {
                    height = h11 + (h01 - h11) * (1 - localX) + (h10 - h11) * (1 - localZ);
                }
            }
            else if (localZ >= localX)
            {
                // Plane through h00, h01 and h11; at localX = localZ = 1 it gives h11.
                height = h00 + (h11 - h01) * localX + (h01 - h00) * localZ;
            }
            else
            {
                height = h00 + (h10 - h00) * localX + (h11 - h10) * localZ;
            }

            // Interpolates raw byte heights and scales once, which is equal to interpolating the
            // scaled vertex heights because the interpolation is linear.
            return height * World.HeightScale;
        }

        private void ApplySplatmap(World world)
        {
            // The textures are cached and only rebuilt after they have been destroyed, e.g. by
            // ApplyTheme, RegenerateSplatmap or DrawMap with another height map.
            if (!_splatmap) _splatmap = BuildSplatmap(world);
            if (_propertyBlock == null) _propertyBlock = new MaterialPropertyBlock();
            if (!_walkMask) _walkMask = BuildWalkMask(world);

            // Reading the renderer's block first keeps any other per-renderer properties already
            // set on it.
            meshRenderer.GetPropertyBlock(_propertyBlock);
            _propertyBlock.SetTexture(ControlId, _splatmap);
            _propertyBlock.SetTexture(WalkMaskId, _walkMask);
            meshRenderer.SetPropertyBlock(_propertyBlock);

            // Runs on every call, also when both textures came from the cache, so the details are
            // rebuilt each time.
            if (detailScatter) detailScatter.Build(world, _splatmap, _cutoutAreas);
        }

        /// <summary>
        /// Kanaele der Splatmap: R = Gras, G = Geroell an Kanten, B = Basisflaeche, A = Kartenmitte.
        /// </summary>
        private Texture2D BuildSplatmap(World world)
        {
            byte[,] heightMap = world._visualHeightMap;
            SplatmapSettings settings = ActiveSplatmap;
            int cellsX = heightMap.GetLength(0) - 1;
            int cellsZ = heightMap.GetLength(1) - 1;
            // Cells times pixelsPerCell, clamped to 16..2048 per axis: 64 cells at 4 give 256
            // pixels, 600 cells give 2048.
            int width = Mathf.Clamp(cellsX * pixelsPerCell, 16, 2048);
            int height = Mathf.Clamp(cellsZ * pixelsPerCell, 16, 2048);
            float[] relief = BuildReliefMap(heightMap, cellsX, cellsZ, settings.debrisSpread);
            var pixels = new Color32[width * height];
            float centerX = cellsX * 0.5f;
            float centerZ = cellsZ * 0.5f;

            for (int py = 0; py < height; py++)
            for (int px = 0; px < width; px++)
            {
                // Maps pixel centres to grid units: with width 256 over 64 cells, pixel 0 samples
                // gridX 0.125.
                float gridX = (px + 0.5f) / width * cellsX;
                float gridZ = (py + 0.5f) / height * cellsZ;
                float noiseScale = settings.noiseScale;
                float noiseStrength = settings.noiseStrength;
                // The two Perlin samples at offset coordinates act as separate noise fields;
                // subtracting 0.5 lets each push values both up and down.
                float noiseA = Mathf.PerlinNoise(gridX / noiseScale, gridZ / noiseScale) - 0.5f;
                float noiseB = Mathf.PerlinNoise(gridX / noiseScale + 71.3f, gridZ / noiseScale + 19.7f) - 0.5f;

                float grass = 1f;
                float reliefValue = SampleRelief(relief, cellsX, cellsZ, gridX, gridZ);
                float debris = Mathf.Clamp01(reliefValue) * settings.debrisAtEdges;
                // debrisSprinkle controls where noise may add debris: at 0 only as far as there is
                // relief, at 1 on flat ground as well; negative sums are cut to zero.
                float sprinkle = Mathf.Lerp(Mathf.Clamp01(reliefValue), 1f, settings.debrisSprinkle);
                debris = Mathf.Max(0f, debris + noiseB * noiseStrength * sprinkle);

                float baseWeight = 0f;
                int baseCount = _baseSites != null ? _baseSites.Length : world._bases.Length;
                for (int i = 0; i < baseCount; i++)
                {
                    ShortVector2 site = _baseSites != null ? _baseSites[i] : world._bases[i]._constructionSurface;
                    float dx = gridX - site._x;
                    float dz = gridZ - site._y;
                    float distance = Mathf.Sqrt(dx * dx + dz * dz);
                    float radius = settings.baseRadius + noiseA * noiseStrength * settings.baseFalloff;
                    // A base weighs 1 inside its radius and falls linearly to 0 over baseFalloff,
                    // and the strongest base wins: radius 6, falloff 4 and distance 8 give 0.5.
                    baseWeight = Mathf.Max(baseWeight, 1f - Mathf.Clamp01((distance - radius) / settings.baseFalloff));
                }

                float centerWeight = 0f;
                // A centre radius of 0 or less leaves the centre channel at zero.
                if (settings.centerRadius > 0f)
                {
                    float dx = gridX - centerX;
                    float dz = gridZ - centerZ;
                    float distance = Mathf.Sqrt(dx * dx + dz * dz);
                    float radius = settings.centerRadius + noiseB * noiseStrength * settings.centerFalloff;
                    centerWeight = 1f - Mathf.Clamp01((distance - radius) / settings.centerFalloff);
                }
                // Base ground takes precedence: where baseWeight is 1 the centre weight drops to
                // 0.
                centerWeight *= 1f - baseWeight;

                float covered = Mathf.Clamp01(baseWeight + centerWeight);
                grass *= 1f - covered;

                // Channels are scaled to sum to about 255: grass 1 and debris 0.5 give total 1.5
                // and bytes 170 and 85.
                float total = grass + debris + baseWeight + centerWeight;
                // Only when every weight is zero does the pixel fall back to pure grass.
                if (total < 0.0001f)
                {
                    grass = 1f;
                    total = 1f;
                }
                float normalize = 255f / total;

                pixels[py * width + px] = new Color32(
                    (byte)Mathf.Clamp(grass * normalize, 0f, 255f),
                    (byte)Mathf.Clamp(debris * normalize, 0f, 255f),
                    (byte)Mathf.Clamp(baseWeight * normalize, 0f, 255f),
                    (byte)Mathf.Clamp(centerWeight * normalize, 0f, 255f));
            }

            // Created with mipmaps and as linear data, so the weights are not treated as sRGB
            // colour; clamp wrapping keeps bilinear filtering at the border from blending in the
            // opposite edge.
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, true, true) { name = "TerrainSplat (generiert)" };
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            texture.SetPixels32(pixels);
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// Graustufenmaske der zu steilen Zellen, horizontal und vertikal weichgezeichnet.
        /// </summary>
        private Texture2D BuildWalkMask(World world)
        {
            // Sizing follows the splatmap formula but uses the world's width and height rather
            // than its height map.
            int cellsX = world._width - 1;
            int cellsZ = world._height - 1;
            int width = Mathf.Clamp(cellsX * pixelsPerCell, 16, 2048);
            int height = Mathf.Clamp(cellsZ * pixelsPerCell, 16, 2048);

            float[] steep = new float[width * height];
            for (int py = 0; py < height; py++)
            {
                // Each pixel reads one cell by integer division: with 64 cells over 256 rows, row
                // 255 maps to cell 63, and Min keeps the index inside the last cell.
                int cellZ = Mathf.Min(cellsZ - 1, py * cellsZ / height);
                for (int px = 0; px < width; px++)
                {
                    int cellX = Mathf.Min(cellsX - 1, px * cellsX / width);
                    steep[py * width + px] = world.GetIsTooSteep(cellX, cellZ) ? 1f : 0f;
                }
            }

            // pixelsPerCell 4 gives radius 2, a five-tap box blur run along rows and then along
            // columns; samples past the border repeat the edge pixel.
            int blurRadius = Mathf.Max(1, pixelsPerCell / 2);
            float[] blurred = new float[steep.Length];
            for (int py = 0; py < height; py++)
            for (int px = 0; px < width; px++)
            {
                float sum = 0f;
                for (int offset = -blurRadius; offset <= blurRadius; offset++)
                    sum += steep[py * width + Mathf.Clamp(px + offset, 0, width - 1)];
                blurred[py * width + px] = sum / (2 * blurRadius + 1);
            }

            var pixels = new Color32[steep.Length];
            for (int py = 0; py < height; py++)
            for (int px = 0; px < width; px++)
            {
                float sum = 0f;
                for (int offset = -blurRadius; offset <= blurRadius; offset++)
                    sum += blurred[Mathf.Clamp(py + offset, 0, height - 1) * width + px];
                // Walkable areas end up 0, steep areas 255, with intermediate greys along the
                // blurred borders.
                byte value = (byte)Mathf.Clamp(Mathf.RoundToInt(sum / (2 * blurRadius + 1) * 255f), 0, 255);
                pixels[py * width + px] = new Color32(value, value, value, 255);
            }

            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false, true) { name = "TerrainWalkMask (generiert)" };
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            texture.SetPixels32(pixels);
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// Pro Zelle der staerkste Hoehenunterschied in der Umgebung, mit der Entfernung abgeschwaecht.
        /// </summary>
        private static float[] BuildReliefMap(byte[,] heightMap, int cellsX, int cellsZ, float debrisSpread)
        {
            float[] relief = new float[cellsX * cellsZ];
            // At least one cell of reach, even when debrisSpread is below 1.
            int range = Mathf.Max(1, Mathf.CeilToInt(debrisSpread));

            for (int z = 0; z < cellsZ; z++)
            for (int x = 0; x < cellsX; x++)
            {
                float strongest = 0f;
                for (int dz = -range; dz <= range; dz++)
                for (int dx = -range; dx <= range; dx++)
                {
                    int nx = x + dx;
                    int nz = z + dz;
                    // Neighbours outside the cell grid are skipped, so edge cells have fewer
                    // candidates.
                    if (nx < 0 || nz < 0 || nx >= cellsX || nz >= cellsZ) continue;

                    float cellRelief = CellRelief(heightMap, nx, nz);
                    if (cellRelief <= 0f) continue;

                    float distance = Mathf.Sqrt(dx * dx + dz * dz);
                    // Linear falloff over distance: with debrisSpread 2 a diagonal neighbour at
                    // 1.41 keeps about 29 percent of its relief, and corner cells beyond 2 add
                    // nothing; the cell itself counts in full.
                    float falloff = 1f - Mathf.Clamp01(distance / Mathf.Max(debrisSpread, 0.001f));
                    strongest = Mathf.Max(strongest, cellRelief * falloff);
                }
                // Clamped, so relief above 1 in world height units reads as 1.
                relief[z * cellsX + x] = Mathf.Clamp01(strongest);
            }

            return relief;
        }

        private static float CellRelief(byte[,] heightMap, int cx, int cz)
        {
            // Reads all four corner samples, so cx and cz must be below the sample counts minus
            // one.
            byte h00 = heightMap[cx, cz];
            byte h10 = heightMap[cx + 1, cz];
            byte h01 = heightMap[cx, cz + 1];
            byte h11 = heightMap[cx + 1, cz + 1];
            int min = Mathf.Min(Mathf.Min(h00, h10), Mathf.Min(h01, h11));
            int max = Mathf.Max(Mathf.Max(h00, h10), Mathf.Max(h01, h11));
            return (max - min) * World.HeightScale;
        }

        private static float SampleRelief(float[] relief, int cellsX, int cellsZ, float gridX, float gridZ)
        {
            // Relief values sit at cell centres, hence the shift by 0.5; the upper clamp keeps x0
            // + 1 inside the grid while tx can still approach 1.
            float fx = Mathf.Clamp(gridX - 0.5f, 0f, cellsX - 1.001f);
            float fz = Mathf.Clamp(gridZ - 0.5f, 0f, cellsZ - 1.001f);
            int x0 = (int)fx;
            int z0 = (int)fz;
            int x1 = Mathf.Min(x0 + 1, cellsX - 1);
            int z1 = Mathf.Min(z0 + 1, cellsZ - 1);
            float tx = fx - x0;
            float tz = fz - z0;

            float r00 = relief[z0 * cellsX + x0];
            float r10 = relief[z0 * cellsX + x1];
            float r01 = relief[z1 * cellsX + x0];
            float r11 = relief[z1 * cellsX + x1];
            return Mathf.Lerp(Mathf.Lerp(r00, r10, tx), Mathf.Lerp(r01, r11, tx), tz);
        }
    }
}
