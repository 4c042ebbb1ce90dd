using Elbevo.Services.Interfaces;
using UnityEngine;

namespace Elbevo.Services.Implementations
{
    /// <summary>
    /// Host-unabhängige Ladeanzeige; die eigentliche Darstellung übernimmt die per
    /// <see cref="SetView"/> registrierte View.
    /// </summary>
    public class ProgressIndicatorService : IProgressIndicator
    {
        private IProgressIndicatorView _view;

        // Aufrufe können geschachtelt sein (verschiedene Dienste zeigen gleichzeitig einen
        // Ladevorgang) – die Anzeige darf erst verschwinden, wenn alle wieder abgeklungen sind.
        private int _activeCount;

        public void SetView(IProgressIndicatorView view)
        {
            _view = view;
        }

        /// <summary>
        /// The count rises even without a view, so the matching Hide still balances it.
        /// </summary>
        public void Show(string message = null)
        {
            _activeCount++;

            if (_view == null)
                Debug.LogWarning("ProgressIndicator: keine View registriert (ProgressIndicatorController fehlt in der Boot-Szene?), Anfrage wird verworfen.");

            // Each nested Show replaces the message; the last caller's text wins.
            _view?.Display(message);
        }

        public void SetMessage(string message)
        {
            // Ohne aktiven Ladevorgang nichts anzeigen, wie bei Hide – sonst könnte eine
            // verspätete Meldung eines bereits beendeten Vorgangs die Anzeige wieder einblenden.
            if (_activeCount == 0) return;

            _view?.Display(message);
        }

        public void Hide()
        {
            // Überzählige Hide-Aufrufe (kein Show davor) dürfen den Zähler nicht ins
            // Negative ziehen.
            if (_activeCount == 0) return;

            _activeCount--;

            // Only the last outstanding Hide removes the view; earlier ones just count down.
            if (_activeCount == 0)
                _view?.Hide();
        }
    }
}
