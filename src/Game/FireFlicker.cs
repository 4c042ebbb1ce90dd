using Elbevo.Services.Interfaces;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Elbevo.Game
{
    /// <summary>
    /// Lebende Feuerquelle: ein Licht und optional ein Emission-Glühen an einem Material des
    /// Renderers. Beide flackern über Perlin-Noise, optional flammt das Feuer zusätzlich auf den
    /// Musik-Beat auf.
    ///
    /// ## Musik (optional)
    /// Derselbe Beat-Mechanismus wie bei MusicPulse: Der Beat wird auf den Flackerwert addiert,
    /// das Ergebnis wirkt als <b>Multiplikator</b> auf Grundhelligkeit und Grund-Emission.
    /// </summary>
    public class FireFlicker : MonoBehaviour
    {
        /// <summary>
        /// Cached property ID so Update does not hash the shader property name every frame.
        /// </summary>
        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

        [Header("Flackern")]
        [Tooltip("Licht, dessen Intensitaet flackert. Leer = kein Lichtflackern.")]
        [SerializeField] private Light flickerLight;

        [Tooltip("Wie weit die Intensitaet nach unten ausschlaegt, als Anteil der Ausgangshelligkeit. 0.4 = schwankt zwischen 60% und 100%.")]
        [Range(0, 1)]
        [SerializeField] private float flickerDepth = 0.4f;

        [Tooltip("Geschwindigkeit des Flackerns. Hoeher = nervoeser. Ueber ~12 wirkt es weniger wie Feuer und mehr wie ein Wackelkontakt.")]
        [SerializeField] private float flickerSpeed = 7f;

        [Header("Glow (Emission)")]
        [Tooltip("Renderer, dessen Emission mitflackert. Leer = nur das Licht flackert.")]
        [SerializeField] private Renderer glowRenderer;

        // Index des glühenden Materials in der Materialliste des Renderers.
        [SerializeField] private int glowMaterialIndex;

        private IAudioManager _audioManager;
        private MaterialPropertyBlock _propertyBlock;
        private Color _baseEmission;
        private float _baseLightIntensity;
        private float _noiseSeed;

        void Awake()
        {
            // A seed in 0..1000 puts each fire on its own Perlin row, so fires never share a
            // phase.
            _noiseSeed = Random.Range(0f, 1000f); // verschiedene Feuer flackern nicht im Gleichtakt

            if (flickerLight)
                _baseLightIntensity = flickerLight.intensity;

            if (glowRenderer)
            {
                int count = glowRenderer.sharedMaterials.Length;
                // Validating once here lets Update index the material without bounds checks; a bad
                // index turns the glow off for good.
                if (glowMaterialIndex < 0 || glowMaterialIndex >= count)
                {
                    // Sonst würde der Feldzugriff in Update() irgendwann mitten im Spiel werfen.
                    Debug.LogWarning($"[FireFlicker] '{name}': glowMaterialIndex {glowMaterialIndex} liegt " +
                                     $"ausserhalb der {count} Materialien von '{glowRenderer.name}' -- " +
                                     "der Glow bleibt aus. Index im Inspector korrigieren.", this);
                    glowRenderer = null;
                }
                else
                {
                    // A property block tints this renderer only; writing to the shared material
                    // would change every fire that uses it.
                    _propertyBlock = new MaterialPropertyBlock();
                    // The base emission is read once, so every later frame scales from the
                    // authored color and never compounds.
                    _baseEmission = glowRenderer.sharedMaterials[glowMaterialIndex].GetColor(EmissionColorId);
                }
            }
        }

        public void Init(IAudioManager audioManager)
        {
            _audioManager = audioManager;
        }

        /// Das vom Flackern gesteuerte Licht.
        public Light ControlledLight => flickerLight;

        // ======================== MUSIK-VERSTÄRKUNG (optional) ========================

        [Header("Musik-Verstaerkung (optional)")]
        [Tooltip("Schlaege pro Minute. Nur noetig, wenn musicBoost groesser als 0 ist.")]
        [SerializeField] private float bpm = 120f;

        [Tooltip("Wie stark das Feuer auf dem Schlag zusaetzlich aufflammt. 0 = laeuft voellig unabhaengig von der Musik.")]
        [SerializeField] private float musicBoost = 0.5f;

        [Tooltip("Wie schnell das Aufflammen abklingt (wie decaySharpness bei MusicPulse).")]
        [SerializeField] private float decaySharpness = 6f;

        [Tooltip("Wie stark die Bass-Energie der Musik das Aufflammen mitbestimmt (wie energyInfluence bei MusicPulse). 0 = jeder Schlag gleich stark.")]
        [Range(0, 1)]
        [SerializeField] private float energyInfluence = 0.6f;

        [SerializeField] private float beatOffset;

        void Update()
        {
            float rawNoise = Mathf.PerlinNoise(_noiseSeed, Time.time * flickerSpeed);
            // Maps noise 0..1 onto 1-depth..1, so at depth 0.4 the factor runs from 0.6 to 1.0 and
            // never exceeds full brightness.
            float nervousNoise = 1f - flickerDepth * (1f - rawNoise);

            float intensity = nervousNoise;
            // Without an audio manager (Init not yet called) or with musicBoost 0 the fire only
            // flickers.
            if (musicBoost > 0f && _audioManager != null)
            {
                float beat = ComputeBeat(_audioManager.MusicTime);
                // Mischung wie bei MusicPulse: Energie 0..1 -> Faktor (1 - influence) .. 1 — bei influence 0.6
                // schwankt der Beat also um 40 %, damit tanzt das Feuer mit.
                float energyFactor = Mathf.Lerp(1f - energyInfluence, 1f, _audioManager.MusicEnergy);
                // Example: boost 0.5, beat 1, energy 0 and influence 0.6 give factor 0.4, adding
                // 0.2 to the flicker value.
                intensity += musicBoost * beat * energyFactor;
            }
            // The global light boost multiplies last, so it scales flicker and beat together.
            intensity *= MusicReactiveVisuals.LightBoost;

            if (flickerLight)
                flickerLight.intensity = _baseLightIntensity * intensity;

            if (glowRenderer)
            {
                // Reading the existing block first keeps any other properties set on this material
                // slot.
                glowRenderer.GetPropertyBlock(_propertyBlock, glowMaterialIndex);
                _propertyBlock.SetColor(EmissionColorId, _baseEmission * intensity);
                glowRenderer.SetPropertyBlock(_propertyBlock, glowMaterialIndex);
            }
        }

        /// 1 direkt auf dem Schlag, exponentiell gegen null abklingend — die Zeit zwischen
        /// zwei Schlägen wandert im Modulo durch.
        private float ComputeBeat(float musicTime)
        {
            // Clamping bpm to at least 1 avoids dividing by zero; at 120 bpm one beat lasts 0.5 s.
            float beat = 60f / Mathf.Max(bpm, 1f);
            float t = (musicTime - beatOffset) % beat;
            if (t < 0f) t += beat; // modulo in c# kann negativ sein, also wieder in den Takt ziehen
            // At decaySharpness 6 the flare drops to about 5 % after 0.5 s, right at the next beat
            // at 120 bpm.
            return Mathf.Exp(-t * decaySharpness);
        }
    }
}
