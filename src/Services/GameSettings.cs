using Elbevo.Services.Interfaces;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Elbevo.Services
{
    /// <summary>
    /// Speichert und setzt alle vom Spieler einstellbaren Audio-/Grafik-
    /// Optionen.
    /// </summary>
    public static class GameSettings
    {
        /// <summary>
        /// These keys are what is stored on disk; renaming one silently drops the player's saved
        /// value.
        /// </summary>
        private const string QualityKey = "settings.quality";
        private const string FullscreenKey = "settings.fullscreen";
        private const string VSyncKey = "settings.vsync";
        private const string RenderScaleKey = "settings.renderscale";

        private const string MasterVolumeKey = "settings.volume.master";
        private const string MusicVolumeKey = "settings.volume.music";
        private const string SoundsVolumeKey = "settings.volume.sounds";

        // --- Grafik -------------------------------------------------------

        /// <summary>
        /// Index in QualitySettings.names -- der Index ist die Qualitaetsstufe selbst.
        /// </summary>
        public static int QualityIndex
        {
            // The clamp keeps a stale stored index inside the current list. With three levels, a
            // stored 5 reads as 2. When nothing is stored, the engine's current level is returned.
            get => Mathf.Clamp(PlayerPrefs.GetInt(QualityKey, QualitySettings.GetQualityLevel()),
                0, QualitySettings.names.Length - 1);
            set
            {
                // Stored unclamped; only the getter clamps.
                PlayerPrefs.SetInt(QualityKey, value);
                // The second argument applies expensive changes, such as anti-aliasing,
                // immediately instead of deferring them.
                QualitySettings.SetQualityLevel(value, true);
                // Jede Qualitaetsstufe kann ein eigenes Pipeline-Asset mit
                // eigenem RenderScale und eigenes vSync mitbringen -- nach dem
                // Umschalten die gemerkten Werte des Spielers wieder anwenden.
                QualitySettings.vSyncCount = VSync ? 1 : 0;
                ApplyRenderScale(RenderScale);
            }
        }

        public static bool Fullscreen
        {
            // When nothing is stored, this reports the current screen state.
            get => PlayerPrefs.GetInt(FullscreenKey, Screen.fullScreen ? 1 : 0) != 0;
            set
            {
                PlayerPrefs.SetInt(FullscreenKey, value ? 1 : 0);
                Screen.fullScreen = value;
            }
        }

        public static bool VSync
        {
            get => PlayerPrefs.GetInt(VSyncKey, QualitySettings.vSyncCount > 0 ? 1 : 0) != 0;
            // Stored as 1 or 0; a vSyncCount of 1 waits for every vertical blank and 0 turns sync
            // off.
            set { PlayerPrefs.SetInt(VSyncKey, value ? 1 : 0); QualitySettings.vSyncCount = value ? 1 : 0; }
        }

        /// <summary>
        /// Skaliert die Aufloesung, in der die Kameras rendern, ueber das aktive
        /// Pipeline-Asset. 1 heisst unveraendert.
        /// </summary>
        public static float RenderScale
        {
            // Not clamped: any stored float goes straight to the pipeline asset. 0.5 renders at
            // half width and half height.
            get => PlayerPrefs.GetFloat(RenderScaleKey, 1f);
            set { PlayerPrefs.SetFloat(RenderScaleKey, value); ApplyRenderScale(value); }
        }

        private static void ApplyRenderScale(float value)
        {
            // Without a URP asset the value is still stored but has no effect.
            if (UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset asset)
            {
                asset.renderScale = value;
            }
        }

        // --- Lautstaerke --------------------------------------------------

        public static float MasterVolume
        {
            // Volumes default to 1 and are only stored here. They reach the audio manager through
            // ApplyAll or the caller, not through these setters.
            get => PlayerPrefs.GetFloat(MasterVolumeKey, 1f);
            set { PlayerPrefs.SetFloat(MasterVolumeKey, value); }
        }

        public static float MusicVolume
        {
            get => PlayerPrefs.GetFloat(MusicVolumeKey, 1f);
            set { PlayerPrefs.SetFloat(MusicVolumeKey, value); }
        }

        public static float SoundsVolume
        {
            get => PlayerPrefs.GetFloat(SoundsVolumeKey, 1f);
            set { PlayerPrefs.SetFloat(SoundsVolumeKey, value); }
        }

        // --- Anwenden (Start, aus der BootstrapScene) ------------------------

        /// <summary>
        /// Setzt alles auf den gespeicherten Stand -- aufgerufen einmal beim
        /// Programmstart, nachdem der AudioManager verdrahtet ist.
        /// </summary>
        public static void ApplyAll(IAudioManager audioManager)
        {
            // Quality is applied first, because a quality level can bring its own vSync value and
            // pipeline asset. vSync and render scale therefore come after it.
            QualitySettings.SetQualityLevel(QualityIndex, true);
            QualitySettings.vSyncCount = VSync ? 1 : 0;

            // Vollbild nur uebernehmen, wenn der Spieler hier je etwas gesetzt hat.
            if (PlayerPrefs.HasKey(FullscreenKey))
            {
                Screen.fullScreen = Fullscreen;
            }
            ApplyRenderScale(RenderScale);

            // Requires an audio manager whose player is already set; Bootstrap does that just
            // before.
            audioManager.SetMasterVolume(MasterVolume);
            audioManager.SetMusicVolume(MusicVolume);
            audioManager.SetSoundsVolume(SoundsVolume);
        }
    }
}
