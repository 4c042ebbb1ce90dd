/*
 * Drives a tabbed settings screen built with UI Toolkit. Bind looks up named elements under a
 * root, wires their events and then shows the Graphics tab. Arrow buttons cycle language, quality
 * level and render scale through fixed lists that wrap around. Toggles and sliders write straight
 * into GameSettings, and volume changes also go to the injected audio manager. Controls are first
 * filled from GameSettings without raising change events, and ShowTab, Reset and
 * RefreshLocalizedText all need the fields that Bind fills.
 */
using System;
using Elbevo.Services;
using Elbevo.Services.Interfaces;
using UnityEngine;
using UnityEngine.UIElements;

namespace Elbevo.UI.Screens
{
    public class SettingsPanel
    {
        /// <summary>
        /// Render scale choices in ascending order. StepRenderScale moves one entry at a time and
        /// wraps, so stepping up from 1.0 returns to 0.5 and stepping down from 0.5 goes to 1.0.
        /// </summary>
        private static readonly float[] RenderScaleSteps = { 0.5f, 0.6f, 0.7f, 0.8f, 0.9f, 1.0f };

        private readonly IAudioManager _audioManager;

        private VisualElement _graphicsPanel;
        private VisualElement _audioPanel;
        private VisualElement _creditsPanel;
        private Button _navGraphicsButton;
        private Button _navAudioButton;
        private Button _navCreditsButton;

        private Label _languageRowLabel;
        private Button _languagePrevButton;
        private Button _languageNextButton;
        private Label _languageValueLabel;

        private Label _qualityRowLabel;
        private Button _qualityPrevButton;
        private Button _qualityNextButton;
        private Label _qualityValueLabel;

        private Label _renderScaleRowLabel;
        private Button _renderScalePrevButton;
        private Button _renderScaleNextButton;
        private Label _renderScaleValueLabel;

        private Label _fullscreenRowLabel;
        private Toggle _fullscreenToggle;
        private Label _vsyncRowLabel;
        private Toggle _vsyncToggle;

        private Label _masterVolumeRowLabel;
        private Slider _masterVolumeSlider;
        private Label _musicVolumeRowLabel;
        private Slider _musicVolumeSlider;
        private Label _soundsVolumeRowLabel;
        private Slider _soundsVolumeSlider;

        private Label _creditsByLabel;
        private Label _creditsRoleLabel;

        /// <summary>
        /// Raised at the end of every ShowTab call, including the one Bind makes, so a listener
        /// subscribed before Bind also hears the initial Graphics tab.
        /// </summary>
        public event Action<SettingsTab> TabChanged;

        public SettingsPanel(IAudioManager audioManager)
        {
            _audioManager = audioManager;
        }

        /// <summary>
        /// The Graphics nav button. It is null until Bind has run.
        /// </summary>
        public VisualElement DefaultFocusTarget => _navGraphicsButton;

        public void Bind(VisualElement root)
        {
            // Each lookup is by element name, so these strings must match the names in the panel's
            // layout. Q returns null for a missing name, and the code below then fails when it
            // uses that field.
            _graphicsPanel = root.Q<VisualElement>("graphicsSettingsPanel");
            _audioPanel = root.Q<VisualElement>("audioSettingsPanel");
            _creditsPanel = root.Q<VisualElement>("settingsCreditsPanel");
            _navGraphicsButton = root.Q<Button>("navGraphicsButton");
            _navAudioButton = root.Q<Button>("navAudioButton");
            _navCreditsButton = root.Q<Button>("navSettingsCreditsButton");

            _languageRowLabel = root.Q<Label>("languageRowLabel");
            _languagePrevButton = root.Q<Button>("languagePrevButton");
            _languageNextButton = root.Q<Button>("languageNextButton");
            _languageValueLabel = root.Q<Label>("languageValueLabel");

            _qualityRowLabel = root.Q<Label>("qualityRowLabel");
            _qualityPrevButton = root.Q<Button>("qualityPrevButton");
            _qualityNextButton = root.Q<Button>("qualityNextButton");
            _qualityValueLabel = root.Q<Label>("qualityValueLabel");

            _renderScaleRowLabel = root.Q<Label>("renderScaleRowLabel");
            _renderScalePrevButton = root.Q<Button>("renderScalePrevButton");
            _renderScaleNextButton = root.Q<Button>("renderScaleNextButton");
            _renderScaleValueLabel = root.Q<Label>("renderScaleValueLabel");

            _fullscreenRowLabel = root.Q<Label>("fullscreenRowLabel");
            _fullscreenToggle = root.Q<Toggle>("fullscreenToggle");
            _vsyncRowLabel = root.Q<Label>("vsyncRowLabel");
            _vsyncToggle = root.Q<Toggle>("vsyncToggle");

            _masterVolumeRowLabel = root.Q<Label>("masterVolumeRowLabel");
            _masterVolumeSlider = root.Q<Slider>("masterVolumeSlider");
            _musicVolumeRowLabel = root.Q<Label>("musicVolumeRowLabel");
            _musicVolumeSlider = root.Q<Slider>("musicVolumeSlider");
            _soundsVolumeRowLabel = root.Q<Label>("soundsVolumeRowLabel");
            _soundsVolumeSlider = root.Q<Slider>("soundsVolumeSlider");

            _creditsByLabel = root.Q<Label>("creditsByLabel");
            _creditsRoleLabel = root.Q<Label>("creditsRoleLabel");

            // Nav handlers and the setup calls below come only after every field is filled,
            // because the handlers and the Setup methods read these labels, buttons and sliders.
            _navGraphicsButton.clicked += () => ShowTab(SettingsTab.Graphics);
            _navAudioButton.clicked += () => ShowTab(SettingsTab.Audio);
            _navCreditsButton.clicked += () => ShowTab(SettingsTab.Credits);

            SetupLanguage();
            SetupGraphics();
            SetupAudio();

            // Labels receive localized text before the first tab is shown and TabChanged fires.
            RefreshLocalizedText();
            ShowTab(SettingsTab.Graphics);
        }

