/*
 * Tracks the most recently joined PlayerInput from a PlayerInputManager and lets that player
 * change input devices mid-game. SetPlayerInputManager must run first: it stores the manager and
 * subscribes OnPlayerJoined, which keeps the player across scene loads, turns on device switching
 * and raises OnInputConnected. While switching is on, a button press on an unpaired device selects
 * a control scheme and re-pairs the player to it. ReleasePlayer undoes this by stopping switching,
 * unpairing the devices and destroying the player.
 */
using System.Collections.Generic;
using Elbevo.Services.Interfaces;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Users;

namespace Elbevo.Boot
{
    public class InputHandler : IInputHandler
    {
        private PlayerInputManager _playerInputManager;
        /// <summary>
        /// Guards against raising the shared listen counter or subscribing the handler more than
        /// once when several joins happen.
        /// </summary>
        private bool _deviceSwitchingActive;

        public event System.Action OnInputConnected;

        public PlayerInputManager PlayerInputManager => _playerInputManager;

        /// <summary>
        /// Requires SetPlayerInputManager to have stored a manager first.
        /// </summary>
        public void SetAcceptInput(bool isActive)
        {
            if (isActive)
            {
                _playerInputManager.EnableJoining();
            }
            else
            {
                _playerInputManager.DisableJoining();
            }
        }

        public void SetPlayerInputManager(PlayerInputManager playerInputManager)
        {
            _playerInputManager = playerInputManager;
            _playerInputManager.onPlayerJoined += OnPlayerJoined;
        }

        public void OnPlayerJoined(PlayerInput playerInput)
        {
            // A later join replaces this reference, so ReleasePlayer only ever affects the latest
            // player.
            PlayerInput = playerInput;

            Debug.Log($"[InputHandler] PlayerInput beigetreten in Szene '{playerInput.gameObject.scene.name}'.");

            // Der Spieler darf bei einem Szenenwechsel nie entladen werden
            Object.DontDestroyOnLoad(playerInput.gameObject);

            EnableDeviceSwitching();

            OnInputConnected?.Invoke();
        }

        public PlayerInput PlayerInput { get; private set; }

        public void ReleasePlayer()
        {
            if (PlayerInput == null)
            {
                return;
            }

            // Stopping first detaches the unpaired-device handler before the player it reads is
            // torn down.
            DisableDeviceSwitching();

            PlayerInput.user.UnpairDevicesAndRemoveUser();
            Object.Destroy(PlayerInput.gameObject);
            PlayerInput = null;
        }

        // Erlaubt das Umschalten des Eingabegeraets (z.B. Controller -> Tastatur) mitten im
        // Spiel. Der globale Hebel ist InputUser.listenForUnpairedDeviceActivity.
        private void EnableDeviceSwitching()
        {
            if (_deviceSwitchingActive)
            {
                return;
            }

            _deviceSwitchingActive = true;
            // The counter is shared by the whole input system, so it is incremented rather than
            // set, which leaves other listeners' requests intact.
            InputUser.listenForUnpairedDeviceActivity++;
            InputUser.onUnpairedDeviceUsed += OnUnpairedDeviceUsed;
        }

        private void DisableDeviceSwitching()
        {
            if (!_deviceSwitchingActive)
            {
                return;
            }

            _deviceSwitchingActive = false;
            InputUser.onUnpairedDeviceUsed -= OnUnpairedDeviceUsed;

            // Keeps the shared counter from going below zero if another caller already lowered it.
            if (InputUser.listenForUnpairedDeviceActivity > 0)
            {
                InputUser.listenForUnpairedDeviceActivity--;
            }
        }

        private void OnUnpairedDeviceUsed(InputControl control, InputEventPtr eventPtr)
        {
            // Only button presses count, so analog motion such as stick drift does not flip the
            // scheme.
            if (PlayerInput == null || control is not ButtonControl)
            {
                return;
            }

            var device = control.device;
            var actions = PlayerInput.actions;

            if (actions == null)
            {
                return;
            }

            // Das aktive Control Scheme am benutzten Geraet ausrichten. Die ungepaarten
            // und die bestehenden Geräte des Spielers werden mitgerechnet, sonst greift
            // z.B. Tastatur+Maus nicht.
            var devices = new List<InputDevice> { device };

            // The returned control list holds unmanaged memory and must be disposed.
            using (var unpaired = InputUser.GetUnpairedInputDevices())
            {
                foreach (var candidate in unpaired)
                {
                    if (candidate != device)
                    {
                        devices.Add(candidate);
                    }
                }
            }

            foreach (var current in PlayerInput.devices)
            {
                devices.Add(current);
            }

            // Example: a mouse click with the keyboard unpaired lets a keyboard-and-mouse scheme
            // match, which the mouse alone would not.
            var scheme = InputControlScheme.FindControlSchemeForDevices(devices, actions.controlSchemes, device);

            if (scheme == null)
            {
                return;
            }

            if (PlayerInput.currentControlScheme == scheme.Value.name)
            {
                return;
            }

            // Picks the scheme's required devices from the pool, including the pressed one; the
            // result must also be disposed.
            using (var match = scheme.Value.PickDevicesFrom(devices, device))
            {
                if (!match.isSuccessfulMatch)
                {
                    return;
                }

                // SwitchCurrentControlScheme takes an array, so the matched devices are copied out
                // before the match is freed.
                var matchedDevices = new List<InputDevice>();

                foreach (var matched in match.devices)
                {
                    matchedDevices.Add(matched);
                }

                PlayerInput.SwitchCurrentControlScheme(scheme.Value.name, matchedDevices.ToArray());

                Debug.Log($"[InputHandler] Eingabegeraet gewechselt zu '{device.displayName}' (Schema '{scheme.Value.name}', gepairt: {string.Join(", ", matchedDevices)}).");
            }
        }
    }
}
