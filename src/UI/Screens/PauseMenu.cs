using System;
using Elbevo.Services;
using Elbevo.Services.Interfaces;
using UnityEngine.UIElements;

namespace Elbevo.UI.Screens
{
    // A small in-game pause menu with Continue / Settings / Leave Game.
    //
    // The actual Leave is routed through the shared `ConfirmationBox` with a warning,
    // so a running level is never dropped by a single click.
    public class PauseMenu
    {
        private readonly IConfirmationBox _confirmationBox;
        private readonly SettingsPanel _settings;

        private VisualElement _overlay;
        private VisualElement _mainPanel;
        private VisualElement _settingsPanel;
        private Button _continueButton;
        private Button _settingsButton;
        private Button _leaveButton;
        private Button _closeSettingsButton;

        public bool IsOpen { get; private set; }
        public event Action<bool> OpenStateChanged;
        public event Action LeaveConfirmed;

        public PauseMenu(IConfirmationBox confirmationBox, SettingsPanel settings)
        {
            _confirmationBox = confirmationBox;
            _settings = settings;
        }

        public void Bind(VisualElement root)
        {
            _overlay = root.Q<VisualElement>("pauseMenu");
            _mainPanel = root.Q<VisualElement>("pauseMainPanel");
            _settingsPanel = root.Q<VisualElement>("pauseSettingsPanel");

            _continueButton = root.Q<Button>("continueButton");
            _settingsButton = root.Q<Button>("pauseSettingsButton");
            _leaveButton = root.Q<Button>("leaveGameButton");
            _closeSettingsButton = root.Q<Button>("closePauseSettingsButton");

            _continueButton.clicked += Close;
            _settingsButton.clicked += () => ShowSettings(true);
            _closeSettingsButton.clicked += () => ShowSettings(false);
            _leaveButton.clicked += AskToLeave;

            _settings.Bind(root);
            RefreshLocalizedText();
            // The menu starts hidden without raising OpenStateChanged, because IsOpen is already
            // false.
            _overlay.style.display = DisplayStyle.None;
        }

        public void RefreshLocalizedText()
        {
            _continueButton.text = Localization.Get("ui.continue");
            _settingsButton.text = Localization.Get("ui.settings");
            _leaveButton.text = Localization.Get("pause.leavegame");
            _closeSettingsButton.text = Localization.Get("ui.back");
            _settings.RefreshLocalizedText();
        }

        // Escape: an open Confirmation's own handling wins first - Escape is "cancel this
        // dialog", not "resume the game" - then an open settings sub-panel goes back to the
        // main panel, and only then the pause menu itself toggles.
        public void Toggle()
        {
            // A visible confirmation consumes Escape entirely, so the pause menu neither closes
            // nor leaves the settings panel while a dialog is up.
            if (_confirmationBox.TryCancel())
            {
                return;
            }

            if (!IsOpen)
            {
                Open();
                return;
            }

            // Checking the settings panel only after the IsOpen test means Escape on a closed menu
            // always opens it onto the main panel, never onto settings.
            if (_settingsPanel.style.display == DisplayStyle.Flex)
            {
                ShowSettings(false);
                return;
            }

            Close();
        }

        public void Open()
        {
            if (IsOpen)
            {
                return;
            }

            _overlay.style.display = DisplayStyle.Flex;
            // Every open starts on the main panel, even if the menu was closed while settings were
            // showing. IsOpen is set only after ShowSettings(false), so that call focuses Continue.
            ShowSettings(false);
            IsOpen = true;
            // Raised only on a real state change, because the guard above makes repeated Open
            // calls no-ops.
            OpenStateChanged?.Invoke(true);
        }

        public void Close()
        {
            if (!IsOpen)
            {
                return;
            }

            IsOpen = false;
            _overlay.style.display = DisplayStyle.None;
            OpenStateChanged?.Invoke(false);
        }

        private void ShowSettings(bool value)
        {
            _settingsPanel.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
            _mainPanel.style.display = value ? DisplayStyle.None : DisplayStyle.Flex;

            if (value)
            {
                // Settings are reset each time the sub-panel is entered, so nothing left over from
                // the previous visit carries into this one.
                _settings.Reset();
                FocusDeferred(_settings.DefaultFocusTarget);
            }
            else
            {
                // While the menu is open this always picks the Settings button, which returns
                // focus to where the player left. Continue is chosen only when called while
                // closed.
                FocusDeferred(IsOpen ? _settingsButton : _continueButton);
            }
        }

        private void AskToLeave()
        {
            _confirmationBox.Show(
                Localization.Get("pause.leaveconfirm.title"),
                Localization.Get("pause.leaveconfirm.body"),
                ConfirmationSeverity.Warning,
                () => OnLeaveConfirmed(),
                onCancel: () => FocusDeferred(_leaveButton),
                confirmLabel: Localization.Get("pause.leaveconfirm.confirm"),
                cancelLabel: Localization.Get("ui.cancel"));
        }

        private void OnLeaveConfirmed()
        {
            // The menu closes before LeaveConfirmed fires, so listeners already see IsOpen false
            // and have received OpenStateChanged(false).
            Close();
            LeaveConfirmed?.Invoke();
        }

        public void FocusDefault() => FocusDeferred(_continueButton);

        private static void FocusDeferred(VisualElement target)
        {
            if (target == null)
            {
                return;
            }

            // Focus is deferred to the scheduler and only applied once the element is
            // attached to a panel and enabled.
            target.schedule.Execute(() =>
            {
                // The element may have been detached or disabled between scheduling and execution;
                // focusing it then is skipped silently.
                if (target.panel != null && target.enabledInHierarchy)
                {
                    target.Focus();
                }
            });
        }
    }
}
