/*
 * Drives scene-wide music visuals from an IAudioManager. Begin records the authored intensities of
 * lights, of Bloom and Vignette overrides and of the ambient render settings, and each Update
 * rewrites them as multiples of those recorded values while publishing beat data through four
 * global shader properties. UpdatePulse derives a decaying beat pulse and a smoothed beat clock
 * from the track time and BPM. UpdateMood fades the sun, ambient and local-light levels toward the
 * reported mood. End restores every recorded value, zeroes the globals and resets LightBoost, and
 * Begin calls End first, so it can be run again for a new scene.
 */
using System;
using System.Collections.Generic;
using Elbevo.Services.Interfaces;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace Elbevo.Game
{
    /// <summary>
    /// Makes one scene's materials and lights pulse with the background music.
    ///
    /// The beat is driven by BPM: shader globals (_MusicPulse, _MusicBeat, _MusicWaveEnergy) carry
    /// the pulse to the materials, and every Bloom / Vignette volume profile in the scene is boosted
    /// over its authored value. The music's mood dims the sun and ambient light in calm passages and
    /// boosts the local lights in loud ones. Without a BPM the beat effects stay off.
    /// </summary>
    public class MusicReactiveVisuals : MonoBehaviour
    {
        /// <summary>
        /// Property IDs are resolved once, so the per-frame SetGlobal calls need no string lookups.
        /// </summary>
        private static readonly int MusicPulseId = Shader.PropertyToID("_MusicPulse");
        private static readonly int MusicMoodGlowId = Shader.PropertyToID("_MusicMoodGlow");
        private static readonly int MusicBeatId = Shader.PropertyToID("_MusicBeat");
        private static readonly int MusicWaveEnergyId = Shader.PropertyToID("_MusicWaveEnergy");

        /// <summary>
        /// Each entry pairs a component with the intensity it had when it was collected, and every
        /// boost is computed from that stored base, so repeated frames never compound.
        /// </summary>
        private readonly List<(Bloom bloom, float baseIntensity)> _blooms = new List<(Bloom, float)>();
        private readonly List<(Vignette vignette, float baseIntensity)> _vignettes = new List<(Vignette, float)>();
        /// <summary>
        /// Directional lights go here and are dimmed by the mood; every other light not claimed by
        /// MusicPulse or FireFlicker goes to _localLights and is scaled by LightBoost.
        /// </summary>
        private readonly List<(Light light, float baseIntensity)> _sunLights = new List<(Light, float)>();
        private readonly List<(Light light, float baseIntensity)> _localLights = new List<(Light, float)>();

        private IAudioManager _audioManager;
        /// <summary>
        /// A BPM of zero or less turns the beat off: Begin collects no volume overrides and
        /// UpdatePulse publishes zeros.
        /// </summary>
        private float _bpm;
        private float _beatOffset;
        private float _decaySharpness;
        private float _energyInfluence;
        private float _bloomBoost;
        private float _vignetteBoost;

        /// <summary>Shared multiplier for the local (point + spot) lights, scaled by the mood's loudness.</summary>
        public static float LightBoost { get; private set; } = 1f;

        private const float MoodFadeTime = 1f;
        private float _calmSunFactor;
        private float _calmAmbientFactor;
        private float _loudLightBoost;
        /// <summary>
        /// _mood keeps the last reported mood (1 after Begin), and _moodWeight fades between 0 and
        /// 1 over MoodFadeTime seconds as mood data appears or disappears, so the lighting never
        /// snaps.
        /// </summary>
        private float _mood;
        private float _moodWeight;
        /// <summary>
        /// Lets UpdateMood skip RenderSettings writes until the factor moves by more than 0.002;
        /// _ambientCaptured keeps End from applying ambient values that were never recorded.
        /// </summary>
        private float _appliedAmbientFactor = 1f;
        private bool _ambientCaptured;
        private Color _baseAmbientSky;
        private Color _baseAmbientEquator;
        private Color _baseAmbientGround;
        private float _baseAmbientIntensity;
        private bool _running;

        // Shader wave clock: the beat position is passed to the shaders through the shared
        // _MusicBeat global, so no material needs to be written per frame.
        private float _clock;
        private bool _clockValid;
        /// <summary>
        /// Slot 0 holds the current beat's gate and slots 1 to 3 the three beats before it, shifted
        /// down one slot for each consecutive beat.
        /// </summary>
        private readonly float[] _waveEnergy = new float[WaveCount];
        /// <summary>
        /// int.MinValue means no beat has been seen yet, which forces the refill branch on the next
        /// beat change.
        /// </summary>
        private int _lastBeatIndex = int.MinValue;
        private const int WaveCount = 4;
        /// <summary>
        /// Seconds after a beat boundary during which a louder gate can still raise the current
        /// beat's energy.
        /// </summary>
        private const float EnergyAttackWindow = 0.09f;

        public void Begin(IAudioManager audioManager, MapTheme theme, Scene scene)
        {
            // End first restores and clears everything a previous Begin collected, so the bases
            // read below are the authored values and not boosted ones.
            End();
            _audioManager = audioManager;
            _bpm = theme.MusicBpm;
            _beatOffset = theme.MusicBeatOffset;
            _decaySharpness = theme.MusicPulseDecay;
            _energyInfluence = theme.MusicEnergyInfluence;
            _bloomBoost = theme.MusicBloomBoost;
            _vignetteBoost = theme.MusicVignetteBoost;
            _calmSunFactor = theme.MoodCalmSunFactor;
            _calmAmbientFactor = theme.MoodCalmAmbientFactor;
            _loudLightBoost = theme.MoodLoudLightBoost;

            var roots = scene.GetRootGameObjects();

            // Lights already animated by MusicPulse or FireFlicker are left to those components, so
            // two loops never fight over the same light.
            var flickeredLights = new HashSet<Light>();
            // The first pass gathers the lights owned by other animators across all roots before
            // the second pass sorts lights, so root order cannot let a claimed light slip into
            // _localLights.
            foreach (var root in roots)
            {
                foreach (var pulse in root.GetComponentsInChildren<MusicPulse>(true))
                {
                    if (pulse.ControlledLight)
                    {
                        flickeredLights.Add(pulse.ControlledLight);
                    }
                }
                foreach (var flicker in root.GetComponentsInChildren<FireFlicker>(true))
                {
                    if (flicker.ControlledLight)
                    {
                        flickeredLights.Add(flicker.ControlledLight);
                    }
                }
            }

            foreach (var root in roots)
            {
                foreach (var light in root.GetComponentsInChildren<Light>(true))
                {
                    if (light.type == LightType.Directional)
                    {
                        _sunLights.Add((light, light.intensity));
                    }
                    else if (!flickeredLights.Contains(light))
                    {
                        _localLights.Add((light, light.intensity));
                    }
                }

                // Without a BPM the lights are still collected for the mood, but post-processing
                // is skipped.
                if (_bpm <= 0f)
                {
                    continue;
                }
                foreach (var volume in root.GetComponentsInChildren<Volume>(true))
                {
                    CollectPostProcessing(volume);
                }
            }

            // Ambient is read after End has written factor 1 back, so these are the unscaled
            // values that ApplyAmbient multiplies.
            _baseAmbientSky = RenderSettings.ambientSkyColor;
            _baseAmbientEquator = RenderSettings.ambientEquatorColor;
            _baseAmbientGround = RenderSettings.ambientGroundColor;
            _baseAmbientIntensity = RenderSettings.ambientIntensity;
            _appliedAmbientFactor = 1f;
            _ambientCaptured = true;
            // Mood starts at loud (1) with zero weight, so the first frames leave every factor at
            // 1 until mood data fades in.
            _mood = 1f;
            _moodWeight = 0f;
            _running = true;
        }

        private void CollectPostProcessing(Volume volume)
        {
            // Only effects whose intensity override is switched on are collected, and only when
            // the matching boost is positive, so a zero boost leaves that effect untouched.
            if (!volume || !volume.sharedProfile)
            {
                return;
            }
            var profile = volume.profile;

            if (_bloomBoost > 0f && profile.TryGet(out Bloom bloom) && bloom.intensity.overrideState)
            {
                _blooms.Add((bloom, bloom.intensity.value));
            }
            if (_vignetteBoost > 0f && profile.TryGet(out Vignette vignette) && vignette.intensity.overrideState)
            {
                _vignettes.Add((vignette, vignette.intensity.value));
            }
        }

        public void End()
        {
            // Entries whose component has been destroyed are skipped.
            foreach (var (bloom, baseIntensity) in _blooms)
            {
                if (bloom != null)
                {
                    bloom.intensity.value = baseIntensity;
                }
            }
            foreach (var (vignette, baseIntensity) in _vignettes)
            {
                if (vignette != null)
                {
                    vignette.intensity.value = baseIntensity;
                }
            }
            RestoreLights(_sunLights);
            RestoreLights(_localLights);
            if (_ambientCaptured)
            {
                ApplyAmbient(1f);
            }
            _blooms.Clear();
            _vignettes.Clear();
            _sunLights.Clear();
            _localLights.Clear();
            _ambientCaptured = false;

            // Shader globals persist across frames and materials, so they are zeroed here or they
            // would keep their last value.
            Shader.SetGlobalFloat(MusicPulseId, 0f);
            Shader.SetGlobalFloat(MusicMoodGlowId, 0f);
            Shader.SetGlobalVector(MusicBeatId, Vector4.zero);
            Shader.SetGlobalVector(MusicWaveEnergyId, Vector4.zero);
            _clockValid = false;
            _lastBeatIndex = int.MinValue;
            LightBoost = 1f;
            _running = false;
        }

        private static void RestoreLights(List<(Light light, float baseIntensity)> lights)
        {
            foreach (var (light, baseIntensity) in lights)
            {
                if (light)
                {
                    light.intensity = baseIntensity;
                }
            }
        }

        private void OnDisable()
        {
            // Undo the light boost and reset the shader globals if the controller is disabled
            // without End() having run.
            End();
        }

        private void Update()
        {
            // Nothing runs until Begin has set the running flag with a non-null audio manager.
            if (!_running || _audioManager == null)
            {
                return;
            }
            UpdatePulse();
            UpdateMood();
        }

        private void UpdatePulse()
        {
            float pulse = 0f;
            var beatParams = Vector4.zero;
            var waveEnergies = Vector4.zero;
            if (_bpm > 0f && _audioManager.MusicIsPlaying)
            {
                // Louder sections pulse more strongly; MusicEnergyInfluence sets how much.
                float gate = Mathf.Lerp(1f - _energyInfluence, 1f, _audioManager.MusicEnergy);

                float musicTime = _audioManager.MusicTime;
                // ComputeBeat gives 1 on each beat, scaled by the gate; for example, influence 0.4
                // and energy 0.5 give gate lerp(0.6, 1, 0.5) = 0.8.
                pulse = ComputeBeat(musicTime) * gate;

                // Shader wave clock: _MusicBeat carries the position inside the current beat and the
                // beat length, _MusicWaveEnergy the last four beats' weights.
                float beatDuration = 60f / Mathf.Max(_bpm, 1f);
                float dt = Time.unscaledDeltaTime;
                // The clock snaps to the track time on first use or when it drifts more than 0.1
                // s; otherwise it advances by frame time and eases toward musicTime at rate 6 per
                // second, so with dt 0.016 it closes about 9% of the gap each frame.
                if (!_clockValid || Mathf.Abs(musicTime - _clock) > 0.1f)
                {
                    _clock = musicTime;
                    _clockValid = true;
                }
                else
                {
                    _clock += dt;
                    _clock += (musicTime - _clock) * (1f - Mathf.Exp(-dt * 6f));
                }
                float clockTime = _clock - _beatOffset;
                // FloorToInt keeps beatTime within one beat even before the offset; at 120 BPM
                // (0.5 s beats), clockTime 1.3 gives beat 2 and beatTime 0.3, and clockTime -0.2
                // gives beat -1 and beatTime 0.3.
                int beatIndex = Mathf.FloorToInt(clockTime / beatDuration);
                float beatTime = clockTime - beatIndex * beatDuration;
                if (beatIndex != _lastBeatIndex)
                {
                    // A step of exactly one beat shifts the history down; any other jump, or the
                    // first beat, refills every slot with the current gate so no stale energies
                    // remain.
                    if (_lastBeatIndex != int.MinValue && beatIndex == _lastBeatIndex + 1)
                    {
                        for (int i = WaveCount - 1; i > 0; i--)
                        {
                            _waveEnergy[i] = _waveEnergy[i - 1];
                        }
                    }
                    else
                    {
                        for (int i = 1; i < WaveCount; i++)
                        {
                            _waveEnergy[i] = gate; // seek / reload restart
                        }
                    }
                    _waveEnergy[0] = gate;
                    _lastBeatIndex = beatIndex;
                }
                else if (beatTime < EnergyAttackWindow)
                {
                    // Inside the attack window the current beat's energy can only rise, so a
                    // louder passage starting just after the boundary still counts for this beat.
                    _waveEnergy[0] = Mathf.Max(_waveEnergy[0], gate);
                }
                beatParams = new Vector4(beatTime, beatDuration, 1f, 1f);
                waveEnergies = new Vector4(_waveEnergy[0], _waveEnergy[1], _waveEnergy[2], _waveEnergy[3]);
            }
            else
            {
                // No BPM or no music playing: the globals fall back to zero.
                _clockValid = false;
                // Both markers are reset, so the next start snaps the clock and refills the wave
                // history.
                _lastBeatIndex = int.MinValue;
            }

            Shader.SetGlobalFloat(MusicPulseId, pulse);
            Shader.SetGlobalVector(MusicBeatId, beatParams);
            Shader.SetGlobalVector(MusicWaveEnergyId, waveEnergies);

            foreach (var (bloom, baseIntensity) in _blooms)
            {
                // Bloom scales by a factor: base 1.0, boost 0.5 and pulse 1 give 1.5.
                bloom.intensity.value = baseIntensity * (1f + _bloomBoost * pulse);
            }
            foreach (var (vignette, baseIntensity) in _vignettes)
            {
                // Vignette adds the boost instead and is clamped to 0 to 1: base 0.3, boost 0.2
                // and pulse 0.5 give 0.4.
                vignette.intensity.value = Mathf.Clamp01(baseIntensity + _vignetteBoost * pulse);
            }
        }

        private void UpdateMood()
        {
            bool hasMood = _audioManager.HasMusicMood;
            if (hasMood)
            {
                _mood = _audioManager.MusicMood;
            }
            // The weight moves at 1/MoodFadeTime per second, and _mood keeps its last value when
            // mood data disappears, so the fade-out still uses that mood.
            _moodWeight = Mathf.MoveTowards(_moodWeight, hasMood ? 1f : 0f, Time.unscaledDeltaTime / MoodFadeTime);

            // 1 = loud, calmSunFactor = calm. Dim factors fade in by _moodWeight; the boost scales
            // with _mood and _moodWeight.
            float sunFactor = Mathf.Lerp(1f, Mathf.Lerp(_calmSunFactor, 1f, _mood), _moodWeight);
            float ambientFactor = Mathf.Lerp(1f, Mathf.Lerp(_calmAmbientFactor, 1f, _mood), _moodWeight);

            // Example: calmSunFactor 0.5, mood 0.2 and weight 1 give a sun factor of lerp(0.5, 1,
            // 0.2) = 0.6, and loudLightBoost 0.5 gives boost 0.1 and LightBoost 1.1.
            float boost = _loudLightBoost * _mood * _moodWeight;
            LightBoost = 1f + boost;
            // The glow global equals the boost, so it is 0 when the mood is calm or faded out.
            Shader.SetGlobalFloat(MusicMoodGlowId, boost);

            foreach (var (light, baseIntensity) in _sunLights)
            {
                if (light)
                {
                    light.intensity = baseIntensity * sunFactor;
                }
            }
            foreach (var (light, baseIntensity) in _localLights)
            {
                if (light)
                {
                    light.intensity = baseIntensity * LightBoost;
                }
            }
            // The threshold stops RenderSettings from being rewritten every frame once the fade
            // has settled.
            if (Mathf.Abs(ambientFactor - _appliedAmbientFactor) > 0.002f)
            {
                ApplyAmbient(ambientFactor);
            }
        }

        /// <summary>
        /// Scales the recorded base values, so factor 1 restores them exactly; the bases must have
        /// been recorded by Begin first.
        /// </summary>
        private void ApplyAmbient(float factor)
        {
            RenderSettings.ambientSkyColor = _baseAmbientSky * factor;
            RenderSettings.ambientEquatorColor = _baseAmbientEquator * factor;
            RenderSettings.ambientGroundColor = _baseAmbientGround * factor;
            RenderSettings.ambientIntensity = _baseAmbientIntensity * factor;
            _appliedAmbientFactor = factor;
        }

        /// <summary>1 on every beat, exponential decay in between, measured in seconds on the track time.</summary>
        private float ComputeBeat(float musicTime)
        {
            float beatDuration = 60f / Mathf.Max(_bpm, 1f);
            // Uses the raw track time, not the smoothed clock; because C# % keeps the sign of the
            // dividend, negative phases are wrapped up below. At 120 BPM with decay 8, a phase of
            // 0.1 s gives exp(-0.8) ≈ 0.45.
            float phase = (musicTime - _beatOffset) % beatDuration;
            if (phase < 0f)
            {
                phase += beatDuration;
            }
            return Mathf.Exp(-phase * _decaySharpness);
        }
    }
}
