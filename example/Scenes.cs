// The scenes as the editor holds them: each builder makes a scene's objects and sets their serialized fields.
using System.IO;
using Elbevo.Game;
using Elbevo.Game.Gameplay.Hellmet;
using Elbevo.Game.Utils;
using Elbevo.Services;
using UnityEngine;
using UnityEngine.Animations.Rigging;
using UnityEngine.Audio;
using UnityEngine.Host;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Elbevo.Example
{
    public static class Scenes
    {
        /// <summary>
        /// Boot and MainMenu are registered by name, GameScene registers itself and the map scenes,
        /// and the skin prefabs are registered as resources.
        /// </summary>
        public static void Register()
        {
            Engine.SceneBuilders["Boot"] = Boot;
            Engine.SceneBuilders["MainMenu"] = MainMenuScene.Build;
            GameScene.Register();
            RegisterSkins();
        }

        /// <summary>
        /// Reads and parses the input actions file anew on every call.
        /// </summary>
        static InputActionAsset PlayerActions()
            => InputActionAsset.FromJson(File.ReadAllText(ExampleHost.DataFile("Input/Player.inputactions")));

        static void Boot()
        {
            // The player prefab gets a PlayerInput with those actions and becomes the manager's
            // playerPrefab, the object PlayerInputManager instantiates per joining player.
            var player = Engine.Prefab("Player", go => go.AddComponent<PlayerInput>().actions = PlayerActions());
            var inputManager = new GameObject("PlayerInputManager").AddComponent<PlayerInputManager>();
            inputManager.playerPrefab = player;

            // One looping music source and one sfx source, both children of the AudioPlayer
            // object, plus a blank mixer named Master.
            var audio = new GameObject("AudioPlayer");
            var music = new GameObject("Music").AddComponent<AudioSource>();
            music.loop = true;
            music.transform.SetParent(audio.transform);
            var sfx = new GameObject("Sfx").AddComponent<AudioSource>();
            sfx.transform.SetParent(audio.transform);
            var audioPlayer = audio.AddComponent<AudioPlayer>()
                .Set("musicSource", music).Set("sfxSources", new[] { sfx }).Set("mixer", new AudioMixer { name = "Master" });

            // Bootstrap gets the input manager and audio player built above; the Steam manager and
            // dialog views follow without links to it.
            new GameObject("Bootstrap").AddComponent<Bootstrap>()
                .Set("playerInputManager", inputManager).Set("audioPlayer", audioPlayer);
            new GameObject("SteamManager").AddComponent<SteamManager>();
            MainMenuScene.BootViews();
        }

        /// <summary>
        /// HellmetController.DefaultSkin comes first, then four named skins.
        /// </summary>
        static readonly string[] Skins = { HellmetController.DefaultSkin, "Default", "Knight", "Pirate", "Robot" };

        // The skin prefabs in Resources/Skins: blank, one renderer per slot, each with an empty mesh named after the skin.
        static void RegisterSkins()
        {
            // Each skin is registered under Skins/ plus its name, with four parts whose empty
            // meshes are named after skin and part, e.g. Knight Helmet.
            foreach (var skin in Skins)
                Engine.RegisterResource("Skins/" + skin, Engine.Prefab(skin, go =>
                {
                    foreach (var part in new[] { "Helmet", "Face", "Body", "Legs" })
                        Child(go, part).AddComponent<SkinnedMeshRenderer>().sharedMesh = new Mesh { name = skin + " " + part };
                }));
        }

        /// <summary>
        /// Returns T rather than the object so the caller can chain its field settings.
        /// </summary>
        internal static T Document<T>(string name, string uxml) where T : Component
        {
            var go = new GameObject(name);
            go.AddComponent<UIDocument>().visualTreeAsset = VisualTreeAsset.Load(ExampleHost.DataFile("UI/Views/" + uxml + ".uxml"));
            return go.AddComponent<T>();
        }


        // The hellmet as its prefab holds it: the smoothed visual with the animator, its weapons, rigs and renderers.
        internal static void Hellmet(GameObject go)
        {
            var visual = Child(go, "Visual");
            // The animator sits on the root, but its body is the Visual child, the same child that
            // carries PositionSmoother.
            var hellmet = go.AddComponent<HellmetController>()
                .Set("visualObject", visual.AddComponent<PositionSmoother>())
                .Set("hellmetAnimator", go.AddComponent<HellmetAnimator>().Set("body", visual.transform));
            visual.AddComponent<AnimationEventHandler>();
            // Each weapon child goes into the controller field of the same name, so the strings
            // must match its field names exactly.
            foreach (var weapon in new[] { "granade", "bazooka", "pistole", "mortar", "rifle", "shotgun" })
                hellmet.Set(weapon, Child(visual, weapon));
            foreach (var rig in new[] { "bazookaRig", "pistoleRig", "boxRig", "rifleRig", "shotgunRig" })
                hellmet.Set(rig, Child(visual, rig).AddComponent<Rig>());
            // Renderer fields are named from the part in lower case: Helmet goes to
            // helmetRenderer.
            foreach (var part in new[] { "Helmet", "Face", "Body", "Legs" })
                hellmet.Set(part.ToLowerInvariant() + "Renderer", Child(visual, part).AddComponent<SkinnedMeshRenderer>());
            // The super effect starts inactive, and its tinter colours the MeshRenderer on the
            // same object.
            var super = Child(visual, "SuperEffect");
            super.SetActive(false);
            hellmet.Set("superParticleEffect", super)
                .Set("superParticleColorTinter", super.AddComponent<ParticleTeamColorTinter>().Set("tintedRenderers", new Renderer[] { super.AddComponent<MeshRenderer>() }))
                .Set("hitParticlePrefab", Engine.Prefab("HitParticle", p => p.AddComponent<ParticleSystem>().gameObject.AddComponent<SelfDestruct>()));
        }

        /// <summary>
        /// With worldPositionStays false the child keeps its default local position, rotation and
        /// scale, so it starts at the parent's origin.
        /// </summary>
        internal static GameObject Child(GameObject parent, string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            return child;
        }
    }
}
