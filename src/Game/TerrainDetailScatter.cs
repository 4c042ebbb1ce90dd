/*
 * Scatters small detail meshes over a terrain grid and redraws them every frame. Build reads the
 * world's byte height field and a splatmap, then runs BuildLayer for each active layer: the theme
 * layers if any were set, otherwise the serialized list. BuildLayer places instances per grid cell
 * using a hash-based random sequence. It filters by cell relief, cutout rectangles and splatmap
 * channel weight, and collects one TRS matrix list per mesh variant. Those lists are split into
 * batches stored in _batches, which LateUpdate submits each frame, so nothing is drawn until Build
 * has run.
 */
using System.Collections.Generic;
using Elbevo.Core.ECS.Entities;
using UnityEngine;
using UnityEngine.Rendering;

namespace Elbevo.Game
{
    /// <summary>
    /// Kleinteile auf dem Gel&#xE4;nde: Gras, Steine, Schutt.
    ///
    /// Die Verteilung folgt den Kan&#xE4;len der Splatmap. Gezeichnet wird per
    /// Graphics.RenderMeshInstanced; der Build-Pfad teilt jede Mesh-Variante
    /// in Batches von h&#xF6;chstens 1023 Instanzen auf.
    /// </summary>
    public class TerrainDetailScatter : MonoBehaviour
    {
        // Zelle ueberspringen, deren Hoehenspanne (max-min aus den vier
        // Eckpunkten, im Raw-Byte-Raster) diesen Grenzwert ueberschreitet. Am
        // Klippenrand wuerde das Gras sonst flach vor oder halb in der Wand
        // stehen.
        [Tooltip("Zellen mit mehr Hoehenunterschied als hier werden ausgelassen. 0 laesst nur voellig flache Zellen zu -- an einer Klippe steckte das Gras sonst halb in der Wand.")]
        [Range(0f, 3f)]
        [SerializeField] private float maxCellRelief = 0f;

        // Hoechstzahl Instanzen je Instanced-Draw.
        private const int MaxPerBatch = 1023;

        /// <summary>
        /// Default layers, used only while no theme layers are set.
        /// </summary>
        [SerializeField] private DetailLayer[] layers = new DetailLayer[0];

        // Vom Theme gesetzte Layer; ohne sie greift die Defaultliste.
        private DetailLayer[] _themeLayers;

        /// <summary>
        /// Only stores the reference; passing null falls back to the serialized list, and nothing
        /// changes on screen until the next Build.
        /// </summary>
        public void SetThemeLayers(DetailLayer[] themeLayers) { _themeLayers = themeLayers; }

        /// <summary>
        /// Filled by Build and read every frame by LateUpdate.
        /// </summary>
        private readonly List<Batch> _batches = new List<Batch>();

        /// <summary>Eingebackene Gelaendedaten plus Splatmap &#x2014; legt alle Instanzen an.</summary>
        public void Build(World world, Texture2D splatmap, IReadOnlyList<Rect> cutoutAreas = null)
        {
            // Clearing first makes a repeated Build replace the previous result; the early return
            // then leaves nothing to draw.
            _batches.Clear();
            DetailLayer[] active = _themeLayers ?? layers;
            if (active.Length == 0 || !splatmap) return;

            byte[,] heightMap = world._heightMap;
            // Cells sit between height samples, so a 129x129 height map gives 128x128 cells.
            int cellsX = heightMap.GetLength(0) - 1;
            int cellsZ = heightMap.GetLength(1) - 1;

            Color32[] splatPixels = splatmap.GetPixels32();
            int splatWidth = splatmap.width;
            int splatHeight = splatmap.height;

            // One box spanning the whole grid horizontally and -32 to 32 vertically, shared by
            // every batch as its culling bounds.
            var worldBounds = new Bounds(
                new Vector3(cellsX * 0.5f, 0f, cellsZ * 0.5f),
                new Vector3(cellsX, 64f, cellsZ));

            foreach (DetailLayer layer in active)
                BuildLayer(layer, world, cellsX, cellsZ, splatPixels, splatWidth, splatHeight, worldBounds, cutoutAreas);
        }

