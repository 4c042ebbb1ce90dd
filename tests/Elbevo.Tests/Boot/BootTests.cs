/*
 * Tests of the Boot scene, run on the engine host without a real player. Each test first points
 * persistent data at a new temporary directory, then starts the host at "Boot", advances it by
 * frames and asserts on live objects. Each test calls ExampleHost.Stop at the end so the next test
 * starts from an empty host. UseFreshData is also called by the game scene tests.
 */
using System.IO;
using System.Linq;
using Elbevo.Example;
using Elbevo.Game;
using Elbevo.Services;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Host;
using UnityEngine.SceneManagement;
using Xunit;

namespace Elbevo.Tests.Boot
{
    public class BootTests
    {
        /// <summary>
        /// Each call makes a new random directory under the temp path, so data persisted by an
        /// earlier test is not found by the next one.
        /// </summary>
        internal static void UseFreshData()
        {
            var dir = Path.Combine(Path.GetTempPath(), "elbevo-tests-" + Path.GetRandomFileName());
            Engine.SetPersistentDataPath(dir);
        }

        [Fact]
        public void Bootstrap_AppliesStoredSettingsAndRequestsMainMenu()
        {
            UseFreshData();
            // Written before the host starts, so the bootstrap finds the stored music volume when
            // it applies settings.
            PlayerPrefs.SetFloat("settings.volume.music", 0.1f);
            PlayerPrefs.Save();

            ExampleHost.Start("Boot");
            // Registered after Start but before the first frame, so the MainMenu load requested
            // during Frame builds this marker object.
            Engine.SceneBuilders["MainMenu"] = () => new GameObject("MenuMarker");
            Engine.Frame(0.016f);

            // The mixer is a private instance field, so it is read by reflection from the
            // AudioPlayer the boot created.
            var mixer = (AudioMixer)typeof(AudioPlayer).GetField("mixer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .GetValue(Object.FindFirstObjectByType<AudioPlayer>());
            Assert.True(mixer.GetFloat("music", out var db));
            // The stored linear 0.1 comes back as -20 dB, which matches 20·log10(0.1), checked to
            // three decimal places.
            Assert.Equal(-20f, db, 3);
            Assert.True(SceneManager.GetSceneByName("MainMenu").isLoaded);
            ExampleHost.Stop();
        }

        [Fact]
        public void PressOnAnotherDevice_SwitchesTheControlScheme()
        {
            UseFreshData();
            ExampleHost.Start("Boot");
            Engine.Frame(0.016f);
            // A press with no device named counts as keyboard and mouse, which the first assertion
            // relies on.
            InputHost.Press("Jump");
            var input = ExampleHost.Root.Resolve<Elbevo.Services.Interfaces.IInputHandler>().PlayerInput;
            Assert.Equal("Keyboard&Mouse", input.currentControlScheme);

            // Each press on another device switches the scheme at once, with no frame in between.
            InputHost.Press("Jump", "gamepad");
            Assert.Equal("Gamepad", input.currentControlScheme);
            InputHost.Press("Jump");
            Assert.Equal("Keyboard&Mouse", input.currentControlScheme);
            ExampleHost.Stop();
        }
    }
}
