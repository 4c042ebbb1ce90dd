using UnityEngine;

namespace Elbevo.Services
{
    /// <summary>
    /// Sprachtabelle: Schluessel -> Text je Sprache.
    /// Wird zur Laufzeit aus Resources/Localization/LocalizationTable.asset gelesen.
    /// </summary>
    [CreateAssetMenu(fileName = "LocalizationTable", menuName = "Elbevo/Localization Table")]
    public class LocalizationTable : ScriptableObject
    {
        [System.Serializable]
        public struct Entry
        {
            /// <summary>
            /// Must be non-empty and unique: empty keys are ignored, and a duplicate overrides the
            /// entries before it.
            /// </summary>
            public string key;
            [TextArea] public string german;
            [TextArea] public string english;
            [TextArea] public string swedish;
        }

        /// <summary>
        /// Starts empty rather than null, so a fresh asset can be iterated.
        /// </summary>
        public Entry[] entries = System.Array.Empty<Entry>();
    }
}