        private void BuildLayer(
            DetailLayer layer, World world,
            int cellsX, int cellsZ,
            Color32[] splatPixels, int splatWidth, int splatHeight,
            Bounds worldBounds,
            IReadOnlyList<Rect> cutoutAreas)
        {
            if (layer.meshVariants == null || layer.meshVariants.Length == 0 || !layer.material)
                return;
            if (layer.density <= 0f) return;

            // One matrix list per variant index, so each mesh can later be drawn in its own
            // instanced calls.
            var buckets = new List<Matrix4x4>[layer.meshVariants.Length];
            for (int i = 0; i < buckets.Length; i++)
                buckets[i] = new List<Matrix4x4>();

            // Density is split into whole attempts with a per-attempt chance: density 2.5 gives 3
            // attempts at 0.833 each, about 2.5 passes per cell; density 0.4 gives 1 attempt at
            // 0.4.
            int attemptsPerCell = Mathf.Max(1, Mathf.CeilToInt(layer.density));
            float instanceChance = layer.density / attemptsPerCell;

            int placed = 0;
            // Cells run row by row in z, then x, and both loops stop at maxInstances, so a low cap
            // leaves the high-z part of the map empty.
            for (int cz = 0; cz < cellsZ && placed < layer.maxInstances; cz++)
            for (int cx = 0; cx < cellsX && placed < layer.maxInstances; cx++)
            {
                // Relief is an integer byte difference, so the default of 0 admits only cells
                // whose four corners are equal.
                if (CellRelief(world._heightMap, cx, cz) > maxCellRelief) continue;
                // Ausgesparte Bereiche ueberspringen.
                if (IsCutout(cx + 0.5f, cz + 0.5f, cutoutAreas)) continue;

                // Determinismus je Layer und Zelle: verschiedene Layer
                // duerfen nicht dasselbe lokale Muster zeichnen.
                uint rng = Hash((uint)(cz * 73856093 ^ cx * 19349663 ^ layer.seed * 83492791));

                // The rng state carries over between attempts, and the number of draws an attempt
                // uses depends on where it stops, yet the whole cell stays reproducible.
                for (int attempt = 0; attempt < attemptsPerCell; attempt++)
                {
                    // With instanceChance 1 this never skips, because NextFloat stays below 1.
                    if (NextFloat(ref rng) > instanceChance) continue;

                    // Zufallsposition innerhalb der Zelle.
                    float gridX = cx + NextFloat(ref rng);
                    float gridZ = cz + NextFloat(ref rng);

                    // Splatmap zuerst pruefen, dann erst Hoehe und Transform
                    // rechnen: ein Abbruch hier spart die Hoehenabfrage.
                    float weight = SampleChannel(splatPixels, splatWidth, splatHeight,
                        gridX / cellsX, gridZ / cellsZ, layer.channel);
                    // The minWeight cutoff is hard; above it the weight acts as a probability, so
                    // weight 0.6 keeps about 60% of the remaining attempts.
                    if (weight < layer.minWeight) continue;
                    if (NextFloat(ref rng) > weight) continue;

                    // Sampled at the same fractional grid position used for the instance's x and
                    // z.
                    float height = MapRenderer.SampleMeshHeight(world._heightMap, gridX, gridZ);

                    // leicht versenken, damit nichts aufgesetzt wirkt.
                    height -= layer.sinkIntoGround * NextFloat(ref rng);

                    // Random yaw about the vertical axis.
                    Quaternion rotation = Quaternion.Euler(0f, NextFloat(ref rng) * 360f, 0f);
                    if (layer.alignToGround)
                    {
                        // The world's normal type is copied field by field into a Unity vector;
                        // the tilt is multiplied on the left, so the yaw is applied first and the
                        // tilt afterward.
                        var normal = world.GetNormal(gridX, gridZ);
                        rotation = Quaternion.FromToRotation(Vector3.up,
                                new Vector3(normal.X, normal.Y, normal.Z))
                            * rotation;
                    }

                    float scale = Mathf.Lerp(layer.scaleRange.x, layer.scaleRange.y, NextFloat(ref rng));
                    // NextFloat is below 1, so the index is normally below the variant count; the
                    // clamp keeps it in range regardless.
                    int variant = (int)(NextFloat(ref rng) * layer.meshVariants.Length);
                    variant = Mathf.Clamp(variant, 0, layer.meshVariants.Length - 1);

                    // An empty variant slot skips the instance after its random draws, and it does
                    // not count toward placed.
                    if (!layer.meshVariants[variant]) continue;

                    buckets[variant].Add(Matrix4x4.TRS(
                        new Vector3(gridX, height, gridZ),
                        rotation,
                        Vector3.one * scale));
                    placed++;
                    // Ends the attempts for this cell; the loop conditions then end the remaining
                    // cells.
                    if (placed >= layer.maxInstances) break;
                }
            }

            // Schatten werfen je nach Layer, empfangen immer.
            var renderParams = new RenderParams(layer.material)
            {
                shadowCastingMode = layer.shadows,
                receiveShadows = true,
                worldBounds = worldBounds,
                layer = gameObject.layer,
            };

            // All batches of a layer share one RenderParams: the layer's material and shadow mode,
            // plus this object's rendering layer.
            for (int i = 0; i < buckets.Length; i++)
            {
                List<Matrix4x4> bucket = buckets[i];
                if (bucket.Count == 0) continue;

                // For example, 2500 matrices give batches of 1023, 1023 and 454.
                for (int offset = 0; offset < bucket.Count; offset += MaxPerBatch)
                {
                    int count = Mathf.Min(MaxPerBatch, bucket.Count - offset);
                    // Each batch gets an array of exactly its size, because the whole array is
                    // submitted as instances.
                    var transforms = new Matrix4x4[count];
                    bucket.CopyTo(offset, transforms, 0, count);

                    _batches.Add(new Batch
                    {
                        _mesh = layer.meshVariants[i],
                        _transforms = transforms,
                        _renderParams = renderParams,
                    });
                }
            }
        }

