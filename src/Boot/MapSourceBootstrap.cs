using System.IO;
using Elbevo.Core.Maps;
using UnityEngine;

namespace Elbevo.Boot
{
    /// <summary>
    /// Points the pure-C# map catalog at the project's StreamingAssets. Runs
    /// before the first scene loads, so map listings and map loads work from
    /// every entry scene and in standalone builds - folders ship as loose files.
    /// </summary>
    public static class MapSourceBootstrap
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            // StreamingAssets is read from disk at runtime, and its path differs per platform.
            string folder = Path.Combine(Application.streamingAssetsPath, "maps");

            MapCatalog.UseSource(new DirectoryMapSource(folder));

            // An empty catalog is logged as an error but does not stop startup.
            if (MapCatalog.Names.Length == 0)
            {
                Debug.LogError($"[MapSourceBootstrap] Keine Karten unter {folder} gefunden -- jeder Partiestart wird fehlschlagen.");
            }
            else
            {
                Debug.Log($"[MapSourceBootstrap] Karten: {string.Join(", ", MapCatalog.Names)}");
            }
        }
    }
}
