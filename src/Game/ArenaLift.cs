/*
 * Animates this object's local position against the audio manager's music clock so that each drop
 * lands exactly on a listed impact time. Each frame, Update reads MusicTime and forgets progress
 * when the clock jumps backwards. TryStartSequence then schedules the next impact whose start time
 * has come, and Advance turns the elapsed time into a lift fraction. That fraction moves the rig
 * down and the chains partly back up. Nothing moves until Init supplies an audio manager. Impact
 * ends each run by restoring rest positions, shaking the camera and playing the sound.
 */
using Elbevo.Game.Utils;
using UnityEngine;

namespace Elbevo.Game
{
    /// <summary>
    /// Hebt die Arena zu festen Zeitpunkten im Musikstueck an, laesst sie kurz haengen und
    /// wieder fallen. Beim Aufsetzen wackelt die Kamera und ein Einschlag-Sound spielt.
    /// Die Zeitbasis ist die Musikzeit des Audio-Managers.
    /// </summary>
    public class ArenaLift : MonoBehaviour
    {
        /// <summary>
        /// The times are consumed in array order through _nextImpact, which only moves forward, so
        /// an entry smaller than the one before it is skipped.
        /// </summary>
        [Header("Ausloeser")]
        [Tooltip("Zeitpunkte im Musikstueck (Sekunden), zu denen die Arena AUFSCHLAEGT -- nicht, " +
                 "wann sie losfaehrt. Der Vorlauf wird selbst abgezogen, es reicht also der " +
                 "Zeitstempel des Schlags, auf dem es sitzen soll.")]
        [SerializeField] private float[] impactTimes = new float[0];

        [Header("Bewegung")]
        [Tooltip("Wie weit die Arena scheinbar steigt, in Welteinheiten. Begrenzt durch die Hoehe " +
                 "der Lava-Kulisse -- faehrt das Rig weiter, sieht man darunter das Nichts.")]
        [SerializeField] private float height = 4f;
        [Tooltip("Dauer des Hochziehens in Sekunden.")]
        [SerializeField] private float hoistDuration = 1.4f;
        [Tooltip("Wie lange die Arena oben haengt, bevor sie losgelassen wird.")]
        [SerializeField] private float hangDuration = 0.45f;
        [Tooltip("Dauer des Falls. Kurz halten -- ein Fall wirkt nur schwer, wenn er schnell ist.")]
        [SerializeField] private float dropDuration = 0.3f;

        [Header("Ketten")]
        [Tooltip(
            "Ketten, die dem Rig nur GEDAEMPFT folgen sollen. Sie haengen als Kind am Rig und " +
            "wuerden sonst die volle Strecke mitfahren -- bei grosser Hoehe rauschen die Glieder " +
            "dann so schnell durch die Sichtluecke, dass vom Hochfahren nichts mehr zu erkennen ist.")]
        [SerializeField] private Transform[] chains = new Transform[0];
        [Tooltip("Anteil der Rig-Bewegung, den die Ketten tatsaechlich mitmachen. 0 = sie stehen " +
                 "still, 1 = volle Strecke. Bewusst unrealistisch klein gehalten: es zaehlt, dass " +
                 "die Bewegung der Glieder lesbar bleibt, nicht dass die Kette starr am Rig haengt.")]
        [Range(0f, 1f)] [SerializeField] private float chainFollow = 0.15f;

        [Header("Schwanken (verkauft die Ketten)")]
        [Tooltip("Seitliche Auslenkung am oberen Punkt, in Welteinheiten. 0 schaltet es ab.")]
        [SerializeField] private float swayAmount = 0.12f;
        [Tooltip("Schwingungen pro Sekunde.")]
        [SerializeField] private float swayFrequency = 1.3f;

        [Header("Einschlag")]
        [SerializeField] private AudioClip impactSound;
        [SerializeField] private float shakeAmplitude = 1.6f;
        [SerializeField] private float shakeDuration = 0.5f;
        [Range(0f, 1f)] [SerializeField] private float impactVolume = 1f;

        private Elbevo.Services.Interfaces.IAudioManager _audioManager;

        private Vector3 _restPosition;
        private Vector3[] _chainRestPositions;
        private int _nextImpact;
        private float _lastMusicTime;
        private float _sequenceStart = -1f;
        private AudioListener _listener;

        /// <summary>
        /// With the defaults this is 1.4 + 0.45 + 0.3 = 2.15 s, so an impact at 60 s starts moving
        /// at 57.85 s.
        /// </summary>
        private float LeadTime => hoistDuration + hangDuration + dropDuration;

        private void Awake()
        {
            _restPosition = transform.localPosition;
            // The array is sized once here, so chains must not change length after Awake or the
            // indices in ApplyChains stop matching.
            _chainRestPositions = new Vector3[chains.Length];
            for (int i = 0; i < chains.Length; i++)
                if (chains[i]) _chainRestPositions[i] = chains[i].localPosition;
        }