        // Pro Frame neu submitten (Graphics.RenderMeshInstanced ist
        // ein sofortiger Einmaldraw).
        private void LateUpdate()
        {
            // Resubmitted every frame and always with submesh 0; before the first Build the list
            // is empty.
            for (int i = 0; i < _batches.Count; i++)
            {
                Batch b = _batches[i];
                // The call takes RenderParams by ref, so it receives the field of the local struct
                // copy.
                Graphics.RenderMeshInstanced(ref b._renderParams, b._mesh, 0, b._transforms);
            }
        }

        // ── Helpers ──────────────────────────────────────────────────────────

        private static float SampleChannel(
            Color32[] pixels, int width, int height,
            float u, float v, SplatChannel channel)
        {
            // u = gridX / cellsX lies in [0,1), so for width 512 and u 0.5, px is 256; the clamp
            // catches the u = 1 edge. GetPixels32 lists rows from the bottom, so row 0 matches z =
            // 0.
            int px = Mathf.Clamp((int)(u * width), 0, width - 1);
            int py = Mathf.Clamp((int)(v * height), 0, height - 1);
            // Kanalwert als byte/255.
            Color32 c = pixels[py * width + px];
            // Red, green and blue drive grass, debris and stone; Asphalt and any other value read
            // alpha.
            return channel switch
            {
                SplatChannel.Grass => c.r / 255f,
                SplatChannel.Debris => c.g / 255f,
                SplatChannel.Stone => c.b / 255f,
                _ => c.a / 255f,
            };
        }

        /// <summary>
        /// Liegt die Stelle in einem ausgesparten Bereich? Koordinaten in
        /// Gitterzellen.
        /// </summary>
        private static bool IsCutout(float gridX, float gridZ, IReadOnlyList<Rect> cutoutAreas)
        {
            // A null list means no cutouts. The caller tests only the cell center, so a whole cell
            // is either kept or dropped.
            if (cutoutAreas == null) return false;
            for (int i = 0; i < cutoutAreas.Count; i++)
                if (cutoutAreas[i].Contains(new Vector2(gridX, gridZ))) return true;
            return false;
        }

        /// <summary>
        /// Hoehenspanne einer Zelle (max-min) ueber ihre vier Eckbytes im
        /// Rohhoehenfeld.
        /// </summary>
        private static float CellRelief(byte[,] heightMap, int cx, int cz)
        {
            // cx + 1 and cz + 1 stay in range because the cell counts are one less than the height
            // map size.
            byte a = heightMap[cx, cz];
            byte b = heightMap[cx + 1, cz];
            byte c = heightMap[cx, cz + 1];
            byte d = heightMap[cx + 1, cz + 1];
            int min = Mathf.Min(Mathf.Min(a, b), Mathf.Min(c, d));
            int max = Mathf.Max(Mathf.Max(a, b), Mathf.Max(c, d));
            // Corners 10, 12, 11, 10 give a relief of 2.
            return max - min;
        }

