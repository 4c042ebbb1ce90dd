using UnityEngine;

namespace Elbevo.Game.Gameplay.Hellmet
{
    /// <summary>
    /// Faerbt die Teilsysteme des Superhellmet-Effekts (glow, plasma, electricArcs, flares) auf
    /// die Teamfarbe um; die Helligkeit (Alpha) jedes Systems bleibt erhalten.
    /// </summary>
    public class ParticleTeamColorTinter : MonoBehaviour
    {
        [SerializeField] private ParticleSystem[] systems;

        public void SetColor(Color color)
        {
            foreach (var system in systems)
            {
                var main = system.main;
                main.startColor = new Color(color.r, color.g, color.b, main.startColor.color.a);
            }
        }
    }
}
