/*
 * Keeps the Show, Hide and TryCancel API independent of any UI by forwarding each call to a view
 * that registers itself later through SetView. Until a view exists, Show drops the dialog with a
 * warning, Hide does nothing, and IsVisible and TryCancel report false.
 */
using System;
using Elbevo.Services.Interfaces;
using UnityEngine;

namespace Elbevo.Services.Implementations
{
    /// <summary>
    /// Host-unabhaengiger Ja/Nein-Dialog; die Darstellung und die Rueckrufe uebernimmt die per
    /// <see cref="SetView"/> registrierte View. Ein neuer Dialog ersetzt einen offenen.
    /// </summary>
    public class ConfirmationBox : IConfirmationBox
    {
        /// <summary>
        /// Set only through SetView. The last view registered wins.
        /// </summary>
        private IConfirmationBoxView _view;

        public bool IsVisible => _view != null && _view.IsVisible;

        public void SetView(IConfirmationBoxView view)
        {
            _view = view;
        }

        public void Show(string title, string message, ConfirmationSeverity severity = ConfirmationSeverity.Info,
            Action onConfirm = null, Action onCancel = null, string confirmLabel = "OK", string cancelLabel = "CANCEL")
        {
            // A dropped dialog never runs onConfirm or onCancel, so callers waiting on either get
            // no answer.
            if (_view == null)
            {
                Debug.LogWarning($"ConfirmationBox: keine View registriert (ConfirmationBoxController fehlt in der Boot-Szene?), '{title}' wird verworfen.");
                return;
            }

            _view.Display(title, message, severity, onConfirm, onCancel, confirmLabel, cancelLabel);
        }

        public void Hide()
        {
            _view?.Hide();
        }

        public bool TryCancel()
        {
            // False both when there is no view and when the view reports it had nothing open to
            // cancel.
            return _view != null && _view.TryCancel();
        }
    }
}
