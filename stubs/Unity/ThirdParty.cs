// Stand-in for Unity's Input System and Cinemachine 3 packages: only the members the game calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    using System.Linq;
    using Newtonsoft.Json.Linq;

    public class InputControl
    {
        internal string _layout;
        internal InputDevice _device;
        public InputDevice device => _device ?? this as InputDevice;
        public string displayName => _layout;
        public override string ToString() => _layout;
    }
    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        internal TValue _value;
        public TValue ReadValue() => _value;
    }
    public class InputDevice : InputControl
    {
        internal static readonly InputDevice Keyboard = new InputDevice { _layout = "Keyboard" };
    }
    public class Pointer : InputDevice { public Controls.Vector2Control position { get; } = new Controls.Vector2Control(); }
    public class Mouse : Pointer { public static Mouse current { get; } = new Mouse { _layout = "Mouse" }; }

    public class PlayerInput : MonoBehaviour
    {
        internal InputDevice[] _devices = System.Array.Empty<InputDevice>();
        public InputActionAsset actions { get; set; }
        /// <summary>
        /// The player's user here is always the default InputUser, whereas the Input System's
        /// PlayerInput returns the user its devices are paired to.
        /// </summary>
        public Users.InputUser user => default;
        public Utilities.ReadOnlyArray<InputDevice> devices => new Utilities.ReadOnlyArray<InputDevice>(_devices);
        public string currentControlScheme { get; private set; }
        /// <summary>
        /// The scheme and devices are stored and true is returned without checking that the devices
        /// fit the scheme; the Input System's PlayerInput returns false when they don't.
        /// </summary>
        public bool SwitchCurrentControlScheme(string controlScheme, params InputDevice[] devices)
        {
            currentControlScheme = controlScheme;
            _devices = devices;
            return true;
        }
    }
    public class PlayerInputManager : MonoBehaviour
    {
        public GameObject playerPrefab { get; set; }
        public bool joiningEnabled { get; private set; }
        public void EnableJoining() => joiningEnabled = true;
        public void DisableJoining() => joiningEnabled = false;
        public event Action<PlayerInput> onPlayerJoined;

        /// <summary>Joins the player on the pressed device, with the first control scheme that has it.</summary>
        internal void Join(InputDevice device)
        {
            var player = Object.Instantiate(playerPrefab).GetComponent<PlayerInput>();
            var scheme = player.actions?.controlSchemes.FirstOrDefault(s => s._devices.Contains(device._layout)) ?? default;
            player.SwitchCurrentControlScheme(scheme.name, scheme._devices.Select(Devices.Find).ToArray());
            onPlayerJoined?.Invoke(player);
        }
    }

    /// <summary>The machine's devices: a keyboard with mouse and a gamepad; a device is paired while a player holds it.</summary>
    internal static class Devices
    {
        public static readonly InputDevice[] All = { InputDevice.Keyboard, Mouse.current, new InputDevice { _layout = "Gamepad" } };
        public static InputDevice Find(string layout) => All.First(d => string.Equals(d._layout, layout, StringComparison.OrdinalIgnoreCase));
        public static IEnumerable<InputDevice> Unpaired => All.Except(Object.FindObjectsByType<PlayerInput>(FindObjectsSortMode.None).SelectMany(p => p._devices));
    }

    public class InputActionAsset : ScriptableObject
    {
        internal readonly List<InputActionMap> _maps = new List<InputActionMap>();
        internal InputControlScheme[] _schemes = System.Array.Empty<InputControlScheme>();
        public Utilities.ReadOnlyArray<InputControlScheme> controlSchemes => new Utilities.ReadOnlyArray<InputControlScheme>(_schemes);
        /// <summary>
        /// Only an exact, case-sensitive map name matches here, while the Input System also accepts
        /// a map's id and ignores case.
        /// </summary>
        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
            => _maps.FirstOrDefault(m => m._name == nameOrId) ?? (throwIfNotFound ? throw new ArgumentException(nameOrId) : null);
        /// <summary>
        /// Only an exact, case-sensitive action name matches here, while the Input System also
        /// accepts "map/action" paths and ids and ignores case.
        /// </summary>
        public InputAction this[string actionNameOrId]
            => _maps.SelectMany(m => m._actions).FirstOrDefault(a => a._name == actionNameOrId) ?? throw new KeyNotFoundException(actionNameOrId);

        /// <summary>Reads a .inputactions file: its maps with their actions, and its control schemes.</summary>
        public static InputActionAsset FromJson(string json)
        {
            var o = JObject.Parse(json);
            var asset = new InputActionAsset { name = (string)o["name"] };
            foreach (var m in o["maps"] ?? new JArray())
            {
                var map = new InputActionMap { _name = (string)m["name"] };
                foreach (var a in m["actions"] ?? new JArray())
                    map._actions.Add(new InputAction { _name = (string)a["name"], _map = map });
                asset._maps.Add(map);
            }
            asset._schemes = (o["controlSchemes"] ?? new JArray()).Select(s => new InputControlScheme
            {
                _name = (string)s["name"],
                _devices = (s["devices"] ?? new JArray()).Select(d => ((string)d["devicePath"]).Trim('<', '>')).ToArray()
            }).ToArray();
            return asset;
        }
    }
    public sealed class InputActionMap
    {
        internal string _name;
        internal bool _enabled;
        internal readonly List<InputAction> _actions = new List<InputAction>();
        public void Enable() => _enabled = true;
    }
    public sealed class InputAction
    {
        internal string _name;
        internal InputActionMap _map;
        internal object _value;
        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;
        /// <summary>
        /// A value of another type gives default here, and a float is widened to a Vector2 on x;
        /// the Input System throws when the requested type doesn't match the control's value type.
        /// </summary>
        public TValue ReadValue<TValue>() where TValue : struct
            => _value is TValue v ? v : _value is float f && typeof(TValue) == typeof(Vector2) ? (TValue)(object)new Vector2(f, 0) : default;
        /// <summary>
        /// The context is empty, so handlers get no action, control or value from it, unlike the
        /// Input System's CallbackContext.
        /// </summary>
        public struct CallbackContext { }

        /// <summary>Sets the action's value as a device would; a non-zero value starts and performs it, zero cancels it.</summary>
        internal void Feed(object value)
        {
            var active = value switch { float f => f != 0, Vector2 v => v.x != 0 || v.y != 0, _ => false };
            _value = value;
            if (!_map._enabled) return;
            if (active) { started?.Invoke(default); performed?.Invoke(default); }
            else canceled?.Invoke(default);
        }
    }

    public struct InputControlScheme
    {
        internal string _name;
        internal string[] _devices;
        public string name => _name;
        public static InputControlScheme? FindControlSchemeForDevices<TDevices, TSchemes>(TDevices devices, TSchemes schemes, InputDevice mustIncludeDevice = null, bool allowUnsuccesfulMatch = false)
            where TDevices : IReadOnlyList<InputDevice> where TSchemes : IEnumerable<InputControlScheme>
        {
            foreach (var s in schemes)
                if (s._devices.All(d => devices.Any(x => x._layout == d)) && (mustIncludeDevice == null || s._devices.Contains(mustIncludeDevice._layout)))
                    return s;
            return null;
        }
        public MatchResult PickDevicesFrom<TDevices>(TDevices devices, InputDevice favorDevice = null) where TDevices : IReadOnlyList<InputDevice>
        {
            var list = new Utilities.InputControlList<InputDevice>();
            foreach (var d in devices.Distinct()) if (_devices.Contains(d._layout)) list.Add(d);
            return new MatchResult { _devices = list, _ok = _devices.All(d => list.Any(x => x._layout == d)) };
        }
        public struct MatchResult : IDisposable
        {
            internal Utilities.InputControlList<InputDevice> _devices;
            internal bool _ok;
            public bool isSuccessfulMatch => _ok;
            public Utilities.InputControlList<InputDevice> devices => _devices;
            public void Dispose() { }
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float> { }
    public class ButtonControl : AxisControl { }
    public class Vector2Control : InputControl<Vector2> { }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public struct InputEventPtr { }
}

namespace UnityEngine.InputSystem.Users
{
    using System.Linq;

    public struct InputUser
    {
        /// <summary>
        /// The body is empty: devices stay paired here through PlayerInput, while the Input System
        /// unpairs them and removes the user.
        /// </summary>
        public void UnpairDevicesAndRemoveUser() { }
        public static int listenForUnpairedDeviceActivity { get; set; }
        public static event Action<InputControl, LowLevel.InputEventPtr> onUnpairedDeviceUsed;
        public static Utilities.InputControlList<InputDevice> GetUnpairedInputDevices()
        {
            var list = new Utilities.InputControlList<InputDevice>();
            foreach (var d in Devices.Unpaired) list.Add(d);
            return list;
        }
        internal static void Used(InputControl control)
        {
            if (listenForUnpairedDeviceActivity > 0 && Devices.Unpaired.Contains(control.device)) onUnpairedDeviceUsed?.Invoke(control, default);
        }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] _items;
        public ReadOnlyArray(TValue[] items) { _items = items; }
        public TValue this[int index] => _items[index];
        public int Count => _items?.Length ?? 0;
        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(_items ?? System.Array.Empty<TValue>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public struct InputControlList<TControl> : IList<TControl>, IReadOnlyList<TControl>, IDisposable where TControl : InputControl
    {
        List<TControl> _list;
        List<TControl> L => _list ??= new List<TControl>();
        public TControl this[int index] { get => L[index]; set => L[index] = value; }
        public int Count => L.Count;
        public bool IsReadOnly => false;
        public void Add(TControl item) => L.Add(item);
        public void Clear() => L.Clear();
        public bool Contains(TControl item) => L.Contains(item);
        public void CopyTo(TControl[] array, int arrayIndex) => L.CopyTo(array, arrayIndex);
        public int IndexOf(TControl item) => L.IndexOf(item);
        public void Insert(int index, TControl item) => L.Insert(index, item);
        public bool Remove(TControl item) => L.Remove(item);
        public void RemoveAt(int index) => L.RemoveAt(index);
        public IEnumerator<TControl> GetEnumerator() => L.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }
}

namespace UnityEngine.Host
{
    using System.Linq;
    using UnityEngine.InputSystem;
    using UnityEngine.InputSystem.Controls;
    using UnityEngine.InputSystem.Users;

    /// <summary>The host's input on a named device (the keyboard by default): a press joins the player while joining is
    /// enabled, otherwise it drives the player's actions if the player holds the device, after telling the users of its use.</summary>
    public static class InputHost
    {
        static PlayerInput Player => Object.FindFirstObjectByType<PlayerInput>();

        public static void Press(string action, string device = null)
        {
            var manager = Object.FindObjectsByType<PlayerInputManager>(FindObjectsSortMode.None).FirstOrDefault(m => m.joiningEnabled);
            if (manager && !Player) { manager.Join(Devices.Find(device ?? "Keyboard")); return; }
            Hold(action, 1f, device);
            Release(action, device);
        }

        public static void Hold(string action, object value, string device = null)
        {
            var used = Devices.Find(device ?? "Keyboard");
            // A button or stick of the device; letting go is no use of it.
            if (value is not (0f or Vector2 { x: 0, y: 0 })) InputUser.Used(value is Vector2 ? new Vector2Control { _device = used } : new ButtonControl { _device = used });
            if (Player && Player._devices.Contains(used)) Player.actions?[action].Feed(value);
        }

        public static void Release(string action, string device = null) => Hold(action, 0f, device);
        public static void PointAt(float x, float y) => Mouse.current.position._value = new Vector2(x, y);
    }
}

namespace Unity.Cinemachine
{
    using UnityEngine;
    public abstract class CinemachineVirtualCameraBase : MonoBehaviour { public PrioritySettings Priority { get; set; } }
    public struct PrioritySettings { public int Value { get; set; } public static implicit operator PrioritySettings(int value) => new PrioritySettings { Value = value }; }
    public sealed class CinemachineCamera : CinemachineVirtualCameraBase { public CameraTarget Target { get; set; } }
    public struct CameraTarget { public Transform TrackingTarget { get; set; } }
    public static class CinemachineCore { public enum Stage { Body, Aim, Noise, Finalize } }
    public class CinemachineImpulseDefinition { public float ImpulseDuration { get; set; } }
    public class CinemachineImpulseSource : MonoBehaviour
    {
        public CinemachineImpulseDefinition ImpulseDefinition { get; set; } = new CinemachineImpulseDefinition();
        /// <summary>
        /// The body is empty, so no impulse reaches any listener, unlike Cinemachine, which emits a
        /// signal scaled by the force.
        /// </summary>
        public void GenerateImpulseWithForce(float force) { }
    }
    public class CinemachineImpulseListener : MonoBehaviour
    {
        public CinemachineCore.Stage ApplyAfter { get; set; }
        public int ChannelMask { get; set; }
        public float Gain { get; set; }
        public bool UseCameraSpace { get; set; }
        public SignalCombinationModes SignalCombinationMode { get; set; }
        public ImpulseReaction ReactionSettings { get; set; }
        public enum SignalCombinationModes { Additive, UseLargest }
        public struct ImpulseReaction
        {
            public float AmplitudeGain { get; set; }
            public float FrequencyGain { get; set; }
            public float Duration { get; set; }
        }
    }
}

