// Stand-in for the Unity engine: rendering, audio, physics-component and misc engine classes (presentational in this game).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material _material;
        public bool enabled { get; set; }
        // As in Unity, the first read makes the renderer its own copy of the shared material.
        public Material material { get => _material ??= new Material(sharedMaterial) { name = sharedMaterial?.name + " (Instance)" }; set => _material = value; }
        // Never null, as in Unity; materials are the renderer's own copies of the shared ones.
        Material[] _sharedMaterials = System.Array.Empty<Material>(), _materials;
        public Material[] materials { get => _materials ??= _sharedMaterials.Select(m => m ? new Material(m) { name = m.name + " (Instance)" } : m).ToArray(); set => _materials = value; }
        public Material sharedMaterial { get; set; }
        public Material[] sharedMaterials { get => _sharedMaterials; set { _sharedMaterials = value ?? System.Array.Empty<Material>(); _materials = null; } }
        /// <summary>
        /// Getting and setting property blocks does nothing here, and MaterialPropertyBlock keeps
        /// no values, so a block read back stays as it was passed, unlike Unity, which fills it
        /// from the renderer.
        /// </summary>
        public void GetPropertyBlock(MaterialPropertyBlock properties) { }
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) { }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) { }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh { get; set; } }
    /// <summary>
    /// Reading mesh gives the shared mesh itself, unlike Unity, which hands the filter its own copy
    /// of the mesh on the first read.
    /// </summary>
    public sealed class MeshFilter : Component { public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } public Mesh sharedMesh { get; set; } }

    public class Collider : Component { }
    public sealed class MeshCollider : Collider { public Mesh sharedMesh { get; set; } }

    public class Material : Object
    {
        // The host's part: the property names of the material's shader.
        [SerializeField] private string[] _shaderProperties = System.Array.Empty<string>();
        public Material(Material source) { if (source != null) _shaderProperties = source._shaderProperties; }
        public Color color { get; set; }
        public bool HasProperty(string name) => System.Array.IndexOf(_shaderProperties, name) >= 0;
        public bool HasProperty(int nameID) => System.Array.Exists(_shaderProperties, p => Shader.PropertyToID(p) == nameID);
        /// <summary>
        /// GetColor always gives default (all zeros) and SetColor and SetFloat keep nothing, unlike
        /// Unity, which stores the material's values and returns them; color here is a plain
        /// property apart from these.
        /// </summary>
        public Color GetColor(int nameID) => default;
        public void SetColor(int nameID, Color value) { }
        public void SetFloat(int nameID, float value) { }
        public Vector2 GetTextureOffset(string name) => default;
        public Vector2 GetTextureScale(string name) => default;
        public void SetTextureOffset(string name, Vector2 value) { }
        public void SetTextureScale(string name, Vector2 value) { }
    }

    public sealed class MaterialPropertyBlock
    {
        public void SetColor(int nameID, Color value) { }
        public void SetFloat(int nameID, float value) { }
        public void SetVector(int nameID, Vector4 value) { }
        public void SetTexture(int nameID, Texture value) { }
    }

    public sealed class Shader : Object
    {
        public static int PropertyToID(string name) => name.GetHashCode();
        public static void SetGlobalFloat(int nameID, float value) { }
        public static void SetGlobalVector(int nameID, Vector4 value) { }
    }

    public sealed class Mesh : Object
    {
        public Mesh() { }
        public Rendering.IndexFormat indexFormat { get; set; }
        public Vector3[] vertices { get; set; }
        public int[] triangles { get; set; }
        public Vector2[] uv { get; set; }
        public int subMeshCount { get; set; }
        /// <summary>
        /// GetTriangles always gives null, and SetTriangles, SetNormals, SetUVs and the Recalculate
        /// calls keep nothing, unlike Unity; only vertices, triangles and uv set as properties, and
        /// SetVertices, change the mesh.
        /// </summary>
        public int[] GetTriangles(int submesh) => default;
        public void SetTriangles(List<int> triangles, int submesh) { }
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) { }
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) { }
        public void SetUVs(int channel, List<Vector2> uvs) { }
        public void RecalculateBounds() { }
        public void RecalculateNormals() { }
        public void RecalculateTangents() { }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }
    public sealed class Texture2D : Texture
    {
        Color32[] _pixels;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; _pixels = new Color32[width * height]; }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain) { }
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
        public void SetPixels32(Color32[] colors) => _pixels = (Color32[])colors.Clone();
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
    }
    public class RenderTexture : Texture
    {
        /// <summary>
        /// Width, height, depth and format are ignored, so width and height read 0, unlike Unity,
        /// which takes them from the arguments.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { }
        public int antiAliasing { get; set; }
        public void Release() { }
    }
    public sealed class Sprite : Object { }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 = 0 }

    public sealed class Camera : Behaviour
    {
        // No tags here: the main camera is the enabled one named as the editor names it.
        public static Camera main => allCameras.FirstOrDefault(c => c.name == "Main Camera");
        public static Camera[] allCameras => FindObjectsByType<Camera>(FindObjectsSortMode.None).Where(c => c.isActiveAndEnabled).ToArray();
        public RenderTexture targetTexture { get; set; }
        public float fieldOfView { get; set; } = 60f;
        // As in Unity: the ray through the screen pixel (origin bottom left) starts on the near plane (0.3).
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float tan = System.MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var dir = transform.rotation * new Vector3((pos.x / Screen.width * 2f - 1f) * tan * Screen.width / Screen.height, (pos.y / Screen.height * 2f - 1f) * tan, 1f);
            return new Ray(transform.position + dir * 0.3f, dir);
        }
    }

    public sealed class Light : Behaviour
    {
        public float intensity { get; set; }
        public Color color { get; set; }
        public LightType type { get; set; }
    }
    public enum LightType { Spot, Directional, Point, Rectangle, Disc }

    public sealed class RenderSettings : Object
    {
        public static float ambientIntensity { get; set; }
        public static Rendering.AmbientMode ambientMode { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static Material skybox { get; set; }
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; }
        public static Color fogColor { get; set; }
        public static float fogDensity { get; set; }
    }
    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }

    public static class Graphics
    {
        /// <summary>
        /// RenderMeshInstanced draws nothing, and RenderParams keeps no material, unlike Unity,
        /// which draws the instances with it.
        /// </summary>
        public static void RenderMeshInstanced<T>(ref RenderParams rparams, Mesh mesh, int submeshIndex, T[] instanceData) where T : unmanaged { }
    }
    public struct RenderParams
    {
        public RenderParams(Material mat) : this() { }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public Bounds worldBounds { get; set; }
        public int layer { get; set; }
    }

    public sealed class Canvas : Behaviour { public RenderMode renderMode { get; set; } }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class ParticleSystem : Component
    {
        /// <summary>
        /// main, duration and startLifetime.constantMax always read zero, unlike Unity, which
        /// reports the particle system's own settings.
        /// </summary>
        public MainModule main => default;
        public struct MainModule
        {
            public float duration => default;
            public MinMaxCurve startLifetime => default;
        }
        public struct MinMaxCurve { public float constantMax => default; }
    }

    // Reached only through the game's base class CharacterBase.
    public class Animator : Behaviour { public void Rebind() { } }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    // ---------------- audio ----------------
    public sealed class AudioClip : Audio.AudioResource
    {
        // The host's part: the placeholder's length in sample frames (44.1 kHz stereo, loaded); its samples are silence.
        [SerializeField] private int _samples;
        public float length => _samples / (float)frequency;
        public AudioClipLoadType loadType => AudioClipLoadType.DecompressOnLoad;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        public int frequency => 44100;
        public int samples => _samples;
        public int channels => 2;
        public bool GetData(float[] data, int offsetSamples) { System.Array.Clear(data, 0, data.Length); return true; }
    }
    public enum AudioClipLoadType { DecompressOnLoad, CompressedInMemory, Streaming }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

    // A playing source's time runs on each frame (the player loop moves it like a script) and wraps when it loops.
    public sealed class AudioSource : MonoBehaviour
    {
        bool _playing;
        public float volume { get; set; }
        public AudioClip clip { get => resource as AudioClip; set => resource = value; }
        public Audio.AudioResource resource { get; set; }
        public bool isPlaying => _playing;
        public float time { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; }
        public void Play() { time = 0f; _playing = clip && clip.length > 0f; }
        public void Stop() { time = 0f; _playing = false; }
        /// <summary>
        /// PlayOneShot plays nothing and GetSpectrumData leaves the array untouched, unlike Unity,
        /// which plays the clip and fills the array with spectrum values.
        /// </summary>
        public void PlayOneShot(AudioClip clip) { }
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window) { }

        void Update()
        {
            if (!_playing) return;
            time += Time.deltaTime;
            if (time < clip.length) return;
            if (loop) time %= clip.length;
            else Stop();
        }
    }
    public enum FFTWindow { Rectangular, Triangle, Hamming, Hanning, Blackman, BlackmanHarris }
    public sealed class AudioListener : Behaviour { }
    /// <summary>
    /// outputSampleRate is always 0, unlike Unity, which reports the output device's sample rate.
    /// </summary>
    public sealed class AudioSettings { public static int outputSampleRate => default; }
}