        public void Init(Elbevo.Services.Interfaces.IAudioManager audioManager)
        {
            _audioManager = audioManager;
        }

        private void Update()
        {
            // Before Init, Update returns before Advance, so the transform keeps whatever position
            // it had.
            if (_audioManager == null) return;
            float now = _audioManager.MusicTime;

            // Springt die Musikzeit rueckwaerts (Neustart), vergangene Schlaege und einen
            // haengengebliebenen Ablauf verwerfen.
            if (now < _lastMusicTime - 0.5f) { _nextImpact = 0; _sequenceStart = -1f; }
            _lastMusicTime = now;

            TryStartSequence(now);
            Advance(now);
        }

        private void TryStartSequence(float now)
        {
            // Only one run is active at a time; later impacts wait until Impact clears
            // _sequenceStart.
            if (_sequenceStart >= 0f || impactTimes == null) return;
            // Drops impacts whose start lies more than 0.25 s behind now, for example after a
            // seek. At now = 58.0 the 57.85 start is kept and played slightly late; at now = 58.2
            // it is skipped.
            while (_nextImpact < impactTimes.Length
                   && impactTimes[_nextImpact] - LeadTime < now - 0.25f) _nextImpact++;
            if (_nextImpact >= impactTimes.Length) return;
            if (now < impactTimes[_nextImpact] - LeadTime) return;
            // Anchors the run to the scheduled start rather than to now, so a late start still
            // lands on the beat.
            _sequenceStart = impactTimes[_nextImpact] - LeadTime;
            _nextImpact++;
        }

        private void Advance(float now)
        {
            if (_sequenceStart < 0f)
            {
                transform.localPosition = _restPosition;
                ApplyChains(0f);
                return;
            }

            float elapsed = now - _sequenceStart;
            float lift;
            if (elapsed < hoistDuration)
            {
                // Hochziehen mit Abbremsen oben -- sonst wirkt es wie ein Fahrstuhl
                float u = Mathf.Clamp01(elapsed / Mathf.Max(hoistDuration, 0.0001f));
                // Ease-out cubic: u = 0.5 gives 1 - 0.125 = 0.875, so most of the height is
                // reached early.
                lift = 1f - (1f - u) * (1f - u) * (1f - u);
            }
            else if (elapsed < hoistDuration + hangDuration)
            {
                lift = 1f;
            }
            else if (elapsed < LeadTime)
            {
                // Fall mit Beschleunigung: anfangs verhalten, dann rasend
                float u = Mathf.Clamp01((elapsed - hoistDuration - hangDuration) / Mathf.Max(dropDuration, 0.0001f));
                // Ease-in: u = 0.5 gives 0.75, and the remaining 0.75 of the height falls in the
                // second half.
                lift = 1f - u * u;
            }
            else
            {
                // Fires in the first frame after LeadTime, so the landing can trail the impact
                // time by up to one frame.
                Impact();
                return;
            }

            // The rig itself moves down by the full height; the arena appears to rise against it.
            Vector3 offset = Vector3.down * (lift * height);
            if (swayAmount > 0f)
            {
                // Pendel, das am oberen Ende am staerksten ausschlaegt und beim Aufsetzen auslaeuft
                float sway = Mathf.Sin(elapsed * swayFrequency * Mathf.PI * 2f) * swayAmount * lift;
                // Multiplying by lift makes the sway fade to zero as the rig returns to rest.
                offset += Vector3.right * sway;
            }
            transform.localPosition = _restPosition + offset;
            ApplyChains(lift);
        }

        /// <summary>Folgt dem Rig nur anteilig -- bei voller Strecke gingen die Glieder zu schnell durchs Bild.</summary>
        private void ApplyChains(float lift)
        {
            // Shifting the chains up counteracts the parent's downward move, leaving only a
            // chainFollow share of it. With height 4, chainFollow 0.15 and lift 1, the rig goes 4
            // down and the chains 3.4 up locally, for a net 0.6 down.
            Vector3 drift = Vector3.up * ((1f - chainFollow) * lift * height);
            for (int i = 0; i < chains.Length; i++)
                if (chains[i]) chains[i].localPosition = _chainRestPositions[i] + drift;
        }

        private void Impact()
        {
            // Clearing this lets TryStartSequence pick the next impact on the following frame.
            _sequenceStart = -1f;
            transform.localPosition = _restPosition;
            ApplyChains(0f);

            if (CameraManager.Instance)
                CameraManager.Instance.Shake(shakeAmplitude, shakeDuration);

            if (impactSound != null && _audioManager != null)
                _audioManager.PlaySFX(impactSound, GetImpactSoundPosition(), impactVolume);
        }

        private Vector3 GetImpactSoundPosition()
        {
            // The cached listener is searched again only when it is missing, destroyed or
            // disabled.
            if (!_listener || !_listener.isActiveAndEnabled)
                _listener = FindFirstObjectByType<AudioListener>();
            // Without any listener the sound falls back to this object's position.
            return _listener ? _listener.transform.position : transform.position;
        }
    }
}
