using UnityEngine;
using UnityEngine.Audio;

namespace Elbevo.Game
{
    public class AudioPlayer : MonoBehaviour
    {
        [SerializeField] private AudioSource musicSource;

        [Tooltip("Wie viele SFX duerfen gleichzeitig an unterschiedlichen Orten laufen. Fehlende " +
                 "Quellen werden beim Start aus der ersten geklont.")]
        [SerializeField] private int sfxSourceCount = 24;

        [SerializeField] private AudioSource[] sfxSources;

        [Header("Mixer (Settings-Menue)")]
        [SerializeField] private UnityEngine.Audio.AudioMixer mixer;

        private const string MasterVolumeParam = "master";
        private const string MusicVolumeParam = "music";
        private const string SoundsVolumeParam = "sounds";

        private int _nextSource;
        private float[] _sfxStartedAt;

        // Untergrenze, unter der ein Pegel als Stille gilt
        private const float SilenceReference = 0.0001f;

        private const int SpectrumSize = 512;

        private void Awake()
        {
            BuildSfxSources();
            // Start times are indexed like sfxSources, so this must run after BuildSfxSources
            // replaces the array.
            _sfxStartedAt = new float[sfxSources.Length];
        }

        private void BuildSfxSources()
        {
            var sources = new System.Collections.Generic.List<AudioSource>();
            if (sfxSources != null)
                foreach (var s in sfxSources) if (s) sources.Add(s);

            if (sources.Count == 0)
            {
                Debug.LogWarning("[AudioPlayer] Keine SFX-Quelle zugewiesen -- Soundeffekte bleiben stumm. " +
                                 "Inspector: AudioPlayer -> 'Sfx Sources' mindestens eine AudioSource reinziehen.");
                sfxSources = System.Array.Empty<AudioSource>();
                return;
            }

            var template = sources[0];
            while (sources.Count < sfxSourceCount)
            {
                // Clones inherit every setting of the first source, including output group and 3D
                // settings.
                var clone = Instantiate(template, template.transform.parent);
                clone.name = $"{template.name} ({sources.Count})";
                clone.playOnAwake = false;
                sources.Add(clone);
            }

            sfxSources = sources.ToArray();
        }

        public void PlaySFX(AudioClip clip, Vector3 position, float volume = 1f)
        {
            if (!clip) return;
            var source = AcquireSource(position, volume);
            if (!source) return;

            // PlayOneShot statt Play: der Clip bleibt unveraendert, Quelle bleibt frei
            source.PlayOneShot(clip);
        }

        public void PlaySFX(AudioResource clip, Vector3 position, float volume = 1f)
        {
            if (!clip) return;
            var source = AcquireSource(position, volume);
            if (!source) return;
            // Play on the shared source replaces its resource, so unlike PlayOneShot this cuts off
            // whatever that source played before.
            source.resource = clip;
            source.Play();
        }

        private AudioSource AcquireSource(Vector3 position, float volume)
        {
            // With no sources this returns null and both PlaySFX overloads stay silent.
            if (sfxSources.Length == 0) return null;

            // The search starts after the last used source, so free sources are handed out
            // round-robin rather than always the first one.
            int index = FindFreeSource();
            if (index < 0)
            {
                index = FindLongestRunningSource();
                // When every source is busy the oldest sound is cut off to make room for the new
                // one.
                sfxSources[index].Stop();
            }

            var source = sfxSources[index];
            _nextSource = (index + 1) % sfxSources.Length;
            // Unscaled time so voice stealing still orders sounds correctly while the game is
            // paused or slowed.
            _sfxStartedAt[index] = Time.unscaledTime;
            // Volume and position are set on the whole source, so they also apply to any one-shots
            // still playing on it.
            source.transform.position = position;
            source.volume = volume;
            return source;
        }

        private int FindFreeSource()
        {
            for (int i = 0; i < sfxSources.Length; i++)
            {
                int index = (_nextSource + i) % sfxSources.Length;
                if (!sfxSources[index].isPlaying) return index;
            }
            return -1;
        }

        private int FindLongestRunningSource()
        {
            int oldest = 0;
            for (int i = 1; i < sfxSources.Length; i++)
                if (_sfxStartedAt[i] < _sfxStartedAt[oldest]) oldest = i;
            return oldest;
        }

        /// <summary>
        /// Returns 0 without a music source, which also makes ArenaLift treat it as a restart.
        /// </summary>
        public float MusicTime => musicSource ? musicSource.time : 0f;

        /// <summary>False ab dem Moment, in dem der Clip am Stueckende anhaelt.</summary>
        public bool MusicIsPlaying => musicSource && musicSource.isPlaying;

