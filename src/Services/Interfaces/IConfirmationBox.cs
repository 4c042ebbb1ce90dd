using System;

namespace Elbevo.Services.Interfaces
{
    /// <summary>
    /// How the confirmation box should be styled for this prompt.
    /// </summary>
    public enum ConfirmationSeverity
    {
        /// <summary>
        /// Info is the default severity used by Show.
        /// </summary>
        Info,
        Warning,
        Error
    }

    /// <summary>
    /// Modal yes/no prompt; the UI panel is injected through SetView at boot,
    /// so gameplay callbacks can raise prompts without touching the screen.
    /// </summary>
    public interface IConfirmationBox
    {
        void SetView(IConfirmationBoxView view);

        /// <summary>
        /// Both callbacks are optional. The button labels default to OK and CANCEL.
        /// </summary>
        void Show(string title, string message, ConfirmationSeverity severity = ConfirmationSeverity.Info,
                  Action onConfirm = null, Action onCancel = null, string confirmLabel = "OK", string cancelLabel = "CANCEL");

        /// <summary>
        /// Closes the prompt without running either callback.
        /// </summary>
        void Hide();

        bool IsVisible { get; }

        /// <summary>Dismisses the visible prompt as a cancel; false when hidden.</summary>
        bool TryCancel();
    }
}