        /// <summary>
        /// StepLanguage itself updates only the language value label. The tab names, row captions
        /// and credits text follow a new language only when this method runs again.
        /// </summary>
        public void RefreshLocalizedText()
        {
            _navGraphicsButton.text = Localization.Get("settings.tab.graphics");
            _navAudioButton.text = Localization.Get("settings.tab.audio");
            _navCreditsButton.text = Localization.Get("settings.tab.credits");

            _languageRowLabel.text = Localization.Get("settings.language");
            _qualityRowLabel.text = Localization.Get("settings.quality");
            _renderScaleRowLabel.text = Localization.Get("settings.renderscale");
            _fullscreenRowLabel.text = Localization.Get("settings.fullscreen");
            _vsyncRowLabel.text = Localization.Get("settings.vsync");

            _masterVolumeRowLabel.text = Localization.Get("settings.mastervolume");
            _musicVolumeRowLabel.text = Localization.Get("settings.musicvolume");
            _soundsVolumeRowLabel.text = Localization.Get("settings.soundsvolume");

            _creditsByLabel.text = Localization.Get("credits.by");
            _creditsRoleLabel.text = Localization.Get("credits.role.development");

            RefreshLanguageLabel();
        }

        /// <summary>
        /// Returns to the Graphics tab through ShowTab, so TabChanged fires as well. Stored
        /// settings are left unchanged.
        /// </summary>
        public void Reset()
        {
            ShowTab(SettingsTab.Graphics);
        }

        /// <summary>
        /// For Graphics, Audio or Credits, exactly one panel gets Flex display and the other two
        /// get None. The nav buttons use the same comparison, so the highlighted button matches the
        /// visible panel.
        /// </summary>
        public void ShowTab(SettingsTab tab)
        {
            _graphicsPanel.style.display =
                tab == SettingsTab.Graphics ? DisplayStyle.Flex : DisplayStyle.None;
            _audioPanel.style.display =
                tab == SettingsTab.Audio ? DisplayStyle.Flex : DisplayStyle.None;
            _creditsPanel.style.display =
                tab == SettingsTab.Credits ? DisplayStyle.Flex : DisplayStyle.None;

            SetActiveNav(_navGraphicsButton, tab == SettingsTab.Graphics);
            SetActiveNav(_navAudioButton, tab == SettingsTab.Audio);
            SetActiveNav(_navCreditsButton, tab == SettingsTab.Credits);

            TabChanged?.Invoke(tab);
        }

        /// <summary>
        /// Adding a class the button already has, or removing one it lacks, leaves the class list
        /// unchanged, so this runs on every switch for all three buttons.
        /// </summary>
        private static void SetActiveNav(Button button, bool active)
        {
            if (active)
                button.AddToClassList("menu-nav__item--active");
            else
                button.RemoveFromClassList("menu-nav__item--active");
        }

        // --- Language ---

        private void SetupLanguage()
        {
            _languagePrevButton.clicked += () => StepLanguage(-1);
            _languageNextButton.clicked += () => StepLanguage(1);
            RefreshLanguageLabel();
        }

        private void StepLanguage(int direction)
        {
            // The cycle covers every Language enum value in declaration order. A new enum member
            // joins it at once, but it also needs a case in GetLanguageDisplayName.
            var languages = (Language[])Enum.GetValues(typeof(Language));
            var index = Array.IndexOf(languages, Localization.CurrentLanguage);
            var count = languages.Length;
            // C# % keeps the sign of the left operand, so count is added before the second modulo.
            // With three languages, index 0 and direction -1 give ((-1 % 3) + 3) % 3 = 2, which is
            // the last entry.
            var nextIndex = ((index + direction) % count + count) % count;
            Localization.CurrentLanguage = languages[nextIndex];
            RefreshLanguageLabel();
        }