        // --- Musik-Analyse: Spektrum statt Lautstaerke (Spieler-Feedback) ---
        // Bei gestampften Nummern ist die Gesamtlautstaerke nahezu konstant, der Beat steckt aber
        // in tiefen Frequenzen. Die tiefste FFT-Aufloesung (512 Bins, ~47 Hz je Bin bei 48 kHz)
        // genuegt fuer das reine Bass-/Kickdrum-Band.

        /// <summary>
        /// Wucht der Musik zwischen 0 und 1: 1 = die Bassenergie liegt nahe am letzten Spitzenwert,
        /// 0 = Stille (oder nach dem Ausklingen). Reagiert instant auf einen Schlag und klingt langsam
        /// wieder aus, damit nicht jede Schwingung des Bassdrums den Wert zittern laesst.
        /// Wird im Update berechnet.
        /// </summary>
        public float MusicEnergy { get; private set; }

        [Header("Musik-Analyse (Spektrum)")]
        [Tooltip("Frequenzband, dessen Energie als Wucht der Musik gilt (Hz). " +
                 "Bass und Kickdrum: darin steckt der Schlag, und Gesang oder Melodie aendern daran wenig.")]
        [SerializeField] private Vector2 bassBandHz = new Vector2(40f, 160f);

        [Tooltip("Wie schnell die Energie einem lauteren Signal folgt (Sekunden). " +
                 "Klein, damit ein Schlag sofort ankommt.")]
        [SerializeField] private float energyAttack = 0.03f;

        [Tooltip("Wie schnell sie danach wieder abfaellt (Sekunden). " +
                 "Laenger als der Anstieg, sonst zappelt der Wert mit jeder einzelnen Schwingung.")]
        [SerializeField] private float energyRelease = 0.25f;

        [Tooltip("Wie lange der lauteste Stand der letzten Zeit als Massstab gilt (Sekunden). " +
                 "Kurz: jede leise Stelle regelt sich schnell wieder auf volle Staerke hoch. " +
                 "Lang: eine ruhige Bridge bleibt sichtbar ruhiger als der Refrain davor.")]
        [SerializeField] private float energyReferenceHold = 20f;

        private readonly float[] _spectrum = new float[SpectrumSize];
        private float _bassEnvelope;
        private float _bassReference;

        // --- Stimmung der Musik: ruhig / fetzig ---
        // Anders als MusicEnergy wird hier das ganze Signal ueber AudioClip.GetData ausgewertet;
        // dafuer muss der Clip mit Decompress On Load importiert sein.

        /// <summary>Fenster der Lautstaerkehuellkurve in Sekunden -- kurz genug, dass ein Drop sofort kommt.</summary>
        private const float MoodWindowSeconds = 0.5f;

        /// <summary>Pro Frame hoechstens so viele Fenster analysieren: kein spuerbarer Frame-Stoss beim Lauf.</summary>
        private const int MoodWindowsPerFrame = 20;

        /// <summary>
        /// Mood zwischen 0 und 1: 1 = knallige, beat-betonte Stelle, 0 = deutlich ruhiger als die
        /// lautesten Teile des Stuecks. Ein fortlaufender, geglaetteter Zustand, kein Impuls.
        /// </summary>
        public float MusicMood { get; private set; }

        /// <summary>
        /// True, sobald eine Musik laeuft UND ihre Lautstaerkekurve vorliegt. Die Analyse laeuft
        /// ueber mehrere Frames und ist daher etwas spaeter fertig als der Start der Musik.
        /// </summary>
        public bool HasMusicMood => _moodLevelDb != null && _moodPrimed && MusicIsPlaying;

        [Header("Musik-Stimmung (ruhig / fetzig)")]
        [Tooltip("Wie weit (dB) eine Passage unter den lauten Teilen des Stuecks liegen muss, " +
                 "um als ganz ruhig zu gelten. Kleiner = schon leichte Zuruecknahmen wirken ruhig.")]
        [SerializeField] private float moodRangeDb = 9f;

        [Tooltip("Wie schnell die Stimmung einer lauter werdenden Passage folgt (Sekunden). " +
                 "Kurz, damit ein Drop sofort ankommt.")]
        [SerializeField] private float moodAttack = 0.3f;

        [Tooltip("Wie schnell sie in eine ruhige Passage zuruecksinkt (Sekunden). Laenger, damit " +
                 "eine kurze Pause im Beat die Karte nicht gleich abdunkelt.")]
        [SerializeField] private float moodRelease = 1.5f;

        private float[] _moodLevelDb;
        private Coroutine _moodAnalysis;
        private bool _moodPrimed;

        private void Update()
        {
            AnalyzeMusic(Time.unscaledDeltaTime);
            UpdateMood(Time.unscaledDeltaTime);
        }

