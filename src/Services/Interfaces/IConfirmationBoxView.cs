using System;

namespace Elbevo.Services.Interfaces
{
    /// <summary>
    /// Screen side of IConfirmationBox. It receives every argument passed to Show.
    /// </summary>
    public interface IConfirmationBoxView
    {
        void Display(string header, string text, ConfirmationSeverity severity, Action onConfirm, Action onCancel, string confirmLabel, string cancelLabel);

        void Hide();

        bool IsVisible { get; }

        /// <summary>Simulates the panel's cancel action; false when hidden.</summary>
        bool TryCancel();
    }
}
