using UnityEngine;

namespace Elbevo.Game
{
    /// <summary>
    /// Laesst die Lichtquelle ueber einen Umlauf rotieren: Sonnenaufgang, Mittag,
    /// Sonnenuntergang, Mitternacht. Richtung, Farbe und Staerke folgen dem Sonnenstand;
    /// optional zieht auch das gemeinsame Umgebungslicht mit (sonst bliebe die Szene
    /// nachts durch das Ambient trotz schwachem Directional-Light fast genauso hell).
    /// </summary>
    [RequireComponent(typeof(Light))]
    public class DayNightCycle : MonoBehaviour
    {
        [Header("Lauf")]
        [Tooltip("Dauer eines vollstaendigen Umlaufs (Tag UND Nacht) in Sekunden.")]
        [SerializeField]
        private float cycleDuration = 300f;

        [Tooltip("Startzeit im Umlauf: 0 = Mitternacht, 0.25 = Sonnenaufgang, 0.5 = Mittag, 0.75 = Sonnenuntergang.")]
        [Range(0f, 1f)]
        [SerializeField]
        private float startTimeOfDay = 0.3f;

        [Tooltip("Himmelsrichtung, aus der die Sonne kommt (Drehung um die Hochachse).")]
        [SerializeField]
        private float compassAngle = 30f;

        [Header("Sonne")]
        [Tooltip("Staerke im Zenit.")]
        [SerializeField]
        private float dayIntensity = 0.5f;

        [Tooltip("Staerke, wenn die Sonne unter dem Horizont steht. Bewusst nicht 0 -- voellige Schwaerze " +
                 "nimmt den Modellen jede Silhouette, und die Spieler muessen sich weiter orientieren koennen.")]
        [SerializeField]
        private float nightIntensity = 0.06f;

        [SerializeField]
        private Color dayColor = new Color(0.42f, 0.33f, 0.35f);

        [Tooltip("Farbe nahe am Horizont -- der kurze warme Moment bei Auf- und Untergang.")]
        [SerializeField]
        private Color horizonColor = new Color(0.85f, 0.35f, 0.12f);

        [SerializeField]
        private Color nightColor = new Color(0.16f, 0.15f, 0.3f);

        [Header("Umgebungslicht")]
        [Tooltip("Zieht auch das Ambient mit. Ohne das bliebe die Szene nachts durch das Umgebungslicht " +
                 "fast genauso hell -- der Effekt waere kaum zu sehen.")]
        [SerializeField]
        private bool driveAmbient = true;

        [SerializeField]
        private float dayAmbient = 0.55f;

        [SerializeField]
        private float nightAmbient = 0.18f;

        private float _originalAmbientIntensity;

        private Light _sun;
        private float _time;

        private void Awake()
        {
            _sun = GetComponent<Light>();
            _time = startTimeOfDay;
            // Stored before the first Apply changes it, so OnDestroy can restore the scene value.
            _originalAmbientIntensity = RenderSettings.ambientIntensity;

            Apply();
        }

        private void OnDestroy()
        {
            // Der Ambient-Wert ist global (gemeinsames RenderSettings). Ohne dieses Zuruecksetzen
            // bliebe der zuletzt gesetzte Wert fuer die folgende Szene bestehen.
            if (driveAmbient)
                RenderSettings.ambientIntensity = _originalAmbientIntensity;
        }

        private void Update()
        {
            if (cycleDuration > 0.01f)
                _time += Time.deltaTime / cycleDuration;

            _time %= 1f;

            Apply();
        }

        private void Apply()
        {
            // Sonnenhoehe: -90 grad (Mitternacht, Sonne unten) bis +90 grad (Mittag).
            float elevation = _time * 360f - 90f;

            // Drehung um die Hochachse (Kompass) und um die Querachse (Elevation).
            transform.rotation = Quaternion.Euler(elevation, compassAngle, 0f);

            float elevationRad = elevation * Mathf.Deg2Rad;
            // Negative sine below the horizon is clamped, so the whole night uses the night
            // values.
            float dayness = Mathf.Clamp01(Mathf.Sin(elevationRad)); // 0 = Nacht, 1 = Mittag
            // Reaches 1 exactly at the horizon and fades to 0 once the sine exceeds 1/3, about
            // 19.5 degrees of elevation.
            float nearHorizon = 1f - Mathf.Clamp01(Mathf.Abs(Mathf.Sin(elevationRad)) * 3f); // Hoehepunkt um den Horizont herum

            _sun.intensity = Mathf.Lerp(nightIntensity, dayIntensity, dayness);

            Color baseColor = Color.Lerp(nightColor, dayColor, dayness);
            _sun.color = Color.Lerp(baseColor, horizonColor, nearHorizon);

            if (driveAmbient)
                RenderSettings.ambientIntensity = Mathf.Lerp(nightAmbient, dayAmbient, dayness);
        }

        private void OnValidate()
        {
            // Nur in der Bearbeitungsansicht als Vorschau: im Playmode wuerde das Zuruecksetzen
            // von _time auf startTimeOfDay den laufenden Zyklus springen lassen.
            if (!isActiveAndEnabled || Application.isPlaying) return;
            _sun = GetComponent<Light>();
            _time = startTimeOfDay;
            Apply();
        }
    }
}
