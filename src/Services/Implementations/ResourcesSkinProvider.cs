/*
 * Loads skin prefabs by id from Resources and maps their skinned mesh renderers, by object name,
 * to the four loadout slots, caching one slot table per skin id. PreloadAsync fills the cache
 * synchronously and returns an already completed task, GetMesh reads through the same cache, and
 * ReleaseAll empties it.
 */
using Elbevo.Services.Interfaces;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace Elbevo.Services.Implementations
{
    /// <summary>
    /// Skin-Meshes aus Resources/Skins/ lesen.
    /// </summary>
    public class ResourcesSkinProvider : ISkinProvider
    {
        private const string SkinRoot = "Skins/";

        // Welcher Renderer-Name im Skin-Prefab zu welchem Slot gehört.
        private static readonly Dictionary<string, LoadoutSlot> SlotByObjectName =
            new Dictionary<string, LoadoutSlot>
            {
                { "Helmet", LoadoutSlot.Helmet },
                { "Face", LoadoutSlot.Face },
                { "Body", LoadoutSlot.Body },
                { "Legs", LoadoutSlot.Legs },
            };

        /// <summary>
        /// A missing prefab is not cached, so each request for that id loads it and logs the error
        /// again. A skin with only some of its slots is cached as it is.
        /// </summary>
        private readonly Dictionary<string, Dictionary<LoadoutSlot, Mesh>> _cache =
            new Dictionary<string, Dictionary<LoadoutSlot, Mesh>>();

        public Task PreloadAsync(IEnumerable<string> skinIds)
        {
            foreach (var skinId in skinIds)
                GetOrLoad(skinId);
            return Task.CompletedTask;
        }

        public Mesh GetMesh(string skinId, LoadoutSlot slot)
        {
            var meshes = GetOrLoad(skinId);
            // Gives null for an unknown skin or for a slot its prefab lacks.
            return meshes != null && meshes.TryGetValue(slot, out var mesh) ? mesh : null;
        }

        public void ReleaseAll()
        {
            _cache.Clear();
        }

        private Dictionary<LoadoutSlot, Mesh> GetOrLoad(string skinId)
        {
            if (_cache.TryGetValue(skinId, out var cached))
                return cached;

            // For example, the id "Knight" loads the path "Skins/Knight".
            var prefab = Resources.Load<GameObject>(SkinRoot + skinId);
            if (!prefab)
            {
                Debug.LogError($"Skin '{skinId}' nicht gefunden: Resources/{SkinRoot}{skinId}");
                return null;
            }

            var meshes = new Dictionary<LoadoutSlot, Mesh>();
            foreach (var renderer in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Renderers with other names, or with no shared mesh, are skipped. If two
                // renderers share a slot name, the later one wins.
                if (SlotByObjectName.TryGetValue(renderer.name, out var slot) && renderer.sharedMesh)
                    meshes[slot] = renderer.sharedMesh;
            }

            // Ein Skin ohne alle vier Teile lässt im Spiel Köpfe, Gesichter, Körper oder
            // Beine fehlen – ohne Meldung bliebe das unbemerkt.
            if (meshes.Count != SlotByObjectName.Count)
            {
                string found = string.Join(", ", prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .Select(r => r.name));
                Debug.LogWarning($"Skin '{skinId}': nur {meshes.Count} von {SlotByObjectName.Count} Slots zugeordnet. "
                    + $"Gefundene Renderer: {found}. Erwartet: {string.Join(", ", SlotByObjectName.Keys)}");
            }

            _cache[skinId] = meshes;
            return meshes;
        }
    }
}
