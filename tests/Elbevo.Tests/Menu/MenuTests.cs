/*
 * Exercises the main menu of the example client against a local backend on a free loopback port.
 * The constructor starts that backend, points the client at it through ELBEVO_BACKEND_URL and
 * resets saved data, so each test starts signed in with 1000 coins. Start boots the Boot scene,
 * collects the engine log, presses Jump and, when the EULA is pre-accepted, waits for that
 * balance. Tests click elements by name and poll with Until, which advances frames and Steam
 * callbacks. Dispose stops the host, restores the log handler and URL, and stops the backend.
 */
extern alias backend;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Elbevo.Example;
using Elbevo.Game;
using Elbevo.Game.Gameplay.Hellmet;
using Elbevo.Services;
using Elbevo.Services.Interfaces;
using Elbevo.Services.Models.GameApi;
using Elbevo.Tests.Boot;
using Elbevo.UI.MenuCamera;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Host;
using UnityEngine.UIElements;
using Xunit;
using Backend = backend::GameApiServer.Backend;

namespace Elbevo.Tests.Menu
{
    // The main menu's jobs from its buttons, in the example's scenes, signed in at the backend stand-in on loopback.
    public class MenuTests : IDisposable
    {
        private readonly Backend _backend;
        /// <summary>
        /// Filled by Start through Engine.LogHandler; the community-links test searches it.
        /// </summary>
        private readonly List<string> _log = new List<string>();

        public MenuTests()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _backend = new Backend(port, System.IO.Path.Combine(AppContext.BaseDirectory, "maps"));
            Environment.SetEnvironmentVariable("ELBEVO_BACKEND_URL", "http://127.0.0.1:" + port + "/");
            // Fresh data per test is what makes the opening balance 1000 coins.
            BootTests.UseFreshData();
        }

        public void Dispose()
        {
            ExampleHost.Stop();
            Engine.LogHandler = Console.WriteLine;
            Environment.SetEnvironmentVariable("ELBEVO_BACKEND_URL", null);
            _backend.Dispose();
        }

        /// <summary>
        /// Null when the element is missing or is not a TextElement.
        /// </summary>
        private static string Text(string name) => (UIToolkitHost.Find(name) as TextElement)?.text;

        /// <summary>
        /// First throws when no object of that name exists.
        /// </summary>
        private static GameObject Named(string name) => System.Linq.Enumerable.First(Engine.AllObjects(), g => g.name == name);

        /// <summary>
        /// At most 400 frames of 0.02 s with 5 ms sleeps; it ends on an assertion, so a timeout
        /// fails the test.
        /// </summary>
        private static void Until(Func<bool> done)
        {
            for (var i = 0; i < 400 && !done(); i++)
            {
                Engine.Frame(0.02f);
                // An earlier test's SteamManager may still hold the instance slot; Steam's answers are pumped here too.
                Steamworks.SteamAPI.RunCallbacks();
                Thread.Sleep(5);
            }
            Assert.True(done());
        }

        /// <summary>
        /// With framesBeforePress 0 the Jump press lands before any frame has run; without the EULA
        /// accepted, Start does not wait for the balance, since sign-in waits for the confirmation.
        /// </summary>
        private void Start(bool eulaAccepted = true, int framesBeforePress = 5)
        {
            if (eulaAccepted) EulaAcceptance.MarkAccepted();
            ExampleHost.Start("Boot");
            // Log lines are collected from here on.
            Engine.LogHandler = _log.Add;
            for (var i = 0; i < framesBeforePress; i++) Engine.Frame(0.02f);
            InputHost.Press("Jump");
            if (eulaAccepted) Until(() => Text("currencyLabel") == "1000 COINS");
        }

        /// <summary>
        /// The Knight skin drops the balance from 1000 to 700 coins, so it costs 300.
        /// </summary>
        private static void BuyKnight()
        {
            UIToolkitHost.Click("navShopButton");
            Until(() => UIToolkitHost.Find("Knight") != null);
            UIToolkitHost.Click("Knight");
            UIToolkitHost.Click("confirmationConfirmButton");
            Until(() => Text("currencyLabel") == "700 COINS");
        }

        [Fact]
        public void EulaConfirmStoresTheAcceptanceAndSignsIn()
        {
            // The press comes before the menu has started: the EULA still comes first.
            Start(eulaAccepted: false, framesBeforePress: 0);
            Until(() => Text("confirmationHeader") == "EULA");

            UIToolkitHost.Click("confirmationConfirmButton");

            Assert.True(EulaAcceptance.HasAccepted);
            Until(() => Text("currencyLabel") == "1000 COINS");
            // The profile label shows the Steam persona name.
            Assert.Equal(Steamworks.SteamFriends.GetPersonaName(), Text("profileNameLabel"));
        }

