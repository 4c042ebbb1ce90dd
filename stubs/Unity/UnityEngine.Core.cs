// Stand-in for the Unity engine (UnityEngine core: object model, player loop, runtime services): only the members the game calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Host;

namespace UnityEngine
{
    // ---------------- object model ----------------
    public class Object
    {
        internal bool _destroyed;
        public string name { get; set; }
        public HideFlags hideFlags { get; set; }
        public static implicit operator bool(Object exists) => exists is not null && !exists._destroyed;
        public static bool operator ==(Object x, Object y) => (bool)x || (bool)y ? ReferenceEquals(x, y) : true;
        public static bool operator !=(Object x, Object y) => !(x == y);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;
        public static T Instantiate<T>(T original) where T : Object => Cloner.Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Cloner.Clone(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => Cloner.Clone(original, parent, t => t.SetPositionAndRotation(position, rotation));
        public static void Destroy(Object obj) { if (obj) Engine.DestroyQueue.Add(obj); }
        public static void Destroy(Object obj, float t) { if (obj) Engine.Later(t, () => Destroy(obj)); }
        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // The root of any object is moved here; Unity only logs a warning for an object that
            // isn't a root and leaves it alone.
            if (go) go.transform.root.gameObject.MoveToScene(Engine.DontDestroyScene);
        }
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
        /// <summary>
        /// The sort mode is ignored, so results come in registration and component order even for
        /// InstanceID, which Unity sorts.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => Engine.AllObjects().Where(g => g.activeInHierarchy).SelectMany(g => g._components).OfType<T>().ToArray();
    }

    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Component : Object
    {
        internal GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (_gameObject != null && _gameObject.activeInHierarchy && Engine.Awoken.Contains(this))
                    Engine.Message(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && _gameObject != null && _gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine._stopped = true; }
        public void StopAllCoroutines() => Engine.StopCoroutines(this);
        public void Invoke(string methodName, float time) => Engine.Later(time, () => { if (this) Engine.Message(this, methodName); });
    }

