// Stand-in for the Unity engine's runtime (the part a built player runs): objects and scenes, the player loop,
// coroutines, the main-thread SynchronizationContext and serialized-field handling; also the editor's edit mode, as far as
// the client's editor-only scripts use it. The host program drives it.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine.Host
{
    public static class Engine
    {
        internal sealed class SceneData { public int Handle; public string Name, Path; public bool IsLoaded; }

        public static readonly Dictionary<string, Action> SceneBuilders = new Dictionary<string, Action>();
        /// <summary>Called for each scene once its objects are built, before their Awake (Reflex's scene scope injects here).</summary>
        public static Action<Scene> SceneBuilt;
        /// <summary>Called before a scene's objects are destroyed on unload.</summary>
        public static Action<Scene> SceneUnloading;
        public static Action<string> LogHandler = Console.WriteLine;
        public static bool QuitRequested;
        /// <summary>The editor's edit mode, switched on by the host before it opens a scene: Application.isPlaying is false,
        /// only [ExecuteAlways] scripts get life-cycle messages, each frame is a scene-view repaint (OnDrawGizmos).</summary>
        public static bool EditMode;

        internal static readonly List<SceneData> _scenes = new List<SceneData>();
        internal static readonly List<GameObject> _objects = new List<GameObject>();
        internal static readonly HashSet<Component> Awoken = new HashSet<Component>();
        static readonly HashSet<Component> _started = new HashSet<Component>();
        static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        static readonly List<(float at, Action action)> _timers = new List<(float, Action)>();
        internal static readonly List<Object> DestroyQueue = new List<Object>();
        static readonly List<(AsyncOperation op, Action work)> _pending = new List<(AsyncOperation, Action)>();
        static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();
        static int _nextHandle = 1, _activeScene;
        static Scene _building;
        internal static bool Loading;
        internal static float LevelLoadTime;
        public static readonly MainThreadContext Context = new MainThreadContext();

        internal static Scene DontDestroyScene => ToScene(_scenes.FirstOrDefault(s => s.Name == "DontDestroyOnLoad") ?? NewScene("DontDestroyOnLoad", "DontDestroyOnLoad"));
        internal static Scene SceneForNewObjects => _building.handle != 0 ? _building : SceneManager.GetActiveScene();
        internal static Scene ToScene(SceneData d) => new Scene(d?.Handle ?? 0);
        internal static SceneData Find(int handle) => _scenes.FirstOrDefault(s => s.Handle == handle);

        static SceneData NewScene(string name, string path)
        {
            var d = new SceneData { Handle = _nextHandle++, Name = name, Path = path, IsLoaded = true };
            _scenes.Add(d);
            return d;
        }

        /// <summary>Installs the main-thread context and runs the [RuntimeInitializeOnLoadMethod(BeforeSceneLoad)] hooks.</summary>
        public static void Start(params Assembly[] assemblies)
        {
            SynchronizationContext.SetSynchronizationContext(Context);
            Context.MainThread = Thread.CurrentThread;
            // This loop runs only BeforeSceneLoad hooks. Unity also calls methods marked with the
            // other RuntimeInitializeLoadType values, including the default AfterSceneLoad, at
            // their own points during startup.
            foreach (var m in assemblies.SelectMany(a => a.GetTypes()).SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)))
                if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is { } a && a._loadType == RuntimeInitializeLoadType.BeforeSceneLoad)
                    m.Invoke(null, null);
        }

        /// <summary>Forgets every object and scene (between tests).</summary>
        public static void Reset()
        {
            foreach (var o in _objects) { o._destroyed = true; o._components.ForEach(c => c._destroyed = true); }
            _scenes.Clear(); _objects.Clear(); Awoken.Clear(); _started.Clear(); _coroutines.Clear(); _timers.Clear();
            DestroyQueue.Clear(); _pending.Clear(); Resources._registered.Clear(); PlayerPrefs.Reload();
            _activeScene = 0; _building = default; Loading = false; QuitRequested = false; Time.time = 0; LevelLoadTime = 0;
            EditMode = false; Gizmos._drawn.Clear();
        }

        /// <summary>Makes a prefab: an object outside every scene that is never awoken, only instantiated.</summary>
        public static GameObject Prefab(string name, Action<GameObject> build)
        {
            var previous = _building; var wasLoading = Loading;
            _building = new Scene(-1); Loading = true;
            try { var go = new GameObject(name); build(go); return go; }
            finally { _building = previous; Loading = wasLoading; }
        }

        public static void RegisterResource(string path, Object obj) => Resources._registered[path] = obj;
        public static void SetPersistentDataPath(string path) { Application._persistentDataPath = path; PlayerPrefs.Reload(); }

        internal static void Register(GameObject go) => _objects.Add(go);
        public static IEnumerable<GameObject> AllObjects() => _objects.Where(o => o && Find(o.scene.handle)?.IsLoaded == true).ToList();
        internal static IEnumerable<GameObject> Hierarchy(GameObject root)
        {
            yield return root;
            foreach (var c in root.transform._children.ToList())
                foreach (var g in Hierarchy(c.gameObject)) yield return g;
        }

        internal static void Log(string prefix, object message) => LogHandler?.Invoke(prefix + message);

        // ---- scenes ----
        public static Scene LoadScene(string name, LoadSceneMode mode)
        {
            if (!SceneBuilders.TryGetValue(name, out var build))
            {
                Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been added to the build settings");
                return default;
            }
            if (mode == LoadSceneMode.Single)
                foreach (var s in _scenes.Where(s => s.IsLoaded && s.Name != "DontDestroyOnLoad").ToList()) Unload(ToScene(s));
            var scene = ToScene(NewScene(System.IO.Path.GetFileNameWithoutExtension(name), name));
            if (_activeScene == 0 || mode == LoadSceneMode.Single) { _activeScene = scene.handle; LevelLoadTime = Time.time; }
            var previous = _building; var wasLoading = Loading;
            _building = scene; Loading = true;
            try { build(); }
            finally { _building = previous; Loading = wasLoading; }
            SceneBuilt?.Invoke(scene);
            // The editor validates each component of a scene it opens.
            if (EditMode) foreach (var c in _objects.Where(o => o.scene == scene).SelectMany(o => o._components).ToList()) Message(c, "OnValidate");
            if (!Loading) Activate(_objects.Where(o => o.scene == scene && o.activeInHierarchy).ToList());
            return scene;
        }

        internal static AsyncOperation Async(Action work)
        {
            var op = new AsyncOperation();
            _pending.Add((op, work));
            return op;
        }

        public static void Unload(Scene scene)
        {
            var d = Find(scene.handle);
            if (d == null || !d.IsLoaded) return;
            SceneUnloading?.Invoke(scene);
            foreach (var go in _objects.Where(o => o && o.transform.parent == null && o.scene == scene).ToList()) DestroyNow(go);
            d.IsLoaded = false;
            _scenes.Remove(d);
            if (_activeScene == d.Handle) _activeScene = _scenes.FirstOrDefault(s => s.IsLoaded && s.Name != "DontDestroyOnLoad")?.Handle ?? 0;
        }

        internal static int ActiveScene { get => _activeScene; set => _activeScene = value; }

        // ---- life cycle ----
        static int Order(Component c) => c.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?._order ?? 0;

        internal static void Activate(IEnumerable<GameObject> objects) => Activate(objects.SelectMany(g => g._components).ToList());

        internal static void Activate(IEnumerable<Component> components)
        {
            if (Loading) return;
            foreach (var c in components.OrderBy(Order).ToList())
            {
                if (!c || !c.gameObject.activeInHierarchy) continue;
                if (Awoken.Add(c))
                {
                    InitSerialized(c);
                    Message(c, "Awake");
                }
                if (c && c is Behaviour b && b.enabled && c.gameObject.activeInHierarchy) Message(c, "OnEnable");
            }
        }

        internal static void Deactivate(IEnumerable<GameObject> objects)
        {
            foreach (var c in objects.SelectMany(g => g._components).ToList())
            {
                if (c is Behaviour b && b.enabled && Awoken.Contains(c)) Message(c, "OnDisable");
                if (c is MonoBehaviour m) StopCoroutines(m);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                var all = Hierarchy(go).ToList();
                if (go.activeInHierarchy) Deactivate(all.Where(g => g.activeInHierarchy));
                foreach (var c in all.SelectMany(g => g._components).ToList())
                {
                    if (Awoken.Remove(c)) Message(c, "OnDestroy");
                    c._destroyed = true;
                }
                go.transform.parent?._children.Remove(go.transform);
                foreach (var g in all) { g._destroyed = true; _objects.Remove(g); }
            }
            else if (obj is Component c)
            {
                // Destroying a Transform destroys its whole GameObject here. Unity refuses the
                // call and logs an error telling the caller to destroy the GameObject instead.
                if (c is Transform) { DestroyNow(c.gameObject); return; }
                if (c is Behaviour b && b.enabled && c.gameObject.activeInHierarchy && Awoken.Contains(c)) Message(c, "OnDisable");
                if (Awoken.Remove(c)) Message(c, "OnDestroy");
                c.gameObject._components.Remove(c);
                c._destroyed = true;
            }
            else obj._destroyed = true;
        }

        // Unity's serializer never leaves a serialized UnityEvent null.
        static void InitSerialized(Component c)
        {
            foreach (var f in Serialized.Fields(c.GetType()))
                if (typeof(UnityEventBase).IsAssignableFrom(f.FieldType) && f.GetValue(c) == null)
                    f.SetValue(c, Activator.CreateInstance(f.FieldType));
        }

        static readonly string[] LifeCycle = { "Awake", "OnEnable", "Start", "Update", "LateUpdate", "OnDisable", "OnDestroy" };

        internal static void Message(object target, string name)
        {
            if (EditMode && Array.IndexOf(LifeCycle, name) >= 0 && !target.GetType().IsDefined(typeof(ExecuteAlways), true)) return;
            var key = (target.GetType(), name);
            if (!_methods.TryGetValue(key, out var m))
            {
                for (var t = target.GetType(); t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                _methods[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        // ---- coroutines and timers ----
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { _owner = owner };
            co._stack.Push(routine);
            Step(co);
            if (!co._done) _coroutines.Add(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var co in _coroutines.Where(c => c._owner == owner)) co._stopped = true;
        }

        internal static void Later(float seconds, Action action) => _timers.Add((Time.time + seconds, action));

        static bool Waiting(object w) => w switch
        {
            WaitForSeconds s => Time.time < s._seconds,
            CustomYieldInstruction y => y.keepWaiting,
            Coroutine c => !c._done,
            AsyncOperation a => !a.isDone,
            _ => false
        };

        static void Step(Coroutine co)
        {
            while (co._stack.Count > 0 && !co._stopped)
            {
                var top = co._stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co._done = true; return; }
                if (!more) { co._stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator nested && y is not CustomYieldInstruction) { co._stack.Push(nested); continue; }
                co._waitFor = y is WaitForSeconds w ? new WaitForSeconds(Time.time + w._seconds) : y;
                return;
            }
            co._done = true;
        }

        // ---- the frame ----
        /// <summary>One frame of the player loop: Start, Update, coroutines, timers, LateUpdate, then destroys and scene loads.</summary>
        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Context.Drain();
            foreach (var c in Live().Where(c => !_started.Contains(c)).ToList())
                if (Alive(c)) { _started.Add(c); Message(c, "Start"); }
            // In edit mode this calls Update on [ExecuteAlways] scripts every frame. The editor
            // calls it only when something in the scene changes.
            foreach (var c in Live().ToList()) if (Alive(c)) Message(c, "Update");
            foreach (var co in _coroutines.ToList())
            {
                if (co._stopped || !co._owner || !co._owner.gameObject.activeInHierarchy) { co._done = true; continue; }
                if (!Waiting(co._waitFor)) Step(co);
            }
            _coroutines.RemoveAll(c => c._done || c._stopped);
            foreach (var t in _timers.Where(t => t.at <= Time.time).ToList()) { _timers.Remove(t); t.action(); }
            foreach (var c in Live().ToList()) if (Alive(c)) Message(c, "LateUpdate");
            Context.Drain();
            foreach (var o in DestroyQueue.ToList()) { DestroyQueue.Remove(o); DestroyNow(o); }
            foreach (var p in _pending.ToList()) { _pending.Remove(p); p.work(); p.op.Complete(); }
            if (!EditMode) return;
            // The scene view's repaint.
            Gizmos._drawn.Clear();
            foreach (var c in Live().ToList()) if (Alive(c)) Message(c, "OnDrawGizmos");
        }

        static bool Alive(Component c) => c && c is Behaviour b && b.isActiveAndEnabled;
        static IEnumerable<Component> Live() => _objects.Where(o => o && o.activeInHierarchy).SelectMany(o => o._components)
            .Where(c => c is MonoBehaviour && Awoken.Contains(c)).OrderBy(Order);
    }

    /// <summary>The engine's own vector helpers (Unity's Transform math).</summary>
    internal static class MathX
    {
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
    }

    /// <summary>Unity's main-thread SynchronizationContext: posted work runs when the player loop drains it.</summary>
    public sealed class MainThreadContext : SynchronizationContext
    {
        readonly ConcurrentQueue<(SendOrPostCallback, object)> _queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
        internal Thread MainThread;
        public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));
        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread == MainThread) { d(state); return; }
            using var done = new ManualResetEventSlim();
            Post(s => { try { d(s); } finally { done.Set(); } }, state);
            done.Wait();
        }
        public void Drain()
        {
            for (var n = _queue.Count; n > 0 && _queue.TryDequeue(out var w); n--)
            {
                try { w.Item1(w.Item2); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    /// <summary>Object.Instantiate: a deep copy of a GameObject's hierarchy with its components' serialized fields,
    /// references inside the copy remapped to the copy, as Unity's does.</summary>
    internal static class Cloner
    {
        public static T Clone<T>(T original, Transform parent, Action<Transform> place = null) where T : Object
        {
            if (original is ScriptableObject || original is not (GameObject or Component))
            {
                // This is a shallow copy, so reference fields such as arrays and lists stay shared
                // with the original. Unity's Instantiate gives the copy its own serialized data.
                var copy = (T)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(original, null);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject root;
            var wasLoading = Engine.Loading;
            Engine.Loading = true;
            try { root = Copy(source, map); }
            finally { Engine.Loading = wasLoading; }
            root.name = source.name + "(Clone)";
            if (parent != null) root.transform.SetParent(parent, false);
            else root._scene = Engine.SceneForNewObjects;
            place?.Invoke(root.transform);
            foreach (var pair in map)
                if (pair.Key is Component c && c is not Transform) CopyFields(c, (Component)pair.Value, map);
            if (!Engine.Loading && root.activeInHierarchy) Engine.Activate(Engine.Hierarchy(root).Where(g => g.activeInHierarchy).ToList());
            return (T)map[original];
        }

        static GameObject Copy(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name) { layer = source.layer, hideFlags = source.hideFlags };
            if (!source.activeSelf) go.SetActive(false);
            map[source] = go;
            var t = go.transform; var st = source.transform;
            t.localPosition = st.localPosition; t.localRotation = st.localRotation; t.localScale = st.localScale;
            map[st] = t;
            foreach (var c in source._components.Skip(1))
            {
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc._gameObject = go; nc.name = go.name;
                go._components.Add(nc);
                map[c] = nc;
            }
            foreach (Transform child in st) Copy(child.gameObject, map).transform.SetParent(t, false);
            return go;
        }

        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            var engineType = from.GetType().Assembly == typeof(Object).Assembly;
            for (var t = from.GetType(); t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (engineType || Serialized.Fields(t).Contains(f)) f.SetValue(to, Remap(f.GetValue(from), map));
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                // The copy gets a fresh, empty event, so listeners assigned in the inspector are
                // lost. Unity's Instantiate copies an event's persistent listeners.
                case UnityEventBase e: return Activator.CreateInstance(e.GetType());
                case Array a when a.GetType().GetElementType().IsClass || a.GetType().GetElementType().IsDefined(typeof(SerializableAttribute)):
                    var copy = (Array)a.Clone();
                    for (var i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                    return copy;
                case IList l when value.GetType().IsGenericType:
                    var list = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var x in l) list.Add(Remap(x, map));
                    return list;
                case object x when x.GetType().IsDefined(typeof(SerializableAttribute)) && !x.GetType().IsPrimitive && !(x is string) && !x.GetType().IsEnum
                                   && x.GetType().Assembly != typeof(object).Assembly:
                    var c = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(x, null);
                    foreach (var f in Serialized.Fields(x.GetType())) f.SetValue(c, Remap(f.GetValue(x), map));
                    return c;
                default: return value;
            }
        }
    }

    /// <summary>Unity's serialized fields: public ones and [SerializeField] private ones.</summary>
    public static class Serialized
    {
        public static IEnumerable<FieldInfo> Fields(Type type)
        {
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsDefined(typeof(NonSerializedAttribute)) && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsInitOnly) yield return f;
        }

        /// <summary>Sets a serialized field, as the editor's inspector does.</summary>
        public static T Set<T>(this T target, string field, object value) where T : class
        {
            var f = Fields(target.GetType()).FirstOrDefault(x => x.Name == field)
                    ?? throw new ArgumentException($"{target.GetType().Name} has no serialized field '{field}'");
            f.SetValue(target, value);
            return target;
        }

        sealed class FieldsResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType) => Fields(objectType).Cast<MemberInfo>().ToList();
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                return p;
            }
        }

        public static T Read<T>(string json)
        {
            var o = (T)Activator.CreateInstance(typeof(T), true);
            JsonConvert.PopulateObject(json, o, new JsonSerializerSettings { ContractResolver = new FieldsResolver() });
            return o;
        }
    }
}