        /// <summary>Integer-Hash fuer eine deterministische Streuung.</summary>
        private static uint Hash(uint x)
        {
            // Alternating shift-xor and multiply steps spread small input differences over all
            // bits, so neighboring cells get unrelated streams; an input of 0 stays 0.
            x ^= x >> 16;
            x *= 0x7feb352dU;
            x ^= x >> 15;
            x *= 0x846ca68bU;
            x ^= x >> 16;
            return x;
        }

        /// <summary>Wie <see cref="Hash"/> weiterrechnen statt neu ansetzen -- 24 Bit fuer float-in-[0,1).</summary>
        private static float NextFloat(ref uint state)
        {
            state = Hash(state);
            // The low 24 bits divided by 2^24 give values from 0 up to 1 - 2^-24, all exact in a
            // float; low bits 0x800000 give 0.5.
            return (state & 0xFFFFFFu) / (float)(1u << 24);
        }

        /// <summary>
        /// One instanced draw: a mesh, at most 1023 matrices, and the layer's render settings.
        /// </summary>
        private struct Batch
        {
            public Mesh _mesh;
            public Matrix4x4[] _transforms;
            public RenderParams _renderParams;
        }

        /// <summary>
        /// Only SampleChannel reads this enum, to pick the color channel.
        /// </summary>
        public enum SplatChannel
        {
            Grass,
            Debris,
            Stone,
            Asphalt,
        }

        [System.Serializable]
        public class DetailLayer
        {
            [Tooltip("Nur zur Orientierung im Inspector.")]
            public string name = "Layer";

            [Tooltip("Material fuer alle Varianten. 'Enable GPU Instancing' muss aktiv sein, sonst faellt jede Instanz auf einen eigenen Draw Call zurueck.")]
            public Material material;

            [Tooltip("Mesh-Varianten. Pro Instanz wird zufaellig eine gewaehlt -- schon zwei oder drei nehmen dem Ergebnis das Gestempelte.")]
            public Mesh[] meshVariants = new Mesh[0];

            [Tooltip("Splatmap-Kanal, der die Verteilung steuert.")]
            public SplatChannel channel = SplatChannel.Grass;

            /// <summary>
            /// Per cell, ceil(density) attempts are made, each accepted with probability density
            /// divided by that count, and then tested against the channel weight.
            /// </summary>
            [Tooltip("Streuversuche pro Grid-Zelle. Wie viele davon zu einer Instanz werden, haengt vom Kanalwert an der Stelle ab.")]
            [Range(0f, 16f)]
            public float density = 2f;

            [Tooltip("Unterhalb dieses Kanalwerts wird gar nicht erst gestreut.")]
            [Range(0f, 1f)]
            public float minWeight = 0.35f;

            [Tooltip("Zufaellige Groesse je Instanz (Minimum, Maximum).")]
            public Vector2 scaleRange = new Vector2(0.8f, 1.3f);

            [Tooltip("An die Gelaendeneigung anlehnen statt stur senkrecht zu stehen. Fuer Steine sinnvoll, fuer Gras eher nicht.")]
            public bool alignToGround = false;

            [Tooltip("Zufaelliges Absenken in den Boden, damit nichts aufgesetzt wirkt.")]
            [Range(0f, 0.5f)]
            public float sinkIntoGround = 0.05f;

            public ShadowCastingMode shadows = ShadowCastingMode.Off;

            /// <summary>
            /// Counts instances across all variants of this layer, including batches that are split
            /// later.
            /// </summary>
            [Tooltip("Hoechstzahl Instanzen fuer diesen Layer -- Notbremse gegen versehentlich viel zu hohe Dichte.")]
            public int maxInstances = 6000;

            /// <summary>
            /// Multiplied into each cell's hash input, so equal seeds repeat the same stream of
            /// draws in every cell.
            /// </summary>
            [Tooltip("Eigener Zufalls-Startwert. Zwei Layer mit gleichem Wert wuerden ihre Instanzen exakt uebereinander legen.")]
            public int seed = 1;
        }
    }
}
