// The Unity host's part for the client: the Reflex root container from the project installer, each scene's objects
// as the editor's scene holds them (injected before Awake, as Reflex's scene scopes do), and the scene loads.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Elbevo.Services;
using Elbevo.Services.Installers;
using Reflex.Core;
using Reflex.Injectors;
using UnityEngine;
using UnityEngine.Host;
using UnityEngine.SceneManagement;

namespace Elbevo.Example
{
    public static class ExampleHost
    {
        public static Container Root { get; private set; }
        static readonly Dictionary<Scene, Container> _sceneContainers = new Dictionary<Scene, Container>();

        /// <summary>Starts the engine as a player does: hooks, the root container, then the first scene.</summary>
        public static void Start(string firstScene = "Boot")
        {
            StartEngine();

            var projectScope = new GameObject("ProjectScope");
            Object.DontDestroyOnLoad(projectScope);
            var builder = new ContainerBuilder();
            projectScope.AddComponent<ProjectInstaller>().InstallBindings(builder);
            Root = builder.Build();

            Engine.SceneBuilt = scene =>
            {
                var roots = scene.GetRootGameObjects();
                var installers = roots.SelectMany(g => g.GetComponentsInChildren<IInstaller>(true)).ToList();
                var container = installers.Count == 0 ? Root : Root.Scope(b => installers.ForEach(i => i.InstallBindings(b)));
                _sceneContainers[scene] = container;
                foreach (var go in roots) GameObjectInjector.InjectRecursive(go, container);
            };
            Engine.SceneUnloading = scene =>
            {
                if (_sceneContainers.Remove(scene, out var c) && c != Root) c.Dispose();
            };
            Engine.LoadScene(firstScene, LoadSceneMode.Single);
        }

        /// <summary>Opens a scene as the editor does once the project has played there: the start hooks' static state
        /// stays, the scene opens in edit mode, without Boot and without Reflex injection.</summary>
        public static void Edit(string scene)
        {
            StartEngine();
            Engine.SceneBuilt = null;
            Engine.SceneUnloading = null;
            Engine.EditMode = true;
            Engine.LoadScene(scene, LoadSceneMode.Single);
        }

        /// <summary>In edit mode, the scene view: each object's mesh and the gizmos of the last repaint.</summary>
        public static string SceneView()
        {
            if (!Engine.EditMode) return "";
            static string V(Vector3 v) => System.FormattableString.Invariant($"({v.x:0.##}, {v.y:0.##}, {v.z:0.##})");
            var meshes = Engine.AllObjects().Select(g => (g.name, mesh: g.GetComponent<MeshFilter>()?.sharedMesh)).Where(m => m.mesh != null)
                .Select(m => $"{m.name}: mesh of {m.mesh.vertices?.Length ?? 0} vertices\n");
            var gizmos = Gizmos.drawn.Select(d => $"{d.kind} at {V(d.position)} size {V(d.size)}\n");
            return string.Concat(meshes.Concat(gizmos).Prepend("== Scene view ==\n"));
        }

        /// <summary>The engine's start: its hooks run, and the scenes are registered.</summary>
        static void StartEngine()
        {
            Engine.Reset();
            Engine.Start(typeof(Bootstrap).Assembly);
            Scenes.Register();
        }

        /// <summary>Ends the player: every scene unloads, PlayerPrefs are written, the root container is disposed.</summary>
        public static void Stop()
        {
            foreach (var name in new[] { "GameScene", "MainMenu", "Boot", "DontDestroyOnLoad" })
                while (SceneManager.GetSceneByName(name).isLoaded) Engine.Unload(SceneManager.GetSceneByName(name));
            PlayerPrefs.Save();
            Root?.Dispose();
        }

        public static string DataFile(string relative) => Path.Combine(System.AppContext.BaseDirectory, relative);
    }
}