        private void AnalyzeMusic(float dt)
        {
            float bass = 0f;

            if (musicSource && musicSource.isPlaying)
            {
                musicSource.GetSpectrumData(_spectrum, 0, FFTWindow.BlackmanHarris);

                // Bin width is half the output rate over 512, e.g. 48000 * 0.5 / 512 = 46.875 Hz,
                // so 40 to 160 Hz covers bins 0 to 4, clamped to start at 1.
                float binHz = AudioSettings.outputSampleRate * 0.5f / SpectrumSize;
                // Bin 0 holds the DC part and is always skipped.
                int from = Mathf.Clamp(Mathf.FloorToInt(bassBandHz.x / binHz), 1, SpectrumSize - 1);
                int to = Mathf.Clamp(Mathf.CeilToInt(bassBandHz.y / binHz), from, SpectrumSize - 1);
                for (int i = from; i <= to; i++) bass += _spectrum[i];
            }

            // Two time constants: attack when the signal rises, release when it falls, each
            // floored to avoid dividing by zero.
            float tau = Mathf.Max(bass > _bassEnvelope ? energyAttack : energyRelease, SilenceReference);
            // Frame-rate independent smoothing: after one time constant the envelope has covered
            // about 63 % of the gap.
            _bassEnvelope += (bass - _bassEnvelope) * (1f - Mathf.Exp(-dt / tau));

            // Der lauteste Stand der letzten Zeit -- aeltere Spitzen verblassen, statt die
            // Anzeige fuer den Rest des Spiels auf einer Leistung einzufrieren
            _bassReference = Mathf.Max(_bassEnvelope,
                                       _bassReference * Mathf.Exp(-dt / Mathf.Max(energyReferenceHold, 0.001f)));

            // Below the silence threshold the ratio would blow up from near-zero noise, so energy
            // reports 0.
            MusicEnergy = _bassReference > SilenceReference
                              ? Mathf.Clamp01(_bassEnvelope / _bassReference)
                              : 0f;
        }

        public void PlayMusic(AudioClip clip)
        {
            // Starts silent and fades in with VolumeUp over about one second.
            musicSource.volume = 0f;
            musicSource.clip = clip;
            musicSource.Play();
            // Resetting both makes the first loud beat of the new track count as the reference
            // instead of the old track's peak.
            _bassEnvelope = 0f;
            _bassReference = 0f;
            StartMoodAnalysis(clip);
            StartCoroutine(VolumeUp());
        }

        private System.Collections.IEnumerator VolumeUp()
        {
            float count = 0f;

            while (count < 1)
            {
                // Unscaled, so music started while the game is paused still fades in.
                count += Time.unscaledDeltaTime;
                musicSource.volume = count;
                yield return null;
            }

            musicSource.volume = 1;

            yield return null;
        }

        public void StopMusic()
        {
            if (!musicSource) return;
            musicSource.Stop();
            musicSource.clip = null;
            StopMoodAnalysis();
        }

        // --- Stimmung ---

        private void StartMoodAnalysis(AudioClip clip)
        {
            StopMoodAnalysis();
            if (!clip) return;
            // A clip change stops the previous analysis first, so an older coroutine never writes
            // results for the wrong track.
            _moodAnalysis = StartCoroutine(AnalyzeMood(clip));
        }

        private void StopMoodAnalysis()
        {
            if (_moodAnalysis != null) StopCoroutine(_moodAnalysis);
            _moodAnalysis = null;
            _moodLevelDb = null;
            _moodPrimed = false;
        }

