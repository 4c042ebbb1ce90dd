using System.Linq;
using System.Reflection;
using Elbevo.Core.ECS.Entities;
using Elbevo.Example;
using Elbevo.Game;
using Elbevo.Game.Utils;
using Elbevo.Tests.Boot;
using UnityEngine;
using UnityEngine.Host;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Xunit;

namespace Elbevo.Tests.Game
{
    public class GameSceneTests
    {
        /// <summary>GameScene started directly: a device is picked, then the debug HUD's start button.</summary>
        static void StartLocalMatch()
        {
            BootTests.UseFreshData();
            ExampleHost.Start("GameScene");
            Frames(2);
            InputHost.Press("Attack");
            Assert.True(GameScene.Click("StartButton"));
            Frames(30);
        }

        static void Frames(int count) { for (var i = 0; i < count; i++) Engine.Frame(1f / 60f); }

        static string Text(string name) => ((TextElement)UIToolkitHost.Find(name)).text;

        /// <summary>The newest world in the match controller's ring.</summary>
        static World Newest()
        {
            var ring = (World[])typeof(MatchController).GetField("_stateData", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(Object.FindFirstObjectByType<MatchController>());
            return ring.OrderByDescending(w => w._tick).First();
        }

        [Fact]
        public void HudStart_PlaysLocalMatch()
        {
            StartLocalMatch();
            var newest = Newest();

            Assert.True(newest._tick > 20);
            Assert.Equal(newest._hellmetCount, ObjectPool.Instance.HellmetPool.GetAllActive().Count);
            Assert.Null(UIToolkitHost.Find("endScreen"));
            ExampleHost.Stop();
        }

        [Fact]
        public void Hud_ShowsTimeHealthAndMinimapMarkers()
        {
            StartLocalMatch();

            Assert.Matches(@"^\d+:\d\d$", Text("timeLabel"));
            Assert.Equal("100", Text("healthLabel"));
            // The minimap places its markers (bases, boxes, hellmets) beside the terrain image.
            Assert.True(UIToolkitHost.Find("minimapContent").Children().Count() > 1);
            ExampleHost.Stop();
        }

        [Fact]
        public void HeldMove_MovesThePlayersHellmet()
        {
            StartLocalMatch();
            var before = Newest()._elbevo[0]._position;

            InputHost.Hold("Move", new Vector2(0, 1));
            Frames(30);
            InputHost.Release("Move");

            Assert.True(System.Numerics.Vector3.Distance(before, Newest()._elbevo[0]._position) > 0.5f);
            ExampleHost.Stop();
        }

        [Fact]
        public void MapWidePulse_CountsBeatsWithTheMusic()
        {
            StartLocalMatch();
            var visuals = Object.FindFirstObjectByType<WorldRenderer>().GetComponent<MusicReactiveVisuals>();
            var beat = typeof(MusicReactiveVisuals).GetField("_lastBeatIndex", BindingFlags.NonPublic | BindingFlags.Instance);
            var before = (int)beat.GetValue(visuals);

            // One second of music at the theme's 120 BPM is two beats.
            Frames(60);

            Assert.InRange((int)beat.GetValue(visuals) - before, 1, 3);
            ExampleHost.Stop();
        }

        [Fact]
        public void LastBaseStanding_EndScreenShowsVictory()
        {
            StartLocalMatch();

            // The bot's base falls: the local player is the last one standing.
            Newest()._bases[1]._isOut = true;
            Frames(5);

            Assert.Equal("SIEG!", Text("labelText"));
            ExampleHost.Stop();
        }

        [Fact]
        public void EndScreenQuit_ReturnsToMenu()
        {
            StartLocalMatch();
            Newest()._bases[1]._isOut = true;
            Frames(5);

            UIToolkitHost.Click("quitButton");
            Frames(2);

            Assert.True(SceneManager.GetSceneByName("MainMenu").isLoaded);
            Assert.False(SceneManager.GetSceneByName("GameScene").isLoaded);
            Assert.False(SceneManager.GetSceneByPath("Assets/Scenes/Maps/Prototype.unity").isLoaded);
            ExampleHost.Stop();
        }

        [Fact]
        public void WithoutOwnHellmet_CameraFollowsAnotherPlayer_SpectateLabelShowsName()
        {
            StartLocalMatch();
            Assert.Null(UIToolkitHost.Find("spectateLabel"));

            // The local player's hellmets fall; the house stands, so the match goes on.
            var newest = Newest();
            for (var i = 0; i < newest._hellmetCount; i++)
                if (newest._elbevo[i]._baseId == 1) newest._elbevo[i]._health = 0;
            Frames(5);
            newest = Newest();
            Assert.EndsWith(": Bot 1", Text("spectateLabel"));
            Assert.True(CameraManager.Instance.TryGetObservedPosition(out var observed));
            Assert.True(ObjectPool.Instance.HellmetPool.TryGetById(newest._bases[1]._hellmetIds[newest._bases[1]._activeHellmetIndex], out var followed));
            Assert.Equal(followed.VisualObject.transform.position, observed);

            // A new hellmet of the player's own hides the label again.
            newest.SpawnHellmet(1, 0, false);
            Frames(5);
            Assert.Null(UIToolkitHost.Find("spectateLabel"));
            ExampleHost.Stop();
        }

        [Fact]
        public void MenuAction_OpensPauseMenu_LeavingReturnsToMenu()
        {
            StartLocalMatch();
            InputHost.Press("Menu");
            Assert.NotNull(UIToolkitHost.Find("pauseMenu"));

            UIToolkitHost.Click("leaveGameButton");
            UIToolkitHost.Click("confirmationConfirmButton");
            Frames(2);
            Assert.True(SceneManager.GetSceneByName("MainMenu").isLoaded);
            Assert.False(SceneManager.GetSceneByName("GameScene").isLoaded);
            ExampleHost.Stop();
        }
    }
}
