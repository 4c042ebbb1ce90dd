/*
 * Builds an edit-mode preview of a map taken from MapCatalog under the scene name or an override.
 * On enable it discards any earlier preview child and loads the map data. Unless terrain is
 * switched off, it then adds a hidden child whose mesh MapRenderer.BuildMesh makes from the visual
 * height map. The loaded map stays in a field so OnDrawGizmos can mark spawns, base houses, box
 * spawners and collider volumes. Disabling removes the child together with its mesh.
 */
using Elbevo.Core.ECS.MathTypes;
using Elbevo.Core.Maps;
using UnityEngine;

namespace Elbevo.Game
{
    /// <summary>
    /// Editor-Vorschau einer Karte: baut das Gelaende als Mesh-Kind auf und zeichnet Spawns,
    /// Basishaeuser, Kistenspawner und Kollisionskoerper als Gizmos.
    ///
    /// ExecuteAlways, damit die Vorschau schon im Edit-Mode entsteht.
    /// </summary>
    [ExecuteAlways]
    public class MapPreview : MonoBehaviour
    {
        /// <summary>
        /// Name des vom Skript selbst erzeugten Gelaende-Kindes. DestroyPreview findet es ueber diesen
        /// Namen wieder.
        /// </summary>
        private const string PreviewName = "MapPreview (nur Editor)";

        [Tooltip("Leer lassen -> es gilt der Szenenname, so wie ihn auch WorldRenderer zum Laden dieser Kulisse benutzt.")]
        [SerializeField] private string mapNameOverride;

        [SerializeField] private bool showTerrain = true;
        [SerializeField] private bool showGizmos = true;
        [Tooltip("Material der Vorschau. Leer -> unsichtbares Gelaende, dann bleiben nur die Gizmos.")]
        [SerializeField] private Material previewMaterial;

        /// <summary>
        /// Set to null on every teardown; DestroyPreview finds children by name instead, so it also
        /// removes preview children this reference no longer points to.
        /// </summary>
        private GameObject _preview;

        /// <summary>
        /// Kept even when terrain is switched off, so gizmos still draw; left null or unusable
        /// after a failed lookup, and OnDrawGizmos then draws nothing.
        /// </summary>
        private MapData _map;

        /// <summary>
        /// A blank or whitespace-only override falls back to the name of the scene that holds this
        /// object.
        /// </summary>
        private string MapName => string.IsNullOrWhiteSpace(mapNameOverride) ? gameObject.scene.name : mapNameOverride;

        private void OnEnable() => Rebuild();

        private void OnDisable() => DestroyPreview();

        private void OnValidate()
        {
        }

        [ContextMenu("Vorschau neu aufbauen")]
        private void Rebuild()
        {
            // Runs before every early return, so a rebuild never leaves two preview children and a
            // failed lookup leaves none.
            DestroyPreview();

            // Nur ausserhalb des Play-Modus: im Spiel zeichnet der regulaere Renderer das Gelaende.
            if (Application.isPlaying) return;

            if (!MapCatalog.TryBuild(MapName, out _map))
            {
                Debug.LogWarning($"[MapPreview] Keine Karte namens '{MapName}'. Szene umbenennen oder mapNameOverride setzen.");
                return;
            }

            if (!showTerrain) return;

            // DontSave keeps the generated child out of the saved scene, and NotEditable keeps it
            // from being changed in the inspector.
            _preview = new GameObject(PreviewName) { hideFlags = HideFlags.DontSave | HideFlags.NotEditable };
            // worldPositionStays false puts the child at this transform's local origin, so grid
            // cell (x, z) lies at local position (x, z).
            _preview.transform.SetParent(transform, false);

            _preview.AddComponent<MeshFilter>().sharedMesh = MapRenderer.BuildMesh(_map.VisualHeightMap);
            MeshRenderer meshRenderer = _preview.AddComponent<MeshRenderer>();
            // Without a preview material none is assigned, so the terrain stays invisible and only
            // the gizmos show.
            if (previewMaterial) meshRenderer.sharedMaterial = previewMaterial;
        }