        private System.Collections.IEnumerator AnalyzeMood(AudioClip clip)
        {
            if (clip.loadType != AudioClipLoadType.DecompressOnLoad)
            {
                Debug.LogWarning($"[AudioPlayer] '{clip.name}' ist nicht auf Decompress On Load " +
                                 "importiert -- ohne Zugriff auf die Samples bleibt die Karte bei " +
                                 "normaler Helligkeit statt mit der Musik mitzugehen.");
                yield break;
            }

            // Warten, bis die Sampledaten geladen sind
            while (clip.loadState == AudioDataLoadState.Loading ||
                   clip.loadState == AudioDataLoadState.Unloaded)
            {
                yield return null;
            }
            if (clip.loadState != AudioDataLoadState.Loaded) yield break;

            // Window length in sample frames, e.g. 48000 Hz * 0.5 = 24000 frames per window.
            int window = Mathf.Max(1, Mathf.RoundToInt(clip.frequency * MoodWindowSeconds));
            int windowCount = clip.samples / window;
            // Fewer than two windows leaves no range to interpolate, so mood stays unavailable.
            if (windowCount < 2) yield break;

            var rms = new float[windowCount];
            // GetData returns interleaved channels, so the buffer holds window frames times the
            // channel count.
            var buffer = new float[window * clip.channels];
            for (int w = 0; w < windowCount; w++)
            {
                if (!clip.GetData(buffer, w * window)) yield break;

                double sum = 0;
                for (int i = 0; i < buffer.Length; i++) sum += buffer[i] * buffer[i];
                rms[w] = Mathf.Sqrt((float)(sum / buffer.Length));

                // Yields every 20 windows, i.e. about 10 s of audio per frame.
                if ((w + 1) % MoodWindowsPerFrame == 0) yield return null;
            }

            // Massstab ist nicht das absolute Maximum, sondern das 90-Prozent-Perzentil: eine einzelne
            // Clipping- oder Effektspitze soll den Rest des Stuecks nicht auf "alles ruhig" druecken.
            float[] sorted = (float[])rms.Clone();
            System.Array.Sort(sorted);
            // Index clamped to the last element; with 10 windows it picks sorted[9].
            float reference = sorted[Mathf.Min(windowCount - 1, (int)(windowCount * 0.9f))];
            if (reference <= SilenceReference) yield break;

            float referenceDb = 20f * Mathf.Log10(reference);
            var levelDb = new float[windowCount];
            for (int w = 0; w < windowCount; w++)
                levelDb[w] = 20f * Mathf.Log10(Mathf.Max(rms[w], 1e-6f)) - referenceDb;

            _moodLevelDb = levelDb;
            // Priming again makes the first update jump straight to the computed level.
            _moodPrimed = false;
            _moodAnalysis = null;
        }

        private void UpdateMood(float dt)
        {
            if (_moodLevelDb == null || !MusicIsPlaying) return;

            int lastWindow = _moodLevelDb.Length - 1;
            // Window centers sit at (w + 0.5) * 0.5 s, so the shift makes position integer at each
            // center for interpolation.
            float position = musicSource.time / MoodWindowSeconds - 0.5f; // Fenstermittelpunkte
            int from = Mathf.Clamp(Mathf.FloorToInt(position), 0, lastWindow);
            float level = Mathf.Lerp(_moodLevelDb[from],
                                     _moodLevelDb[Mathf.Min(from + 1, lastWindow)],
                                     Mathf.Clamp01(position - from));

            // Maps level to 0..1: at 0 dB mood is 1, at -moodRangeDb (default -9 dB) it is 0,
            // halfway at -4.5 dB.
            float target = Mathf.Clamp01(1f + level / Mathf.Max(moodRangeDb, 0.1f));

            if (!_moodPrimed)
            {
                // Direkt auf den ersten Wert, sonst liefe die Stimmung jedes Mal erst von 0 los.
                MusicMood = target;
                _moodPrimed = true;
                return;
            }

            float tau = Mathf.Max(target > MusicMood ? moodAttack : moodRelease, SilenceReference);
            MusicMood += (target - MusicMood) * (1f - Mathf.Exp(-dt / tau));
        }

        // --- Settings-Menue: drei Regler. Lautstaerke ueber den Mixer statt ueber musicSource.volume.

        /// <summary>0..1. 0 = aus (-80 dB), 1 = 0 dB.</summary>
        public void SetMasterVolume(float linear01) => SetMixerVolume(MasterVolumeParam, linear01);

        /// <summary>
        /// All three setters share the mapping and warnings of SetMixerVolume.
        /// </summary>
        public void SetMusicVolume(float linear01) => SetMixerVolume(MusicVolumeParam, linear01);

        public void SetSoundsVolume(float linear01) => SetMixerVolume(SoundsVolumeParam, linear01);

        private void SetMixerVolume(string paramName, float linear01)
        {
            if (!mixer)
            {
                Debug.LogWarning("[AudioPlayer] Kein AudioMixer zugewiesen -- Inspector: AudioPlayer -> " +
                                 "Feld 'Mixer' -> AudioMixer-Asset reinziehen.");
                return;
            }

            // Log-Kurve: ~0,5 soll wie die Haelfte wirken; linear waere es faktisch aus.
            float db = linear01 <= SilenceReference ? -80f : Mathf.Log10(linear01) * 20f;

            // SetFloat meldet false, wenn der Parameter nicht exponiert ist.
            if (!mixer.SetFloat(paramName, db))
                Debug.LogWarning($"[AudioPlayer] Mixer-Parameter '{paramName}' ist nicht exponiert -- " +
                                 $"Audio Mixer Fenster -> Gruppe -> Rechtsklick auf Volume -> " +
                                 $"'Expose ... to script', danach im Reiter oben rechts auf " +
                                 $"'{paramName}' umbenennen.");
        }
    }
}
