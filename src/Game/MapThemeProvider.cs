using UnityEngine;

namespace Elbevo.Game
{
    /// <summary>
    /// Traegt das <see cref="MapTheme"/> EINER Karte -- als Komponente am Karten-Root.
    /// </summary>
    public class MapThemeProvider : MonoBehaviour
    {
        /// <summary>
        /// A reference to the shared asset. Every map using the same asset shares its values.
        /// </summary>
        [SerializeField] private MapTheme theme;

        public MapTheme Theme => theme;
    }
}