    public class ScriptableObject : Object
    {
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal SceneManagement.Scene _scene;
        bool _activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            _scene = Engine.SceneForNewObjects;
            _components.Add(new RectTransform { _gameObject = this, name = name });
            Engine.Register(this);
        }
        public GameObject() : this("New Game Object") { }
        /// <summary>
        /// Every GameObject here starts with a RectTransform, so a test for RectTransform always
        /// passes; in Unity only UI objects carry one.
        /// </summary>
        public Transform transform => (Transform)_components[0];
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !_destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Any int is stored here; Unity accepts only layers 0 to 31.
        /// </summary>
        public int layer { get; set; }
        public SceneManagement.Scene scene => transform.root.gameObject._scene;
        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            var before = Engine.Hierarchy(this).Where(g => g.activeInHierarchy).ToList();
            _activeSelf = value;
            if (value) Engine.Activate(Engine.Hierarchy(this).Where(g => g.activeInHierarchy));
            else Engine.Deactivate(before);
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        internal Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return transform;
            var c = (Component)Activator.CreateInstance(type, true);
            c._gameObject = this;
            c.name = name;
            _components.Add(c);
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(req._type) == null) AddComponent(req._type);
            if (activeInHierarchy && !Engine.Loading) Engine.Activate(new[] { c });
            return c;
        }
        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();
        internal Component GetComponent(Type type) => _components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
            => Engine.Hierarchy(this).Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g._components).OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }

        internal void MoveToScene(SceneManagement.Scene target) { _scene = target; }
    }

    public class Transform : Component, IEnumerable
    {
        Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        internal Vector3 lossyScale => _parent == null ? localScale : MathX.Scale(_parent.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value.x, value.y, value.z); }
        public Transform parent { get => _parent; set => SetParent(value); }
        internal Transform root => _parent == null ? this : _parent.root;
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (_parent == parent) return;
            var pos = position; var rot = rotation;
            var wasActive = gameObject.activeInHierarchy;
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
            if (parent != null) gameObject._scene = parent.gameObject.scene;
            if (worldPositionStays) { position = pos; rotation = rot; }
            if (wasActive != gameObject.activeInHierarchy)
            {
                if (wasActive) Engine.Deactivate(Engine.Hierarchy(gameObject).Where(g => g.activeSelf));
                else Engine.Activate(Engine.Hierarchy(gameObject).Where(g => g.activeInHierarchy));
            }
        }
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            var q = Quaternion.Euler(eulers.x, eulers.y, eulers.z);
            if (relativeTo == Space.Self) localRotation = localRotation * q;
            else rotation = q * rotation;
        }
        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
        {
            rotation = Quaternion.AngleAxis(angle, relativeTo == Space.Self ? rotation * axis : axis) * rotation;
        }
        internal Vector3 TransformPoint(Vector3 p) => position + rotation * MathX.Scale(lossyScale, p);
        internal Vector3 InverseTransformPoint(Vector3 p)
        {
            var s = lossyScale;
            var l = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(s.x == 0 ? 0 : l.x / s.x, s.y == 0 ? 0 : l.y / s.y, s.z == 0 ? 0 : l.z / s.z);
        }
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        /// <summary>
        /// These are plain stored values: setting one never changes the others, whereas in Unity
        /// the offsets are derived from anchors, pivot and sizeDelta.
        /// </summary>
        public Vector2 pivot { get; set; }
    }

    public enum Space { World, Self }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal MonoBehaviour _owner;
        internal object _waitFor;
        internal bool _stopped, _done;
    }
    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float _seconds; public WaitForSeconds(float seconds) { _seconds = seconds; } }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> _predicate;
        public WaitUntil(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => !_predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        Action<AsyncOperation> _completed;
        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value(this); else _completed += value; }
            remove => _completed -= value;
        }
        public bool allowSceneActivation { get; set; } = true;
        public bool isDone { get; private set; }
        internal void Complete() { isDone = true; var c = _completed; _completed = null; c?.Invoke(this); }
    }

    // Unity 2023.1+: `await asyncOperation` (a UnityWebRequest's operation has its own awaiter, in UnityEngine.Networking).
    public static class AsyncOperationAwaitableExtensions
    {
        public static AsyncOperationAwaiter GetAwaiter(this AsyncOperation op) => new AsyncOperationAwaiter(op);
    }
    public readonly struct AsyncOperationAwaiter : INotifyCompletion
    {
        readonly AsyncOperation _op;
        public AsyncOperationAwaiter(AsyncOperation op) { _op = op; }
        public bool IsCompleted => _op.isDone;
        public void GetResult() { }
        public void OnCompleted(Action continuation) => _op.completed += _ => continuation();
    }

    // ---------------- runtime services ----------------
    public static class Debug
    {
        public static void Log(object message) => Engine.Log("", message);
        public static void LogWarning(object message) => Engine.Log("Warning: ", message);
        public static void LogWarning(object message, Object context) => Engine.Log("Warning: ", message);
        public static void LogError(object message) => Engine.Log("Error: ", message);
        public static void LogException(Exception exception) => Engine.Log("Exception: ", exception);
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        /// <summary>
        /// There is no time scale here, so the unscaled values equal the scaled ones; in Unity
        /// deltaTime is multiplied by Time.timeScale.
        /// </summary>
        public static float unscaledDeltaTime => deltaTime;
        public static float unscaledTime => time;
        public static float time { get; internal set; }
        public static float timeSinceLevelLoad => time - Engine.LevelLoadTime;
    }

    public static class Application
    {
        internal static string _persistentDataPath;
        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        public static string persistentDataPath => _persistentDataPath ??= Environment.GetEnvironmentVariable("ELBEVO_DATA_PATH")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "unity3d", "Elbevo");
        public static bool isPlaying => !Engine.EditMode;
        /// <summary>
        /// Fixed here; Unity returns the version set in the player settings.
        /// </summary>
        public static string version => "1.0";
        /// <summary>
        /// Always English here, whatever the machine's language, unlike Unity.
        /// </summary>
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        /// <summary>
        /// Only logs the URL; Unity opens it in the system browser.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);
        public static void Quit() => Engine.QuitRequested = true;
        public static bool CanStreamedLevelBeLoaded(string levelName) => Engine.SceneBuilders.ContainsKey(levelName);
    }

    public enum SystemLanguage { Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch, English, Estonian, Faroese, Finnish, French, German, Greek, Hebrew, Hungarian, Icelandic, Indonesian, Italian, Japanese, Korean, Latvian, Lithuanian, Norwegian, Polish, Portuguese, Romanian, Russian, SerboCroatian, Slovak, Slovenian, Spanish, Swedish, Thai, Turkish, Ukrainian, Vietnamese, ChineseSimplified, ChineseTraditional, Unknown }

    // Kept in a file under Application.persistentDataPath, written by Save() (and when the host ends).
    public static class PlayerPrefs
    {
        static Dictionary<string, object> _values;
        static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.json");
        static Dictionary<string, object> Values => _values ??= File.Exists(FilePath)
            ? Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(FilePath))
            : new Dictionary<string, object>();
        /// <summary>
        /// A stored value of another type is converted with Convert.ChangeType, which may throw;
        /// Unity returns defaultValue when the key holds another type.
        /// </summary>
        static T Get<T>(string key, T defaultValue) => Values.TryGetValue(key, out var v) && v != null ? (T)Convert.ChangeType(v, typeof(T)) : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Get(key, defaultValue);
        public static void SetString(string key, string value) => Values[key] = value;
        public static int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
        public static void SetInt(string key, int value) => Values[key] = value;
        public static float GetFloat(string key, float defaultValue = 0f) => Get(key, defaultValue);
        public static void SetFloat(string key, float value) => Values[key] = value;
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void Save()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(FilePath, Newtonsoft.Json.JsonConvert.SerializeObject(Values));
        }
        internal static void Reload() => _values = null;
    }

    // Loads from the Resources folder next to the program: TextAsset from <path>.txt, ScriptableObject from <path>.json
    // with its serialized fields; other objects (prefabs) are registered by the host.
    public static class Resources
    {
        internal static readonly Dictionary<string, Object> _registered = new Dictionary<string, Object>();
        public static T Load<T>(string path) where T : Object
        {
            if (_registered.TryGetValue(path, out var o)) return o as T;
            var file = Path.Combine(AppContext.BaseDirectory, "Resources", path);
            if (typeof(T).IsAssignableFrom(typeof(TextAsset)) && File.Exists(file + ".txt"))
                return new TextAsset(File.ReadAllText(file + ".txt")) { name = Path.GetFileName(path) } as T;
            if (typeof(ScriptableObject).IsAssignableFrom(typeof(T)) && File.Exists(file + ".json"))
                return (T)(_registered[path] = Serialized.Read<T>(File.ReadAllText(file + ".json")));
            return null;
        }
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed 1920 by 1080 here, unlike Unity, which reports the real window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
        public static bool fullScreen { get; set; }
    }

    public static class QualitySettings
    {
        static int _level = 2;
        public static int GetQualityLevel() => _level;
        // Each level brings its own vSync setting, as Unity's default levels do: the lowest doesn't sync.
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) { _level = index; vSyncCount = index == 0 ? 0 : 1; }
        public static string[] names { get; } = { "Low", "Medium", "High" };
        public static int vSyncCount { get; set; } = 1;
    }

    public static class Random
    {
        static readonly System.Random _random = new System.Random();
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)_random.NextDouble() * (maxInclusive - minInclusive);
        /// <summary>
        /// Normalizing a point from the cube is not uniform over the sphere as Unity's onUnitSphere
        /// is.
        /// </summary>
        public static Vector3 onUnitSphere => Vector3.Normalize(new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)));
    }

    public static class Physics
    {
        // Colliders count as points at their transform.
        public static Collider[] OverlapSphere(Vector3 position, float radius)
            => Object.FindObjectsByType<Collider>(FindObjectsSortMode.None).Where(c => Vector3.Distance(c.transform.position, position) <= radius).ToArray();
    }

    // Keeps what the scene view's last repaint drew (a sphere's size is its radius on each axis, a line's is its extent).
    public static class Gizmos
    {
        internal static readonly List<(string kind, Color color, Vector3 position, Vector3 size)> _drawn = new List<(string, Color, Vector3, Vector3)>();
        public static IReadOnlyList<(string kind, Color color, Vector3 position, Vector3 size)> drawn => _drawn;
        public static Color color { get; set; }
        public static void DrawWireSphere(Vector3 center, float radius) => _drawn.Add(("WireSphere", color, center, new Vector3(radius, radius, radius)));
        public static void DrawWireCube(Vector3 center, Vector3 size) => _drawn.Add(("WireCube", color, center, size));
        public static void DrawLine(Vector3 from, Vector3 to) => _drawn.Add(("Line", color, from, to - from));
    }

    // ---------------- attributes ----------------
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    /// <summary>
    /// These attributes discard their arguments and have no effect here, whereas Unity's inspector
    /// uses them for display.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public class PropertyAttribute : Attribute { }
    public sealed class TooltipAttribute : PropertyAttribute { public TooltipAttribute(string tooltip) { } }
    public class HeaderAttribute : PropertyAttribute { public HeaderAttribute(string header) { } }
    public sealed class RangeAttribute : PropertyAttribute { public RangeAttribute(float min, float max) { } }
    public sealed class ColorUsageAttribute : PropertyAttribute { public ColorUsageAttribute(bool showAlpha, bool hdr) { } }
    public sealed class TextAreaAttribute : PropertyAttribute { }
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)] public sealed class ContextMenu : Attribute { public ContextMenu(string itemName) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class CreateAssetMenuAttribute : Attribute { public string menuName { get; set; } public string fileName { get; set; } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponent : Attribute { internal readonly Type _type; public RequireComponent(Type requiredComponent) { _type = requiredComponent; } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteAlways : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public class DefaultExecutionOrder : Attribute { internal readonly int _order; public DefaultExecutionOrder(int order) { _order = order; } }
    [AttributeUsage(AttributeTargets.Method)] public class RuntimeInitializeOnLoadMethodAttribute : Attribute { internal readonly RuntimeInitializeLoadType _loadType; public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { _loadType = loadType; } }
    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }
}
