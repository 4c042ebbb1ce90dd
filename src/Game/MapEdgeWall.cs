using System.Collections.Generic;
using Elbevo.Game.Utils;
using UnityEngine;

namespace Elbevo.Game
{
    // Weltrand als durchlaufende Wand: ein Band je Kartenseite, Höhe je Randzelle.
    //
    // Die Wandfläche beginnt knapp UNTER DER HEIGHTMAP.
    //
    // Sichtbar ist sie nur, solange der beobachtete Punkt näher als reach an einer Kartenkante liegt.
    [DisallowMultipleComponent]
    public class MapEdgeWall : MonoBehaviour
    {
        [SerializeField] private MeshFilter meshFilter;
        [SerializeField] private MeshRenderer meshRenderer;

        // Höhe über der Kartenkante, in Welteinheiten. Oben blendet sie aus, also die Zahl bestimmt,
        // bis wohin oben her das Leuchten reicht, nicht darüber, wo sie hart endet.
        [Tooltip("Hoehe der Wand ueber der Kartenkante, in Welteinheiten. Oben blendet sie aus -- die Zahl bestimmt also, wie weit man das Leuchten den Rand hinaufsieht, nicht wo sie hart endet.")]
        [SerializeField] private float height = 9f;

        [Tooltip("Ab wie weit vom Rand die Wand aufleuchtet (Welteinheiten). Naeher = heller.")]
        [SerializeField] private float reach = 9f;

        [Tooltip("Farbe, wenn die Karte kein eigenes Theme mit Randfarbe mitbringt.")]
        [ColorUsage(true, true)]
        [SerializeField] private Color defaultColor = new Color(0.25f, 0.85f, 1.8f, 1f);

        private static readonly int FocusId = Shader.PropertyToID("_EdgeFocus");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int ReachId = Shader.PropertyToID("_Reach");

        /// <summary>
        /// Each top vertex takes the highest edge cell within 8 cells on either side, which smooths
        /// the top edge over dips.
        /// </summary>
        private const int PeakWindow = 8;

        private Mesh _mesh;
        private MaterialPropertyBlock _block;
        private Color _color;
        private float _maxX, _maxZ;
        private bool _built;

        private void Awake()
        {
            if (!meshFilter) TryGetComponent(out meshFilter);
            if (!meshRenderer) TryGetComponent(out meshRenderer);
            _color = defaultColor;

            // Hidden until the first ShowFocus, so the wall does not flash before a focus is
            // known.
            if (meshRenderer) meshRenderer.enabled = false; // erst sichtbar, wenn ein Fokus nah am Rand ist
        }

        // heightMap[x, z] -> Höhenbyte je Zelle
        public void Build(byte[,] heightMap)
        {
            if (!meshFilter || !meshRenderer)
            {
                Debug.LogWarning("[MapEdgeWall] MeshFilter oder MeshRenderer fehlt -- keine Randwand.");
                return;
            }
            // The old mesh is freed before a new one is built, so rebuilding does not leak meshes.
            DestroyMesh();
            _mesh = BuildMesh(heightMap, height);
            _mesh.name = "MapEdgeWall";
            meshFilter.sharedMesh = _mesh;

            // Edge coordinates are the last cell index, matching the vertex x and z in BuildMesh.
            _maxX = heightMap.GetLength(0) - 1;
            _maxZ = heightMap.GetLength(1) - 1;

            _built = true;
            // Stays hidden after a rebuild until LateUpdate finds a focus near the edge.
            meshRenderer.enabled = false;
        }

        // Wandfarbe aus eigenem Theme-Asset, sonst Default
        public void ApplyTheme(MapTheme theme)
        {
            // A missing theme or one without an override falls back to the default color.
            _color = theme && theme.OverrideEdgeWallColor ? theme.EdgeWallColor : defaultColor;
        }

        // Ohne Clear bliebe die Wand der vorigen Karte stehen
        public void Clear()
        {
            _built = false;
            if (meshRenderer) meshRenderer.enabled = false;
            DestroyMesh();
        }

        private void OnDestroy() => DestroyMesh();

        private void DestroyMesh()
        {
            if (!_mesh) return;
            if (meshFilter) meshFilter.sharedMesh = null;
            // Zur Laufzeit erzeugtes Mesh selbst zerstören
            Destroy(_mesh);
            _mesh = null;
        }
        
        private void LateUpdate()
        {
            if (!_built) return;
            // Vom beobachteten Punkt der Kamera aus messen
            if (CameraManager.Instance && CameraManager.Instance.TryGetObservedPosition(out Vector3 focus))
            {
                ShowFocus(focus);
            }
            else
            {
                Hide();
            }
        }

