using UnityEngine;

namespace Elbevo.Game.Gameplay.Hellmet
{
    /// <summary>
    /// Faerbt die Teile eines Partikeleffekts (glow, plasma, electricArcs, flares) auf die Teamfarbe um.
    /// </summary>
    public class ParticleTeamColorTinter : MonoBehaviour
    {
        [Tooltip("Die Renderer der Partikelsysteme, die die Teamfarbe annehmen.")]
        [SerializeField] private Renderer[] tintedRenderers = new Renderer[0];

        public void SetColor(Color color)
        {
            foreach (var tinted in tintedRenderers)
            {
                if (tinted && tinted.material) tinted.material.color = color;
            }
        }
    }
}
