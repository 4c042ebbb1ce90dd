/*
 * Shows or hides the connection controls (IP/port field, connect button, start button, device
 * hint) through small toggle methods. Clicking connect passes the field's text to
 * connectButtonClick; the click listener is added in Awake and removed in OnDestroy.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Elbevo.Game
{
    public class HUD : MonoBehaviour
    {
        [SerializeField] private TMP_InputField ipPort;
        [SerializeField] private Button startButton;
        [SerializeField] private Button connectButton;
        [SerializeField] private GameObject pickDeviceText;
        [SerializeField] public UnityEvent<string> connectButtonClick;

        void Awake()
        {
            connectButton.onClick.AddListener(OnClickConnectButton);
        }

        void OnDestroy()
        {
            connectButton.onClick.RemoveListener(OnClickConnectButton);
        }

        public void SwitchToStartButton()
        {
            startButton.gameObject.SetActive(true);
            connectButton.gameObject.SetActive(false);
            ipPort.gameObject.SetActive(false);
        }

        public void HideDebugUi()
        {
            ShowInputDeviceText(false);
            ipPort.gameObject.SetActive(false);
            connectButton.gameObject.SetActive(false);
            startButton.gameObject.SetActive(false);
        }

        /// <summary>
        /// true shows the field and connect button and hides start; false does the reverse, so
        /// start and connect are never visible together through this method.
        /// </summary>
        public void ShowIpPortInput(bool value)
        {
            ipPort.gameObject.SetActive(value);
            connectButton.gameObject.SetActive(value);
            startButton.gameObject.SetActive(!value);
        }

        public void ShowStartButton(bool value)
        {
            startButton.gameObject.SetActive(value);
        }

        public void ShowInputDeviceText(bool value)
        {
            pickDeviceText.SetActive(value);
        }

        private void OnClickConnectButton()
        {
            // The text is passed on unparsed, exactly as typed; the null-conditional call skips
            // the invoke if no event object is assigned.
            connectButtonClick?.Invoke(ipPort.text);
        }
    }
}