        private void DestroyPreview()
        {
            _preview = null;
            // Walks the children backwards because DestroyImmediate removes a child at once and
            // would shift the indices still to visit.
            for (int i = transform.childCount - 1; i >= 0; i--)
            {
                Transform child = transform.GetChild(i);
                if (child.name != PreviewName) continue;
                // The generated terrain mesh goes with its child.
                if (child.TryGetComponent(out MeshFilter filter) && filter.sharedMesh) DestroyImmediate(filter.sharedMesh);
                if (Application.isPlaying) Destroy(child.gameObject);
                else DestroyImmediate(child.gameObject);
            }
        }

        private void OnDrawGizmos()
        {
            if (!showGizmos || _map == null) return;

            // Only the position is added; the transform's rotation and scale are not applied to
            // the gizmos.
            Vector3 origin = transform.position;

            Gizmos.color = Color.cyan;
            foreach (ShortVector2 spawn in _map.SpawnPoints)
            {
                Gizmos.DrawWireSphere(origin + ToWorld(spawn._x, spawn._y), 1.2f);
            }

            Gizmos.color = Color.yellow;
            foreach (ShortVector2 house in _map.BaseHouses)
            {
                Gizmos.DrawWireCube(origin + ToWorld(house._x, house._y), new Vector3(2f, 2f, 2f));
            }

            Gizmos.color = Color.green;
            foreach (System.Numerics.Vector2 box in _map.BoxSpawner)
            {
                // Adds half a cell so the marker sits in the middle of its grid cell rather than
                // on a corner.
                Gizmos.DrawWireSphere(origin + ToWorld(box.X + 0.5f, box.Y + 0.5f), 0.8f);
            }

            Gizmos.color = new Color(1f, 0.35f, 0.1f);
            foreach (StaticBoxCollider box in _map.BoxColliders)
            {
                // Boxes and cylinders are drawn from height 0 up to Top, independent of the
                // terrain; only the point markers are lifted by ToWorld.
                var center = new Vector3((box.Min.X + box.Max.X) * 0.5f, box.Top * 0.5f, (box.Min.Y + box.Max.Y) * 0.5f);
                var size = new Vector3(Mathf.Abs(box.Max.X - box.Min.X), box.Top, Mathf.Abs(box.Max.Y - box.Min.Y));
                Gizmos.DrawWireCube(origin + center, size);
            }

            foreach (StaticCylinderCollider cylinder in _map.CylinderColliders)
            {
                // The centre is half way up, so the two spheres land at height 0 and at Top.
                var center = origin + new Vector3(cylinder.Center.X, cylinder.Top * 0.5f, cylinder.Center.Y);
                // zwei Kugeln an Ober- und Unterkante plus Verbindungslinie
                Gizmos.DrawWireSphere(center + Vector3.up * cylinder.Top * 0.5f, cylinder.Radius);
                Gizmos.DrawWireSphere(center - Vector3.up * cylinder.Top * 0.5f, cylinder.Radius);
                Gizmos.DrawLine(center - Vector3.up * cylinder.Top * 0.5f, center + Vector3.up * cylinder.Top * 0.5f);
            }
        }

        private Vector3 ToWorld(float x, float z) => new Vector3(x, _map == null ? 0f : HeightAt(x, z), z);

        private float HeightAt(float x, float z)
        {
            // Rounds to the nearest height sample and clamps into the map, so x 3.6 reads column 4
            // and x -2 reads column 0; the sample is then scaled by 0.125.
            int maxX = _map.HeightMap.GetLength(0) - 1;
            int maxZ = _map.HeightMap.GetLength(1) - 1;
            int cellX = Mathf.Clamp(Mathf.RoundToInt(x), 0, maxX);
            int cellZ = Mathf.Clamp(Mathf.RoundToInt(z), 0, maxZ);
            return _map.HeightMap[cellX, cellZ] * 0.125f;
        }
    }
}
