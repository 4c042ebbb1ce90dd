/*
 * Shows a loading overlay with a message on this object's UIDocument and registers itself in Awake
 * as the view of IProgressIndicator, which then drives Display and Hide.
 */
using Elbevo.Services.Interfaces;
using Reflex.Attributes;
using UnityEngine;
using UnityEngine.UIElements;

namespace Elbevo.UI.Views
{
    /// <summary>
    /// Die Ladeanzeige auf ihrem UIDocument (Boot-Szene). Meldet sich beim Start als View des
    /// IProgressIndicator an.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class ProgressIndicatorController : MonoBehaviour, IProgressIndicatorView
    {
        [Inject] private IProgressIndicator _progressIndicator;

        private VisualElement _overlay;
        private Label _message;

        private void Awake()
        {
            var root = GetComponent<UIDocument>().rootVisualElement;
            _overlay = root.Q<VisualElement>("progressIndicator");
            _message = root.Q<Label>("progressMessage");
            // Hidden before registering, so the overlay starts closed.
            Hide();
            _progressIndicator.SetView(this);
        }

        public void Display(string message)
        {
            // A null message shows an empty label.
            _message.text = message ?? string.Empty;
            _overlay.style.display = DisplayStyle.Flex;
        }

        public void Hide()
        {
            // The message text is left as it was and is replaced at the next Display.
            _overlay.style.display = DisplayStyle.None;
        }
    }
}
