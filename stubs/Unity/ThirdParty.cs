// Stand-in for Unity's Input System and Cinemachine 3 packages: only the members the game calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public class InputControl { public InputDevice device => default; public string displayName => default; }
    public abstract class InputControl<TValue> : InputControl where TValue : struct { public TValue ReadValue() => default; }
    public class InputDevice : InputControl { }
    public class Pointer : InputDevice { public Controls.Vector2Control position => default; }
    public class Mouse : Pointer { public static Mouse current => default; }

    public class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions { get; set; }
        public Users.InputUser user => default;
        public Utilities.ReadOnlyArray<InputDevice> devices => default;
        public string currentControlScheme => default;
        public bool SwitchCurrentControlScheme(string controlScheme, params InputDevice[] devices) => default;
    }
    public class PlayerInputManager : MonoBehaviour
    {
        public void EnableJoining() { }
        public void DisableJoining() { }
        public event Action<PlayerInput> onPlayerJoined;
    }

    public class InputActionAsset : ScriptableObject
    {
        public Utilities.ReadOnlyArray<InputControlScheme> controlSchemes => default;
        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false) => default;
        public InputAction this[string actionNameOrId] => default;
    }
    public sealed class InputActionMap { public void Enable() { } }
    public sealed class InputAction
    {
        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;
        public TValue ReadValue<TValue>() where TValue : struct => default;
        public struct CallbackContext { }
    }

    public struct InputControlScheme
    {
        public string name => default;
        public static InputControlScheme? FindControlSchemeForDevices<TDevices, TSchemes>(TDevices devices, TSchemes schemes, InputDevice mustIncludeDevice = null, bool allowUnsuccesfulMatch = false)
            where TDevices : IReadOnlyList<InputDevice> where TSchemes : IEnumerable<InputControlScheme> => default;
        public MatchResult PickDevicesFrom<TDevices>(TDevices devices, InputDevice favorDevice = null) where TDevices : IReadOnlyList<InputDevice> => default;
        public struct MatchResult : IDisposable
        {
            public bool isSuccessfulMatch => default;
            public Utilities.InputControlList<InputDevice> devices => default;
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
    public struct InputUser
    {
        public void UnpairDevicesAndRemoveUser() { }
        public static int listenForUnpairedDeviceActivity { get; set; }
        public static event Action<InputControl, LowLevel.InputEventPtr> onUnpairedDeviceUsed;
        public static Utilities.InputControlList<InputDevice> GetUnpairedInputDevices() => default;
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        public TValue this[int index] => default;
        public int Count => default;
        public IEnumerator<TValue> GetEnumerator() => default;
        IEnumerator IEnumerable.GetEnumerator() => default;
    }
    public struct InputControlList<TControl> : IList<TControl>, IReadOnlyList<TControl>, IDisposable where TControl : InputControl
    {
        public TControl this[int index] { get => default; set { } }
        public int Count => default;
        public bool IsReadOnly => default;
        public void Add(TControl item) { }
        public void Clear() { }
        public bool Contains(TControl item) => default;
        public void CopyTo(TControl[] array, int arrayIndex) { }
        public int IndexOf(TControl item) => default;
        public void Insert(int index, TControl item) { }
        public bool Remove(TControl item) => default;
        public void RemoveAt(int index) { }
        public IEnumerator<TControl> GetEnumerator() => default;
        IEnumerator IEnumerable.GetEnumerator() => default;
        public void Dispose() { }
    }
}

namespace Unity.Cinemachine
{
    using UnityEngine;
    public abstract class CinemachineVirtualCameraBase : MonoBehaviour { public PrioritySettings Priority { get; set; } }
    public struct PrioritySettings { public static implicit operator PrioritySettings(int value) => default; }
    public sealed class CinemachineCamera : CinemachineVirtualCameraBase { public CameraTarget Target { get; set; } }
    public struct CameraTarget { public Transform TrackingTarget { get; set; } }
    public static class CinemachineCore { public enum Stage { Body, Aim, Noise, Finalize } }
    public class CinemachineImpulseDefinition { public float ImpulseDuration { get; set; } }
    public class CinemachineImpulseSource : MonoBehaviour
    {
        public CinemachineImpulseDefinition ImpulseDefinition { get; set; }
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

