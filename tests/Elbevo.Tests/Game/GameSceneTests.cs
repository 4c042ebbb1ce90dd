/*
 * Plays the GameScene on the engine host and checks what the player sees against the simulation.
 * StartLocalMatch resets persistent data, starts the scene, picks a device, clicks the debug start
 * button and runs a number of frames. Tests then read or change the newest simulation world taken
 * from the match controller's private ring. Because the controller continues from that world,
 * changes made to it show up in later frames. Results are read through UI lookups, the object
 * pools, rendered meshes and reflection into private fields. Tests that start the host end with
 * ExampleHost.Stop.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Maps;
using Elbevo.Example;
using Elbevo.Game;
using Elbevo.Game.Utils;
using Elbevo.Tests.Boot;
using TMPro;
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
        static void StartLocalMatch(int frames = 30)
        {
            BootTests.UseFreshData();
            ExampleHost.Start("GameScene");
            Frames(2);
            InputHost.Press("Attack");
            // Click returns whether the button was found, so a missing button fails here and not
            // in a later assertion.
            Assert.True(GameScene.Click("StartButton"));
            Frames(frames);
        }

        /// <summary>
        /// Each frame is 1/60 s, so Frames(60) is one second of game time.
        /// </summary>
        static void Frames(int count) { for (var i = 0; i < count; i++) Engine.Frame(1f / 60f); }

        static string Text(string name) => ((TextElement)UIToolkitHost.Find(name)).text;

        /// <summary>The newest world in the match controller's ring.</summary>
        static World Newest()
        {
            // The ring is a private field. Its slots are not ordered, so the world with the
            // highest tick is taken as the newest.
            var ring = (World[])typeof(MatchController).GetField("_stateData", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(Object.FindFirstObjectByType<MatchController>());
            return ring.OrderByDescending(w => w._tick).First();
        }

        /// <summary>One vertex per height sample, a row per z, an eighth of a metre per height step.</summary>
        static IEnumerable<Vector3> TerrainVertices(MapData map)
        {
            var heights = map.VisualHeightMap;
            var width = heights.GetLength(0);
            // Sample i sits at x = i % width and z = i / width, and heights is indexed [x, z].
            // With width 4, sample 6 gives x 2, z 1 and height heights[2, 1] * HeightScale.
            return Enumerable.Range(0, heights.Length).Select(i => new Vector3(i % width, heights[i % width, i / width] * World.HeightScale, i / width));
        }

        [Fact]
        public void HudStart_PlaysLocalMatch()
        {
            StartLocalMatch();
            var newest = Newest();

            // After 30 frames, more than 20 ticks must have run.
            Assert.True(newest._tick > 20);
            // Each hellmet in the world has exactly one active pooled object.
            Assert.Equal(newest._hellmetCount, ObjectPool.Instance.HellmetPool.GetAllActive().Count);
            Assert.Null(UIToolkitHost.Find("endScreen"));
            ExampleHost.Stop();
        }

        [Fact]
        public void Hud_ShowsTimeHealthAndMinimapMarkers()
        {
            StartLocalMatch();

            // The clock must read as minutes, a colon and two digits of seconds, such as 3:05.
            Assert.Matches(@"^\d+:\d\d$", Text("timeLabel"));
            // A full-health hellmet shows "100".
            Assert.Equal("100", Text("healthLabel"));
            // The minimap places its markers (bases, boxes, hellmets) beside the terrain image.
            Assert.True(UIToolkitHost.Find("minimapContent").Children().Count() > 1);
            ExampleHost.Stop();
        }

        [Fact]
        public void HeldMove_MovesThePlayersHellmet()
        {
            StartLocalMatch();
            // _elbevo[0] is the local player's hellmet. Positions are System.Numerics vectors,
            // hence the distance call below.
            var before = Newest()._elbevo[0]._position;

            InputHost.Hold("Move", new Vector2(0, 1));
            Frames(30);
            InputHost.Release("Move");

            // Half a second of held movement must cover more than half a metre.
            Assert.True(System.Numerics.Vector3.Distance(before, Newest()._elbevo[0]._position) > 0.5f);
            ExampleHost.Stop();
        }

        [Fact]
        public void MapWidePulse_CountsBeatsWithTheMusic()
        {
            StartLocalMatch();
            var visuals = Object.FindFirstObjectByType<WorldRenderer>().GetComponent<MusicReactiveVisuals>();
            // _lastBeatIndex is private, so it is read by reflection before and after the second
            // of play.
            var beat = typeof(MusicReactiveVisuals).GetField("_lastBeatIndex", BindingFlags.NonPublic | BindingFlags.Instance);
            var before = (int)beat.GetValue(visuals);

            // One second of music at the theme's 120 BPM is two beats.
            Frames(60);

            // Two beats are expected. The range of 1 to 3 allows for a beat landing on either side
            // of a frame boundary.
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

            // "SIEG!" is the text the end screen's label shows for a victory.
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
            // The map's scene, looked up by its asset path, must be unloaded as well.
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
            // Only the first _hellmetCount entries are live. Base 1 is the local player's base.
            for (var i = 0; i < newest._hellmetCount; i++)
                if (newest._elbevo[i]._baseId == 1) newest._elbevo[i]._health = 0;
            Frames(5);
            newest = Newest();
            // The label ends with the name of the player being watched.
            Assert.EndsWith(": Bot 1", Text("spectateLabel"));
            Assert.True(CameraManager.Instance.TryGetObservedPosition(out var observed));
            // The camera must observe the exact position of the visual for the bot base's active
            // hellmet.
            Assert.True(ObjectPool.Instance.HellmetPool.TryGetById(newest._bases[1]._hellmetIds[newest._bases[1]._activeHellmetIndex], out var followed));
            Assert.Equal(followed.VisualObject.transform.position, observed);

            // A new hellmet of the player's own hides the label again.
            newest.SpawnHellmet(1, 0, false);
            Frames(5);
            Assert.Null(UIToolkitHost.Find("spectateLabel"));
            ExampleHost.Stop();
        }

        [Theory]
        [InlineData(30)]
        // Left in the frame of the start: the map's decoration scene is still loading, and is unloaded once loaded.
        [InlineData(0)]
        public void MenuAction_OpensPauseMenu_LeavingReturnsToMenu(int framesPlayed)
        {
            // With 0 frames, the pause menu opens in the same frame the match starts.
            StartLocalMatch(framesPlayed);
            InputHost.Press("Menu");
            // The menu appears on the press itself, before any frame runs.
            Assert.NotNull(UIToolkitHost.Find("pauseMenu"));

            UIToolkitHost.Click("leaveGameButton");
            // Leaving asks for confirmation first, and scenes change only after that click.
            UIToolkitHost.Click("confirmationConfirmButton");
            Frames(3);
            Assert.True(SceneManager.GetSceneByName("MainMenu").isLoaded);
            Assert.False(SceneManager.GetSceneByName("GameScene").isLoaded);
            Assert.False(SceneManager.GetSceneByPath("Assets/Scenes/Maps/Prototype.unity").isLoaded);
            ExampleHost.Stop();
        }

        [Fact]
        public void SuperFighterInATurningTank_TankVisualStaysAligned_FallenFighterReturnsToThePoolWithoutItsBuff()
        {
            StartLocalMatch();
            // The player's hellmet under the BigHeart buff, at the wheel of its base's tank.
            var world = Newest();
            // The vehicle is added straight into the world's array and count. It belongs to base
            // 1, has the hellmet as its driver, has full health and sits at the hellmet's
            // position.
            world._elbevo[0]._isSuper = true;
            world._elbevo[0]._vehicleId = 1;
            world._vehicles[world._vehicleCount++] = new VehicleState { _id = 1, _predictionId = world.NextPredictionId(), _baseId = 1,
                _driverId = world._elbevo[0]._id, _health = VehicleState.MaxHealth, _position = world._elbevo[0]._position };
            Frames(5);
            Assert.True(ObjectPool.Instance.HellmetPool.TryGetById(world._elbevo[0]._id, out var fighter));
            Assert.True(ObjectPool.Instance.VehiclePool.TryGetById(1, out var tank));
            // Inactive children are included so the effect can be found again once it is switched
            // off.
            var superEffect = fighter.GetComponentsInChildren<Transform>(true).Single(t => t.name == "SuperEffect").gameObject;
            Assert.True(superEffect.activeSelf);

            // Turning: the tank's visual, whose smoothing nothing switched on, turns with the tank.
            InputHost.Hold("Move", new Vector2(1, 0));
            Frames(10);
            InputHost.Release("Move");
            Assert.NotEqual(Quaternion.identity, tank.transform.rotation);
            // The root turns while the visual keeps an identity local rotation, so the visual
            // follows its parent exactly.
            Assert.Equal(Quaternion.identity, tank.VisualObject.transform.localRotation);

            // The fighter falls in its seat and goes back to the pool.
            Newest()._elbevo[0]._health = 0;
            Frames(5);
            Assert.False(fighter.gameObject.activeSelf);
            // The effect is off as well, so a hellmet taken from the pool later does not show the
            // buff.
            Assert.False(superEffect.activeSelf);
            ExampleHost.Stop();
        }

        [Fact]
        public void BuildWheel_AimedWithTheMouse_SetsTheBuildOrder()
        {
            StartLocalMatch();
            // The wheel opens where the pointer is when SwitchTask is held.
            InputHost.PointAt(400, 300);
            InputHost.Hold("SwitchTask", 1f);
            Assert.NotNull(UIToolkitHost.Find("buildWheel"));

            // Straight down from where the wheel opened: the fourth segment clockwise from the top.
            InputHost.PointAt(400, 200);
            Frames(2);
            // Releasing SwitchTask closes the wheel and applies the chosen segment as base 1's
            // build order.
            InputHost.Release("SwitchTask");
            Frames(2);

            Assert.Null(UIToolkitHost.Find("buildWheel"));
            Assert.Equal(BoxBuildType.Dominator, Newest()._bases[0]._buildOrder);
            ExampleHost.Stop();
        }

        [Fact]
        public void EnemyNameplate_ShowsPlayerName_HealthBarDropsOnHit()
        {
            StartLocalMatch();
            var newest = Newest();
            // The first hellmet owned by base 2, the bot.
            var bot = Enumerable.Range(0, newest._hellmetCount).First(i => newest._elbevo[i]._baseId == 2);
            Assert.True(ObjectPool.Instance.HellmetPool.TryGetById(newest._elbevo[bot]._id, out var hellmet));
            // Only active children are searched, and exactly one fill must exist.
            var fill = hellmet.GetComponentsInChildren<RectTransform>(false).Single(r => r.name == "HealthFill");

            Assert.Equal("Bot 1", hellmet.GetComponentsInChildren<TextMeshProUGUI>(false).Single().text);
            Assert.Equal(1f, fill.localScale.x);

            newest._elbevo[bot]._health = 40;
            Frames(5);
            // Health 40 out of 100 scales the fill to 0.4 on x.
            Assert.Equal(0.4f, fill.localScale.x, 3);
            ExampleHost.Stop();
        }

        [Fact]
        public void LocalMatch_BuildsTerrainFromMapData_ScattersGrassAndDebris()
        {
            StartLocalMatch();
            Assert.True(MapCatalog.TryBuild("Prototype", out var map));

            // The mesh must match the map's height samples vertex for vertex, in the same order.
            Assert.Equal(TerrainVertices(map), Object.FindFirstObjectByType<MapRenderer>().GetComponent<MeshFilter>().mesh.vertices);

            // The scatter draws its instances in batches of one mesh each; the map's theme brings both layers.
            var batches = (IEnumerable)typeof(TerrainDetailScatter).GetField("_batches", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(Object.FindFirstObjectByType<TerrainDetailScatter>());
            // Each batch's public _mesh and _transforms fields are read by reflection. Instance
            // counts are grouped by mesh name, so each layer is summed across its batches.
            var instances = batches.Cast<object>().ToLookup(b => ((Mesh)b.GetType().GetField("_mesh").GetValue(b)).name,
                b => ((Matrix4x4[])b.GetType().GetField("_transforms").GetValue(b)).Length);
            Assert.True(instances["Grass"].Sum() > 0);
            Assert.True(instances["Debris"].Sum() > 0);
            ExampleHost.Stop();
        }

        [Fact]
        public void MapScene_OpenedInEditMode_PreviewsTerrainAndSpawns()
        {
            // Opens the map scene in edit mode instead of play, so only editor-time components
            // run.
            ExampleHost.Edit("Assets/Scenes/Maps/Prototype.unity");
            Frames(1);
            Assert.True(MapCatalog.TryBuild("Prototype", out var map));
            var preview = Object.FindFirstObjectByType<MapPreview>();

            Assert.Equal(TerrainVertices(map), preview.transform.GetChild(0).GetComponent<MeshFilter>().sharedMesh.vertices);
            // Spawn points are stored as (_x, _y) and are drawn as wire spheres on the world x and
            // z axes.
            var spheres = Gizmos.drawn.Where(d => d.kind == "WireSphere").Select(d => (d.position.x, d.position.z)).ToList();
            Assert.All(map.SpawnPoints, s => Assert.Contains(((float)s._x, (float)s._y), spheres));

            // Disabling the preview removes its generated child.
            preview.enabled = false;
            Assert.Equal(0, preview.transform.childCount);
        }

        [Fact]
        public void HeldAttack_PlaysPooledShotSoundAtTheShooter()
        {
            StartLocalMatch();
            // The shot leaves the hellmet one metre over its feet.
            var muzzle = Newest()._elbevo[0]._position.FromVec3() + Vector3.up;

            InputHost.Hold("Attack", 1f);
            Frames(5);
            InputHost.Release("Attack");

            var sources = Object.FindFirstObjectByType<AudioPlayer>().GetComponentsInChildren<AudioSource>(true);
            // A pooled sound source whose name starts with "Sfx" must sit exactly at the muzzle.
            Assert.Contains(sources, s => s.name.StartsWith("Sfx") && s.transform.position == muzzle);
            ExampleHost.Stop();
        }

        [Fact]
        public void MatchClockRunning_SunClimbsAndBrightens()
        {
            StartLocalMatch();
            var sun = Object.FindFirstObjectByType<DayNightCycle>().GetComponent<Light>();
            // The sun's elevation, its intensity and the clock text are captured before the two
            // seconds run.
            var (elevation, intensity, clock) = (sun.transform.eulerAngles.x, sun.intensity, Text("timeLabel"));

            // Two seconds of the match in the morning: the sun rises higher and shines brighter.
            Frames(120);

            // The clock text must change, proving the match time advanced.
            Assert.NotEqual(clock, Text("timeLabel"));
            Assert.True(sun.transform.eulerAngles.x > elevation);
            Assert.True(sun.intensity > intensity);
            ExampleHost.Stop();
        }
    }
}
