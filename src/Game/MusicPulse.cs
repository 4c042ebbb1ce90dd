using Elbevo.Services.Interfaces;
using UnityEngine;

namespace Elbevo.Game
{
    /// <summary>
    /// Laesst seinen Transform, seinen Renderer, sein Licht oder mehreres davon synchron zur
    /// laufenden Musik (IAudioManager.MusicTime) pulsieren -- fuer Dekor, das im Takt
    /// aufleuchten soll.
    ///
    /// Auf jeden Schlag springt der Puls auf 1 und klingt dann exponentiell ab, bis der
    /// naechste Schlag ihn erneut anstoesst.
    /// </summary>
    public class MusicPulse : MonoBehaviour
    {
        /// <summary>
        /// Set per object. The map-wide MusicBpm from MapTheme does not affect this component.
        /// </summary>
        [Header("Takt")]
        [Tooltip("Schlaege pro Minute des aktuell laufenden Stuecks.")]
        [SerializeField] private float bpm = 120f;

        [Tooltip("Verschiebung in Sekunden, falls der erste Schlag des Stuecks nicht auf "
               + "Musikzeit 0 liegt.")]
        [SerializeField] private float beatOffset = 0f;

        [Tooltip("Wie schnell der Puls nach dem Schlag wieder abklingt. Hoeher = kuerzer/"
               + "knackiger, niedriger = weicher/laenger.")]
        [SerializeField] private float decaySharpness = 6f;

        [Tooltip("Wie stark die tatsaechliche Wucht der Musik (Bass-Energie, siehe "
               + "AudioPlayer.MusicEnergy) den Puls mitbestimmt. 0 = jeder Schlag gleich stark, "
               + "wie frueher. 1 = in leisen Passagen pulst gar nichts mehr. Dazwischen pulst "
               + "eine ruhige Bridge sichtbar schwaecher als der Refrain.")]
        [Range(0f, 1f)]
        [SerializeField] private float energyInfluence = 0.6f;

        /// <summary>
        /// Scale pulses relative to the scale captured in Awake. Scale changes made at runtime
        /// elsewhere are overwritten every frame while this is above 0.
        /// </summary>
        [Header("Bounce (Skalierung)")]
        [Tooltip("Zusaetzliche Skalierung im Puls-Hoehepunkt, relativ zur Ausgangsgroesse. "
               + "0 schaltet den Bounce ab -- fuer Deko nahe der Spielflaeche, wo die Silhouette "
               + "stabil bleiben soll.")]
        [SerializeField] private float scaleAmount = 0f;

        [Header("Glow (Emission)")]
        [Tooltip("Renderer, dessen Emissionsfarbe im Takt heller wird. Leer = kein Glow.")]
        [SerializeField] private Renderer glowRenderer;

        /// <summary>
        /// Checked once in Awake. An invalid index clears glowRenderer and disables the glow for
        /// good.
        /// </summary>
        [Tooltip("Materialindex am Renderer, falls mehrere Materialien sitzen.")]
        [SerializeField] private int glowMaterialIndex = 0;

        [Tooltip("Vervielfacher der Emissionsfarbe im Puls-Hoehepunkt. 1 = keine Aenderung.")]
        [SerializeField] private float glowIntensity = 2f;

        [Header("Licht")]
        [Tooltip("Licht, dessen Intensitaet im Takt steigt. Leer = kein Lichtpuls.")]
        [SerializeField] private Light pulseLight;

        [Tooltip("Vervielfacher der Lichtintensitaet im Puls-Hoehepunkt.")]
        [SerializeField] private float lightIntensity = 1.5f;

        /// <summary>
        /// Stays null until Init is called. Until then the pulse is 0, and the Update formulas
        /// produce exactly the base values times the map-wide light boost.
        /// </summary>
        private IAudioManager _audioManager;

        // Basiswerte einmalig im Awake merken; geschrieben wird nur ueber einen
        // MaterialPropertyBlock, nie am sharedMaterial (wuerde alle Instanzen treffen).
        private MaterialPropertyBlock _propertyBlock;
        private Color _baseEmission;
        private float _baseLightIntensity;
        private Vector3 _baseScale;

        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

