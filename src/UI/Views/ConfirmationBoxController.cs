/*
 * Shows the yes/no dialog on this object's UIDocument and registers itself in Awake as the view
 * behind IConfirmationBox. Display fills the texts, stores both callbacks, sets the severity style
 * and shows the box. Either button, or TryCancel, hides the box and then runs the matching
 * callback. Awake depends on _confirmationBox being injected already, and the element names it
 * queries must exist in the document.
 */
using System;
using Elbevo.Services.Interfaces;
using Reflex.Attributes;
using UnityEngine;
using UnityEngine.UIElements;

namespace Elbevo.UI.Views
{
    /// <summary>
    /// Der Bestaetigungsdialog auf seinem UIDocument (Boot-Szene). Meldet sich beim Start als View
    /// des IConfirmationBox an; ein Klick schliesst den Dialog und ruft dann den passenden Rueckruf.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class ConfirmationBoxController : MonoBehaviour, IConfirmationBoxView
    {
        [Inject] private IConfirmationBox _confirmationBox;

        private VisualElement _box;
        private Label _header;
        private Label _text;
        private Button _confirmButton;
        private Button _cancelButton;
        private Action _onConfirm;
        private Action _onCancel;

        /// <summary>
        /// Reads the inline display style that Display and Hide set. A box hidden by any other
        /// means still counts as visible.
        /// </summary>
        public bool IsVisible => _box.style.display == DisplayStyle.Flex;

        private void Awake()
        {
            var root = GetComponent<UIDocument>().rootVisualElement;
            _box = root.Q<VisualElement>("confirmationBox");
            _header = root.Q<Label>("confirmationHeader");
            _text = root.Q<Label>("confirmationText");
            _confirmButton = root.Q<Button>("confirmationConfirmButton");
            _cancelButton = root.Q<Button>("confirmationCancelButton");
            // The lambdas read the callback fields at click time, so they always run the callbacks
            // of the dialog currently shown.
            _confirmButton.clicked += () => Close(_onConfirm);
            _cancelButton.clicked += () => Close(_onCancel);
            // Hidden before registering, so the box starts closed and no stale callbacks remain.
            Hide();
            _confirmationBox.SetView(this);
        }

        public void Display(string header, string text, ConfirmationSeverity severity, Action onConfirm, Action onCancel, string confirmLabel, string cancelLabel)
        {
            _header.text = header;
            _text.text = text;
            _confirmButton.text = confirmLabel;
            _cancelButton.text = cancelLabel;
            _onConfirm = onConfirm;
            _onCancel = onCancel;
            // Both severity classes are removed first, so a warning style does not carry over into
            // the next dialog. Info adds no class, and Warning adds "confirmation-box--warning".
            _box.RemoveFromClassList("confirmation-box--warning");
            _box.RemoveFromClassList("confirmation-box--error");
            if (severity != ConfirmationSeverity.Info) _box.AddToClassList("confirmation-box--" + severity.ToString().ToLowerInvariant());
            _box.style.display = DisplayStyle.Flex;
            _confirmButton.Focus();
        }

        public void Hide()
        {
            _box.style.display = DisplayStyle.None;
            // Clearing the callbacks stops a later click from running a closed dialog's callback.
            _onConfirm = null;
            _onCancel = null;
        }

        public bool TryCancel()
        {
            if (!IsVisible) return false;
            Close(_onCancel);
            return true;
        }

        // Erst schliessen, dann zurueckrufen: ein Rueckruf darf gleich den naechsten Dialog zeigen.
        private void Close(Action callback)
        {
            // The callback is passed in as an argument, read before Hide clears the fields, so it
            // survives the Hide call.
            Hide();
            callback?.Invoke();
        }
    }
}
