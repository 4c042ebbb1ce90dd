// The scenes as the editor holds them: each builder makes a scene's objects and sets their serialized fields.
using System.IO;
using Elbevo.Game;
using Elbevo.Services;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Host;
using UnityEngine.InputSystem;

namespace Elbevo.Example
{
    public static class Scenes
    {
        public static void Register()
        {
            Engine.SceneBuilders["Boot"] = Boot;
            Engine.SceneBuilders["MainMenu"] = MainMenuScene.Build;
            GameScene.Register();
        }

        static InputActionAsset PlayerActions()
            => InputActionAsset.FromJson(File.ReadAllText(ExampleHost.DataFile("Input/Player.inputactions")));

        static void Boot()
        {
            var player = Engine.Prefab("Player", go => go.AddComponent<PlayerInput>().actions = PlayerActions());
            var inputManager = new GameObject("PlayerInputManager").AddComponent<PlayerInputManager>();
            inputManager.playerPrefab = player;

            var audio = new GameObject("AudioPlayer");
            var music = new GameObject("Music").AddComponent<AudioSource>();
            music.transform.SetParent(audio.transform);
            var sfx = new GameObject("Sfx").AddComponent<AudioSource>();
            sfx.transform.SetParent(audio.transform);
            var audioPlayer = audio.AddComponent<AudioPlayer>()
                .Set("musicSource", music).Set("sfxSources", new[] { sfx }).Set("mixer", new AudioMixer { name = "Master" });

            new GameObject("Bootstrap").AddComponent<Bootstrap>()
                .Set("playerInputManager", inputManager).Set("audioPlayer", audioPlayer);
            new GameObject("SteamManager").AddComponent<SteamManager>();
            MainMenuScene.BootViews();
        }
    }
}