        // Zeigt die Wand nur, wenn position näher als reach an einer Kartenkante liegt.
        public void ShowFocus(Vector3 position)
        {
            if (!_built || !meshRenderer) return;

            float distance = DistanceToEdge(position);
            // Example: reach 9 and focus 4 units from the left edge shows the wall; 9 or more
            // hides it.
            if (distance >= reach)
            {
                meshRenderer.enabled = false;
                return;
            }

            // The block is created lazily and reused, so showing the wall each frame does not
            // allocate.
            _block ??= new MaterialPropertyBlock();
            meshRenderer.GetPropertyBlock(_block);
            _block.SetVector(FocusId, new Vector4(position.x, position.y, position.z, 1f));
            _block.SetColor(ColorId, _color);
            _block.SetFloat(ReachId, reach);
            meshRenderer.SetPropertyBlock(_block);
            meshRenderer.enabled = true;
        }

        public void Hide()
        {
            if (meshRenderer && meshRenderer.enabled) meshRenderer.enabled = false;
        }

        // Alle vier Kartenkanten.
        private float DistanceToEdge(Vector3 position)
        {
            // Positions outside the map give negative distances, which are below reach, so the
            // wall shows.
            float dMinX = position.x;
            float dMaxX = _maxX - position.x;
            float dMinZ = position.z;
            float dMaxZ = _maxZ - position.z;
            return Mathf.Min(Mathf.Min(dMinX, dMaxX), Mathf.Min(dMinZ, dMaxZ));
        }

        // ---- Mesh -----------------------------------------------------------------------------

        public static Mesh BuildMesh(byte[,] heightMap, float wallHeight)
        {
            int w = heightMap.GetLength(0);
            int h = heightMap.GetLength(1);

            var vertices = new List<Vector3>();
            var uvs      = new List<Vector2>();
            var normals  = new List<Vector3>();
            var triangles = new List<int>();

            // Die U-Koordinate läuft über alle vier Seiten durch.
            float arc = 0f;
            // Sides go counterclockwise and each starts at the previous side's last corner, so
            // corner vertices are duplicated but share U.
            arc = Side(w, i => new Vector2Int(i, 0), Vector3.forward, arc);         // z = 0
            arc = Side(h, i => new Vector2Int(w - 1, i),       Vector3.left, arc);  // x = w-1
            arc = Side(w, i => new Vector2Int(w - 1 - i, h-1), Vector3.back, arc);  // z = h-1
            Side(h, i => new Vector2Int(0, h - 1 - i),         Vector3.right, arc); // x = 0

            var mesh = new Mesh();
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetNormals(normals);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;

            // Ein Band entlang einer Seite: unten knapp unter dem Boden, oben die höchste
            // Randhöhe im Umkreis von PeakWindow Zellen plus Wandhöhe. Gibt das U-Ende zurück.
            float Side(int count, System.Func<int, Vector2Int> point, Vector3 normal, float arcStart)
            {
                float[] top = new float[count];
                for (int i = 0; i < count; i++)
                {
                    Vector2Int c = point(i);
                    // Example: height byte 16 times 0.125 gives a world height of 2.
                    top[i] = heightMap[c.x, c.y] * HeightStep;
                }

                int baseIndex = vertices.Count;
                for (int i = 0; i < count; i++)
                {
                    Vector2Int c = point(i);
                    float top2 = top[i];
                    for (int j = Mathf.Max(0, i - PeakWindow); j <= Mathf.Min(count - 1, i + PeakWindow); j++)
                        top2 = Mathf.Max(top2, top[j]);

                    float u = arcStart + i;
                    // The bottom follows each cell's own height minus the skirt, so no gap shows
                    // where wall meets terrain.
                    vertices.Add(new Vector3(c.x, top[i] - Skirt, c.y));
                    uvs.Add(new Vector2(u, 0f));
                    normals.Add(normal);

                    vertices.Add(new Vector3(c.x, top2 + wallHeight, c.y));
                    uvs.Add(new Vector2(u, 1f));
                    normals.Add(normal);
                }

                // A side with count cells gives count-1 quads, each made of two triangles over the
                // bottom and top vertex pairs.
                for (int segment = 0; segment < count - 1; segment++)
                {
                    int i = baseIndex + segment * 2;
                    // Zwei Dreiecke je Segment
                    triangles.Add(i);     triangles.Add(i + 1); triangles.Add(i + 2);
                    triangles.Add(i + 2); triangles.Add(i + 1); triangles.Add(i + 3);
                }
                // Returns the U of the last vertex, which is the first U of the next side.
                return arcStart + (count - 1);
            }
        }

        private const float HeightStep = 0.125f; // Welthöhe je Höhenbyte
        private const float Skirt = 0.25f; // so weit reicht die Wand unter den Boden
    }
}