        [Fact]
        public void MusicSliderReachesTheMixerAndPlayerPrefs()
        {
            Start();
            UIToolkitHost.Click("settingsButton");
            UIToolkitHost.Click("navAudioButton");

            UIToolkitHost.Set("musicVolumeSlider", "0.5");

            // The mixer is read through reflection from the AudioPlayer's private "mixer" field.
            var mixer = (AudioMixer)typeof(AudioPlayer).GetField("mixer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .GetValue(UnityEngine.Object.FindFirstObjectByType<AudioPlayer>());
            Assert.True(mixer.GetFloat("music", out var db));
            // Compared at zero decimal places, so any value that rounds to -6 dB passes for slider
            // value 0.5.
            Assert.Equal(-6f, db, 0);
            Assert.Equal(0.5f, PlayerPrefs.GetFloat("settings.volume.music"));
        }

        [Fact]
        public void QualityStepStoresAndAppliesTheLevel()
        {
            Start();
            UIToolkitHost.Click("settingsButton");
            var before = Text("qualityValueLabel");

            UIToolkitHost.Click("qualityNextButton");

            Assert.NotEqual(before, Text("qualityValueLabel"));
            // The stored quality setting equals the level in effect.
            Assert.Equal(QualitySettings.GetQualityLevel(), PlayerPrefs.GetInt("settings.quality"));

            // Each level brings its own vSync: stepping through all of them keeps the player's choice.
            UIToolkitHost.Toggle("vsyncToggle");
            var vSync = PlayerPrefs.GetInt("settings.vsync");
            // Stepping as many times as there are levels visits each one once, and vSync must keep
            // the toggled value at every step.
            for (var i = 0; i < QualitySettings.names.Length; i++)
            {
                UIToolkitHost.Click("qualityNextButton");
                Assert.Equal(vSync, QualitySettings.vSyncCount);
            }
        }

        [Fact]
        public void LanguageStepRelabelsTheMenu()
        {
            Start();
            UIToolkitHost.Click("settingsButton");
            Assert.Equal("Settings", Text("settingsPanelHeader"));

            UIToolkitHost.Click("languageNextButton");

            // One step from the English default lands on Svenska, and other labels switch with it.
            Assert.Equal("Svenska", Text("languageValueLabel"));
            Assert.Equal("Inställningar", Text("settingsPanelHeader"));
            Assert.Equal("Spela", Text("navPlayButton"));
        }

        [Fact]
        public void CreditsTabShowsTheCreditsAndMovesTheCamera()
        {
            Start();
            UIToolkitHost.Click("settingsButton");

            UIToolkitHost.Click("navSettingsCreditsButton");

            Assert.Equal("A game by Elbevo", Text("creditsByLabel"));
            var camera = UnityEngine.Object.FindFirstObjectByType<MenuCameraFlow>().transform;
            var station = Named("Credits").transform;
            // Polls until the camera reaches the exact position of the Credits station.
            Until(() => camera.position == station.position);
        }

        [Fact]
        public void NavigationShowsTheTabAndMovesTheCameraToItsStation()
        {
            Start();

            UIToolkitHost.Click("navLoadoutButton");

            Assert.NotNull(UIToolkitHost.Find("loadoutSlotsView"));
            // Only the chosen tab is shown; the play panel is gone.
            Assert.Null(UIToolkitHost.Find("playPanel"));
            var camera = UnityEngine.Object.FindFirstObjectByType<MenuCameraFlow>().transform;
            Until(() => camera.position == Named("Loadout").transform.position);
        }

        [Fact]
        public void SavingTheLoadoutStoresItDressesThePreviewAndSendsTheSkin()
        {
            Start();
            BuyKnight();
            UIToolkitHost.Click("navLoadoutButton");
            UIToolkitHost.Click("HEADWEAR");
            UIToolkitHost.Click("Knight");
            UIToolkitHost.Click("loadoutBackButton");

            UIToolkitHost.Click("loadoutSaveButton");

            Assert.Equal("Knight", LoadoutData.GetEquippedItemId(LoadoutSlot.Helmet));
            var helmet = Array.Find(Named("PreviewHellmet").GetComponentsInChildren<SkinnedMeshRenderer>(true), r => r.name == "Helmet");
            Assert.Equal("Knight Helmet", helmet.sharedMesh.name);
            // The save is posted in the background: ask the server again until it answers with the new skin.
            InitPlayerData data = null;
            var api = ExampleHost.Root.Resolve<IGameApiClient>();
            api.OnPlayerDataLoaded += d => data = d;
            api.GetInitPlayerData();
            // A reply without the Knight helmet is discarded and a new request sent; the wait ends
            // once a reply carries it.
            Until(() =>
            {
                if (data?.CurrentSkin.Helmet == "Knight") return true;
                if (data != null) { data = null; api.GetInitPlayerData(); }
                return false;
            });
        }

        [Fact]
        public void BuyingASkinChargesTheCoinsAndMarksItOwned()
        {
            Start();

            BuyKnight();

            // The card's button turning disabled marks the skin as owned.
            Until(() => UIToolkitHost.Find("Knight") is Button card && !card.enabledSelf);
            Assert.Contains("OWNED", UIToolkitHost.Dump());
        }

        [Fact]
        public void UnpaidCoinOrderLeavesTheBalance()
        {
            Start();
            UIToolkitHost.Click("navShopButton");

            UIToolkitHost.Click("buyCoinsButton");

            // Disabled at once while the order is pending; re-enabled when it ends unpaid, with
            // the balance unchanged and no confirmation box.
            Assert.False(UIToolkitHost.Find("buyCoinsButton").enabledSelf);
            Until(() => UIToolkitHost.Find("buyCoinsButton").enabledSelf);
            Assert.Equal("1000 COINS", Text("currencyLabel"));
            Assert.Null(UIToolkitHost.Find("confirmationBox"));
        }

        [Fact]
        public void ExitQuitsOnlyWhenConfirmed()
        {
            Start();
            UIToolkitHost.Click("exitButton");
            UIToolkitHost.Click("confirmationCancelButton");
            // Cancel leaves the quit flag unset; only the confirm button sets it.
            Assert.False(Engine.QuitRequested);

            UIToolkitHost.Click("exitButton");
            UIToolkitHost.Click("confirmationConfirmButton");

            Assert.True(Engine.QuitRequested);
        }

        [Fact]
        public void CommunityButtonsOpenTheirPages()
        {
            Start();

            UIToolkitHost.Click("discordButton");
            UIToolkitHost.Click("instagramButton");

            Assert.Contains(_log, l => l.Contains("OpenURL: " + SocialLinks.Discord));
            Assert.Contains(_log, l => l.Contains("OpenURL: " + SocialLinks.Instagram));
        }
    }
}