        private void Awake()
        {
            // Captured before anything is written, because Update scales from this value.
            _baseScale = transform.localScale;

            // The base intensity is read once. Intensity changed later elsewhere is overwritten on
            // the next Update.
            if (pulseLight)
                _baseLightIntensity = pulseLight.intensity;

            if (glowRenderer)
            {
                int materialCount = glowRenderer.sharedMaterials.Length;

                // Ungueltigen Index einmalig im Awake abfangen, nicht in jedem Frame.
                if (glowMaterialIndex < 0 || glowMaterialIndex >= materialCount) 
                {
                    Debug.LogWarning($"[MusicPulse] '{name}': glowMaterialIndex {glowMaterialIndex} liegt "
                                   + $"ausserhalb der {materialCount} Materialien von "
                                   + $"'{glowRenderer.name}' -- der Glow bleibt aus. Index im Inspector "
                                   + $"korrigieren.", this);
                    // Clearing the reference makes every later "if (glowRenderer)" check skip the
                    // glow.
                    glowRenderer = null;
                    return;
                }

                _propertyBlock = new MaterialPropertyBlock();
                // Read from the shared material. The property block starts empty, so this is the
                // only source of the base value.
                _baseEmission = glowRenderer.sharedMaterials[glowMaterialIndex].GetColor(EmissionColorId);
            }
        }

        public void Init(IAudioManager audioManager)
        {
            _audioManager = audioManager;
        }

        /// <summary>Das Licht, das diese Komponente pulsieren laesst.</summary>
        public Light ControlledLight => pulseLight;

        private void Update()
        {
            float pulse = _audioManager != null ? ComputePulse(_audioManager.MusicTime) : 0f;

            // Wucht: in ruhigen Passagen pulst es schwaecher als im Refrain. Siehe energyInfluence.
            float energy = _audioManager != null ? _audioManager.MusicEnergy : 1f;
            // Lerp clamps energy to 0..1. With influence 0.6 and energy 0 the pulse keeps 0.4 of
            // its strength. At energy 1 it keeps all of it.
            pulse *= Mathf.Lerp(1f - energyInfluence, 1f, energy);

            if (scaleAmount > 0f)
                transform.localScale = _baseScale * (1f + scaleAmount * pulse);

            float lightBoost = MusicReactiveVisuals.LightBoost; // kartenweite Stimmung, 1 = nichts

            if (glowRenderer)
            {
                // Multiplying by lightBoost also scales the base glow between beats, not just the
                // peak.
                Color emission = _baseEmission * (Mathf.Lerp(1f, glowIntensity, pulse) * lightBoost);
                // Reads the existing block first, so other properties set on this material slot
                // are kept.
                glowRenderer.GetPropertyBlock(_propertyBlock, glowMaterialIndex);
                _propertyBlock.SetColor(EmissionColorId, emission);
                glowRenderer.SetPropertyBlock(_propertyBlock, glowMaterialIndex);
            }

            // At pulse 0 this gives exactly the base intensity times lightBoost.
            if (pulseLight)
                pulseLight.intensity = _baseLightIntensity * Mathf.Lerp(1f, lightIntensity, pulse) * lightBoost;
        }

        /// <summary>
        /// Leitet die Position innerhalb des laufenden Schlags direkt aus der Musikzeit ab --
        /// robust gegen einen verpassten Frame. Auf dem Schlag 1, danach exponentielles Abklingen.
        /// </summary>
        private float ComputePulse(float musicTime)
        {
            // Length of one beat. Max keeps a bpm of 0 or below from dividing by zero, since
            // anything under 1 is treated as 1. At 120 bpm that is 0.5 s.
            float beatSeconds = 60f / Mathf.Max(bpm, 1f);
            // Computed from music time alone, so a stalled or skipped frame cannot shift the
            // phase.
            float t = (musicTime - beatOffset) % beatSeconds;

            // Modulo behaelt das Vorzeichen des Dividenden: negativer Versatz wuerde einen
            // negativen Rest liefern (exp mit positivem Exponent = Wachstum statt Abklingen).
            if (t < 0f)
                t += beatSeconds;

            // Example: 0.25 s after the beat with decaySharpness 6 gives exp(-1.5), about 0.22.
            // The pulse never quite reaches 0 before the next beat.
            return Mathf.Exp(-t * decaySharpness);
        }
    }
}