namespace UnityEngine.AI
{
    // Walks straight to its destination at its speed (no NavMesh: every straight path is free); the player
    // loop moves it like a script.
    public sealed class NavMeshAgent : MonoBehaviour
    {
        Vector3? _destination;
        public float speed { get; set; } = 3.5f;
        public bool pathPending => false;
        public float remainingDistance => _destination is { } d ? Vector3.Distance(transform.position, d) : 0f;
        public float stoppingDistance { get; set; }
        public bool hasPath => _destination != null;
        public Vector3 velocity { get; set; }
        public bool SetDestination(Vector3 target) { _destination = target; return true; }

        void Update()
        {
            if (_destination is not { } d) return;
            var step = d - transform.position;
            var move = Mathf.Min(speed * Time.deltaTime, step.magnitude);
            velocity = move > 0f ? Vector3.Normalize(step) * speed : Vector3.zero;
            transform.position += Vector3.Normalize(step) * move;
            if (remainingDistance <= Mathf.Max(stoppingDistance, 0.001f)) { _destination = null; velocity = Vector3.zero; }
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioResource : Object { }
    public class AudioMixer : Object
    {
        readonly System.Collections.Generic.Dictionary<string, float> _values = new System.Collections.Generic.Dictionary<string, float>();
        /// <summary>
        /// SetFloat accepts any name and GetFloat finds only names set before, unlike Unity, where
        /// both work only on exposed parameters and GetFloat reads a parameter's current value even
        /// if it was never set.
        /// </summary>
        public bool SetFloat(string name, float value) { _values[name] = value; Debug.Log($"[AudioMixer] {this.name}: {name} = {value:0.#} dB"); return true; }
        public bool GetFloat(string name, out float value) => _values.TryGetValue(name, out value);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal readonly int _handle;
        internal Scene(int handle) { _handle = handle; }
        internal int handle => _handle;
        public bool isLoaded => Host.Engine.Find(_handle)?.IsLoaded == true;
        public string name => Host.Engine.Find(_handle)?.Name;
        public string path => Host.Engine.Find(_handle)?.Path;
        public GameObject[] GetRootGameObjects() { var self = this; return Host.Engine._objects.Where(o => o && o.transform.parent == null && o.scene == self).ToArray(); }
        public static bool operator ==(Scene lhs, Scene rhs) => lhs._handle == rhs._handle;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs._handle != rhs._handle;
        public override bool Equals(object other) => other is Scene s && s == this;
        public override int GetHashCode() => _handle;
    }
    public enum LoadSceneMode { Single, Additive }
    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene(Host.Engine.ActiveScene);
        public static bool SetActiveScene(Scene scene) { if (!scene.isLoaded) return false; Host.Engine.ActiveScene = scene.handle; return true; }
        public static Scene GetSceneByName(string name) => Host.Engine.ToScene(Host.Engine._scenes.FirstOrDefault(s => s.Name == name));
        public static Scene GetSceneByPath(string scenePath) => Host.Engine.ToScene(Host.Engine._scenes.FirstOrDefault(s => s.Path == scenePath));
        // As in Unity, the scene is loaded at the end of the frame.
        public static void LoadScene(string sceneName, LoadSceneMode mode) => LoadSceneAsync(sceneName, mode);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => Host.Engine.Async(() => Host.Engine.LoadScene(sceneName, mode));
        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
        public static AsyncOperation UnloadSceneAsync(Scene scene) => Host.Engine.Async(() => Host.Engine.Unload(scene));
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public abstract class UnityEventBase { }
    public class UnityEvent : UnityEventBase
    {
        UnityAction _calls;
        public void AddListener(UnityAction call) => _calls += call;
        public void RemoveListener(UnityAction call) => _calls -= call;
        public void Invoke() => _calls?.Invoke();
    }
    public class UnityEvent<T0> : UnityEventBase
    {
        UnityAction<T0> _calls;
        public void AddListener(UnityAction<T0> call) => _calls += call;
        public void RemoveListener(UnityAction<T0> call) => _calls -= call;
        public void Invoke(T0 arg0) => _calls?.Invoke(arg0);
    }
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        UnityAction<T0, T1> _calls;
        public void AddListener(UnityAction<T0, T1> call) => _calls += call;
        public void RemoveListener(UnityAction<T0, T1> call) => _calls -= call;
        public void Invoke(T0 arg0, T1 arg1) => _calls?.Invoke(arg0, arg1);
    }
}

namespace UnityEngine.Serialization
{
    [System.AttributeUsage(System.AttributeTargets.Field, AllowMultiple = true)]
    public class FormerlySerializedAsAttribute : System.Attribute { public FormerlySerializedAsAttribute(string oldName) { } }
}

namespace UnityEngine.Animations.Rigging
{
    public class Rig : MonoBehaviour { public float weight { get; set; } }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public abstract class RenderPipelineAsset : ScriptableObject { }
    /// <summary>
    /// currentRenderPipeline is always null, which Unity reports only for the built-in pipeline, so
    /// code looking for a pipeline asset always finds none.
    /// </summary>
    public sealed class GraphicsSettings : Object { public static RenderPipelineAsset currentRenderPipeline => default; }
    public class Volume : MonoBehaviour
    {
        public VolumeProfile sharedProfile { get; set; }
        public VolumeProfile profile { get; set; }
    }
    public sealed class VolumeProfile : ScriptableObject
    {
        /// <summary>
        /// TryGet always gives false and null, unlike Unity, which returns the component when the
        /// profile holds one.
        /// </summary>
        public bool TryGet<T>(out T component) where T : VolumeComponent { component = default; return false; }
    }
    public class VolumeComponent : ScriptableObject { }
    public abstract class VolumeParameter { public bool overrideState { get; set; } }
    public class VolumeParameter<T> : VolumeParameter { public virtual T value { get; set; } }
    public class FloatParameter : VolumeParameter<float> { }
    public class MinFloatParameter : FloatParameter { }
    public class ClampedFloatParameter : FloatParameter { }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class Bloom : VolumeComponent { public MinFloatParameter intensity; }
    public sealed class Vignette : VolumeComponent { public ClampedFloatParameter intensity; }
    public enum CameraRenderType { Base, Overlay }
    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public CameraRenderType renderType { get; set; }
        public bool renderPostProcessing { get; set; }
    }
    public class UniversalRenderPipelineAsset : RenderPipelineAsset { public float renderScale { get; set; } }
}