        // Shows each language in its own language's name, regardless of the
        // current UI language.
        private void RefreshLanguageLabel()
        {
            _languageValueLabel.text = GetLanguageDisplayName(Localization.CurrentLanguage);
        }

        /// <summary>
        /// Any Language value without a case here throws. That exception would come from
        /// StepLanguage as well as from every language label refresh.
        /// </summary>
        private static string GetLanguageDisplayName(Language language)
        {
            switch (language)
            {
                case Language.German:
                    return "Deutsch";
                case Language.English:
                    return "English";
                case Language.Swedish:
                    return "Svenska";
                default:
                    throw new ArgumentOutOfRangeException(nameof(language), language, null);
            }
        }

        // --- Graphics ---

        private void SetupGraphics()
        {
            _qualityPrevButton.clicked += () => StepQuality(-1);
            _qualityNextButton.clicked += () => StepQuality(1);
            _renderScalePrevButton.clicked += () => StepRenderScale(-1);
            _renderScaleNextButton.clicked += () => StepRenderScale(1);

            // Each toggle change is stored in GameSettings at once, with no separate confirm step.
            _fullscreenToggle.RegisterValueChangedCallback(evt =>
            {
                GameSettings.Fullscreen = evt.newValue;
            });
            _vsyncToggle.RegisterValueChangedCallback(evt =>
            {
                GameSettings.VSync = evt.newValue;
            });

            RefreshQualityLabel();
            RefreshRenderScaleLabel();
            // SetValueWithoutNotify shows the stored value without firing the callbacks above, so
            // the initial fill does not write back into GameSettings.
            _fullscreenToggle.SetValueWithoutNotify(GameSettings.Fullscreen);
            _vsyncToggle.SetValueWithoutNotify(GameSettings.VSync);
        }

        private void StepQuality(int direction)
        {
            // The count comes from Unity's configured quality levels, so the index wraps between
            // the first and last level. For example, with 6 levels, index 5 stepped up becomes 0.
            var count = QualitySettings.names.Length;
            GameSettings.QualityIndex =
                ((GameSettings.QualityIndex + direction) % count + count) % count;
            RefreshQualityLabel();
        }

        private void RefreshQualityLabel()
        {
            // GameSettings.QualityIndex must lie within QualitySettings.names. Values written by
            // StepQuality always do.
            _qualityValueLabel.text = QualitySettings.names[GameSettings.QualityIndex];
        }

        private void StepRenderScale(int direction)
        {
            var count = RenderScaleSteps.Length;
            // Mathf.Approximately is used because a stored float such as 0.7 may not equal the
            // array entry bit for bit.
            var currentIndex = Array.FindIndex(RenderScaleSteps,
                step => Mathf.Approximately(step, GameSettings.RenderScale));
            // A value that matches no step is treated as the last step.
            if (currentIndex < 0) currentIndex = count - 1;
            // With six steps, index 0 (0.5) and direction -1 give ((-1 % 6) + 6) % 6 = 5, so the
            // scale becomes 1.0.
            var nextIndex = ((currentIndex + direction) % count + count) % count;
            GameSettings.RenderScale = RenderScaleSteps[nextIndex];
            RefreshRenderScaleLabel();
        }

        private void RefreshRenderScaleLabel()
        {
            // Shown as a rounded percentage, so 0.7 becomes 70%. Rounding also hides small float
            // error such as 0.69999.
            _renderScaleValueLabel.text = $"{Mathf.RoundToInt(GameSettings.RenderScale * 100f)}%";
        }

        // --- Audio ---

        private void SetupAudio()
        {
            // Each volume slider first stores its value in GameSettings and then passes the same
            // number to the audio manager, so the saved and the audible volume change together.
            _masterVolumeSlider.RegisterValueChangedCallback(evt =>
            {
                GameSettings.MasterVolume = evt.newValue;
                _audioManager.SetMasterVolume(evt.newValue);
            });
            _musicVolumeSlider.RegisterValueChangedCallback(evt =>
            {
                GameSettings.MusicVolume = evt.newValue;
                _audioManager.SetMusicVolume(evt.newValue);
            });
            _soundsVolumeSlider.RegisterValueChangedCallback(evt =>
            {
                GameSettings.SoundsVolume = evt.newValue;
                _audioManager.SetSoundsVolume(evt.newValue);
            });

            // These are filled last and without notification, so opening the panel neither
            // rewrites GameSettings nor calls the audio manager.
            _masterVolumeSlider.SetValueWithoutNotify(GameSettings.MasterVolume);
            _musicVolumeSlider.SetValueWithoutNotify(GameSettings.MusicVolume);
            _soundsVolumeSlider.SetValueWithoutNotify(GameSettings.SoundsVolume);
        }
    }
}
