// The GameScene as the editor holds it (match controller, pools with their prefabs, world and map renderers, cameras,
// the HUD and end screen on their documents, the debug HUD, the day/night light) and each shipped map's decoration
// scene (theme, cutout, arena lift, music pulse, fire, rotating decoration, the editor's map preview). Art is blank placeholders.
using System;
using System.IO;
using System.Linq;
using Elbevo.Boot;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Maps;
using Elbevo.Game;
using Elbevo.Game.Gameplay;
using Elbevo.Game.Gameplay.Hellmet;
using Elbevo.Game.Utils;
using Elbevo.Services;
using Elbevo.Services.Installers;
using Elbevo.UI.Screens;
using TMPro;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Animations.Rigging;
using UnityEngine.Host;
using UnityEngine.UI;
using UnityEngine.UIElements;
using Button = UnityEngine.UI.Button;
using static Elbevo.Example.Scenes;

namespace Elbevo.Example
{
    public static class GameScene
    {
        /// <summary>
        /// All names in MapCatalog.Names share the one MapDecoration builder, keyed by their scene
        /// path under Assets/Scenes/Maps.
        /// </summary>
        public static void Register()
        {
            Engine.SceneBuilders["GameScene"] = Build;
            foreach (var map in MapCatalog.Names) Engine.SceneBuilders[$"Assets/Scenes/Maps/{map}.unity"] = MapDecoration;
        }

        /// <summary>
        /// Each component is created before the one whose field refers to it; Set fills a named
        /// field and returns the component, so the calls chain.
        /// </summary>
        static void Build()
        {
            // The scene scope installer, the boot check and the match data sit on their own root
            // objects and take no fields.
            new GameObject("SceneScope").AddComponent<GameSceneInstaller>();
            new GameObject("EnsureBootLoaded").AddComponent<EnsureBootLoaded>();
            new GameObject("MatchData").AddComponent<MatchData>();

            // The pool gets its sizes and one prefab per pooled kind, each built once through
            // Engine.Prefab with a builder callback; the pool keeps the component it needs, not
            // the GameObject. The item prefab gets one child per ItemType name in the value order
            // Enum.GetNames gives, so typeVisuals[i] lines up with the i-th value; the hit-scan
            // prefab likewise gets one blank clip per WeaponType name.
            var pool = new GameObject("ObjectPool").AddComponent<ObjectPool>()
                .Set("numBoxes", 30).Set("numItems", 20).Set("numProjectiles", 10).Set("numVehicles", 4).Set("numTowers", 8)
                .Set("boxScript", Engine.Prefab("Box", Box).GetComponent<BoxScript>())
                .Set("hellmetController", Engine.Prefab("Hellmet", Hellmet).GetComponent<HellmetController>())
                .Set("itemPrefab", Engine.Prefab("Item", go => go.AddComponent<Item>()
                    .Set("typeVisuals", Enum.GetNames(typeof(ItemType)).Select(n => Child(go, n)).ToArray())
                    .gameObject.AddComponent<ConstantRotator>()).GetComponent<Item>())
                .Set("projectile", Engine.Prefab("Projectile", go => go.AddComponent<ProjectileScript>()).GetComponent<ProjectileScript>())
                .Set("hitScan", Engine.Prefab("HitScan", go => go.AddComponent<HitScanScript>().Set("tracer", Child(go, "Tracer").transform)
                    .Set("shotSounds", Enum.GetNames(typeof(WeaponType)).Select(n => new AudioClip { name = n }).ToArray())).GetComponent<HitScanScript>())
                .Set("vehicle", Engine.Prefab("Tank", Vehicle).GetComponent<VehicleScript>())
                .Set("baseManager", Engine.Prefab("Base", go => go.AddComponent<BaseManager>().Set("surface", go.AddComponent<MeshRenderer>())).GetComponent<BaseManager>())
                .Set("baseHouse", Engine.Prefab("BaseHouse", BaseHouse).GetComponent<BaseHouse>())
                .Set("towerPrefab", Engine.Prefab("Tower", go => go.AddComponent<TowerScript>()
                    .Set("surface", go.AddComponent<MeshRenderer>()).Set("head", Child(go, "Head").transform)).GetComponent<TowerScript>());

            // The map object carries the terrain renderer, collider, filter and detail scatter
            // together, and MapRenderer is handed each of them.
            var map = new GameObject("Map");
            var terrain = map.AddComponent<MeshRenderer>();
            // The terrain material has no shader; only its name and the _shaderProperties list
            // with _Control and _WalkMask are set.
            terrain.sharedMaterial = new Material(null) { name = "TerrainSplat" }.Set("_shaderProperties", new[] { "_Control", "_WalkMask" });
            var mapRenderer = map.AddComponent<MapRenderer>().Set("meshRenderer", terrain)
                .Set("meshCollider", map.AddComponent<MeshCollider>()).Set("meshFilter", map.AddComponent<MeshFilter>())
                .Set("detailScatter", map.AddComponent<TerrainDetailScatter>());
            // The edge wall gets its own filter and renderer on a separate root object.
            var edge = new GameObject("MapEdgeWall");
            var edgeWall = edge.AddComponent<MapEdgeWall>().Set("meshFilter", edge.AddComponent<MeshFilter>()).Set("meshRenderer", edge.AddComponent<MeshRenderer>());
            // playOnStart is off here, and WorldRenderer holds this MapMusic together with the map
            // renderer and edge wall.
            var music = new GameObject("MapMusic").AddComponent<MapMusic>().Set("playOnStart", false);
            var worldRenderer = new GameObject("WorldRenderer").AddComponent<WorldRenderer>()
                .Set("mapRenderer", mapRenderer).Set("edgeWall", edgeWall).Set("mapMusic", music);

            // The brain camera as the scene saves it (no CinemachineBrain moves it here): over the map at the far camera's pitch.
            var brain = new GameObject("Main Camera");
            brain.transform.SetPositionAndRotation(new Vector3(19.5f, 20f, 10f), Quaternion.Euler(70f, 0f, 0f));
            // This Camera is what MatchController gets as brainCamera, while CameraManager takes
            // only the transform; the two Cinemachine cameras and the audio listener sit on their
            // own root objects.
            var camera = brain.AddComponent<Camera>();
            new GameObject("CameraManager").AddComponent<CameraManager>()
                .Set("farCam", new GameObject("FarCam").AddComponent<CinemachineCamera>())
                .Set("nearCam", new GameObject("NearCam").AddComponent<CinemachineCamera>())
                .Set("audioListener", new GameObject("AudioListener").AddComponent<AudioListener>().transform)
                .Set("brainCamera", brain.transform);
            // The day/night component and the target cursor sit alone with default fields.
            new GameObject("Sun").AddComponent<DayNightCycle>();
            new GameObject("TargetCursor").AddComponent<Cursor>();

            // Icons are blank sprites: every ItemType value except the first gets one and only the
            // Tank gets a vehicle icon; the same Skip(1) leaves out the first WeaponType value for
            // the HUD's weapon icons.
            var rewardIcons = new RewardIconSet()
                .Set("hellmetIcon", new Sprite()).Set("superHellmetIcon", new Sprite()).Set("cancelIcon", new Sprite())
                .Set("itemIcons", Enum.GetValues(typeof(ItemType)).Cast<ItemType>().Skip(1).Select(i => new RewardIconSet.ItemIcon { item = i, icon = new Sprite() }).ToArray())
                .Set("vehicleIcons", new[] { new RewardIconSet.VehicleIcon { vehicle = VehicleType.Tank, icon = new Sprite() } });
            // Document builds each screen on its own UIDocument loaded from the UXML of that name
            // and adds the controller beside it.
            var hud = Document<IngameHud>("IngameHud", "IngameHud").Set("rewardIcons", rewardIcons)
                .Set("weaponIcons", Enum.GetValues(typeof(WeaponType)).Cast<WeaponType>().Skip(1).Select(w => new IngameHud.WeaponIcon { weapon = w, icon = new Sprite() }).ToArray());
            var endScreen = Document<EndScreen>("EndScreen", "EndScreen");

            // Das uGUI-Debug-Panel: Adressfeld, Verbinden, Start.
            var canvas = new GameObject("DebugCanvas");
            canvas.AddComponent<Canvas>();
            // Kept in a variable because the debug HUD and MatchController must hold the same
            // Button.
            var startButton = Child(canvas, "StartButton").AddComponent<Button>();
            // The controls are canvas children named IpPort, StartButton, ConnectButton and
            // PickDeviceText; Click and Type find the buttons and the input field by these object
            // names.
            var debugHud = canvas.AddComponent<HUD>()
                .Set("ipPort", Child(canvas, "IpPort").AddComponent<TMP_InputField>())
                .Set("startButton", startButton)
                .Set("connectButton", Child(canvas, "ConnectButton").AddComponent<Button>())
                .Set("pickDeviceText", Child(canvas, "PickDeviceText"));

            // Built last, so every reference it takes already exists.
            new GameObject("MatchController").AddComponent<MatchController>()
                .Set("worldRenderer", worldRenderer).Set("ingameHud", hud).Set("endScreen", endScreen)
                .Set("debugHud", debugHud).Set("startButton", startButton).Set("brainCamera", camera);
        }

        /// <summary>A map's decoration scene: the theme on a root object, and the map-scene helpers.</summary>
        static void MapDecoration()
        {
            // A three-minute theme at 120 BPM; grass and debris scattered from the splatmap's red and green channels.
            new GameObject("Theme").AddComponent<MapThemeProvider>().Set("theme", new MapTheme()
                .Set("music", new AudioClip { name = "MapTheme" }.Set("_samples", 180 * 44100)).Set("musicBpm", 120f)
                .Set("overrideDetailLayers", true).Set("detailLayers", new[]
                {
                    new TerrainDetailScatter.DetailLayer { name = "Grass", material = new Material(null) { name = "Grass" }, meshVariants = new[] { new Mesh { name = "Grass" } } },
                    new TerrainDetailScatter.DetailLayer { name = "Debris", material = new Material(null) { name = "Debris" }, meshVariants = new[] { new Mesh { name = "Debris" } },
                        channel = TerrainDetailScatter.SplatChannel.Debris, alignToGround = true, seed = 2 },
                }));
            // The map scene's helper objects keep default fields except where set below.
            new GameObject("Cutout").AddComponent<TerrainCutoutArea>();
            var lift = new GameObject("ArenaLift");
            // One chain child and five impact times 32 seconds apart, from 8 to 136, all within
            // the three-minute theme.
            lift.AddComponent<ArenaLift>().Set("chains", new[] { Child(lift, "Chain").transform })
                .Set("impactTimes", new[] { 8f, 40f, 72f, 104f, 136f }).Set("impactSound", new AudioClip { name = "LiftImpact" });
            var speaker = new GameObject("Speaker");
            // MusicPulse and FireFlicker each drive a Light added to their own object.
            speaker.AddComponent<MusicPulse>().Set("pulseLight", speaker.AddComponent<Light>());
            var fire = new GameObject("Fire");
            fire.AddComponent<FireFlicker>().Set("flickerLight", fire.AddComponent<Light>());
            var lamp = new GameObject("Lamp");
            // LightShake's target is the lamp's own transform.
            lamp.AddComponent<LightShake>().Set("target", lamp.transform);
            new GameObject("Windmill").AddComponent<ConstantRotator>();
            new GameObject("MapPreview").AddComponent<MapPreview>();
        }

        /// <summary>The debug HUD is uGUI: a click reaches its shown buttons by object name.</summary>
        public static bool Click(string name)
        {
            // With FindObjectsSortMode.None the order is not set, so if two buttons share a name
            // either may be clicked. The button turns into bool through UnityEngine.Object's
            // implicit conversion: false when no button has that name, and then nothing is
            // invoked.
            var button = UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None).FirstOrDefault(b => b.name == name);
            button?.onClick.Invoke();
            return button;
        }

        /// <summary>Types into the debug HUD's shown input field of that name.</summary>
        public static bool Type(string name, string text)
        {
            var field = UnityEngine.Object.FindObjectsByType<TMP_InputField>(FindObjectsSortMode.None).FirstOrDefault(f => f.name == name);
            // The text is appended, not replacing what is there: typing "12" into a field holding
            // "1" leaves "112".
            if (field) field.text += text;
            return field;
        }

        /// <summary>The shown uGUI controls of the debug HUD, for the screen command.</summary>
        public static string Dump()
        {
            var shown = UnityEngine.Object.FindObjectsByType<Selectable>(FindObjectsSortMode.None);
            // Each control gives one line with its type and object name, input fields adding their
            // text in quotes, e.g. Button StartButton; with no Selectable the result is empty,
            // header included.
            return shown.Length == 0 ? "" : string.Concat(shown.Select(c => $"{c.GetType().Name} {c.name}{(c is TMP_InputField f ? $" \"{f.text}\"" : "")}\n").Prepend("== HUD (uGUI) ==\n"));
        }

        /// <summary>
        /// BoxScript sits on the root, the PositionSmoother and BoxRotator on the Visual child.
        /// </summary>
        static void Box(GameObject go)
        {
            var visual = Child(go, "Visual");
            go.AddComponent<BoxScript>().Set("visualObject", visual.AddComponent<PositionSmoother>()).Set("boxRotator", visual.AddComponent<BoxRotator>())
                .Set("boxDestroySound", new AudioClip { name = "BoxDestroy" });
        }

        static void BaseHouse(GameObject go)
        {
            // Built first so BaseHouse can take it as a field; fires come from one particle prefab
            // at the Fire0 and Fire1 children.
            var fire = go.AddComponent<DamageFireEffects>()
                .Set("fireEffectPrefabs", new[] { Engine.Prefab("Fire", f => f.AddComponent<ParticleSystem>()) })
                .Set("fireSpawnPoints", new[] { Child(go, "Fire0").transform, Child(go, "Fire1").transform });
            // The explosion prefab carries UVScrollOnce and SelfDestruct.
            go.AddComponent<BaseHouse>().Set("surface", go.AddComponent<MeshRenderer>()).Set("fireEffects", fire).Set("explosionSound", new AudioClip { name = "Explosion" })
                .Set("explosion", Engine.Prefab("Explosion", e => e.AddComponent<UVScrollOnce>().gameObject.AddComponent<SelfDestruct>()));
        }

        static void Vehicle(GameObject go)
        {
            // Visual, Turret, Barrel and Muzzle each nest in the one before; VehicleVisual gets
            // the turret, barrel and muzzle plus a Seat child as hellmet attach point.
            var visual = Child(go, "Visual");
            var turret = Child(visual, "Turret");
            var barrel = Child(turret, "Barrel");
            var muzzle = Child(barrel, "Muzzle");
            // The muzzle flash starts inactive.
            muzzle.SetActive(false);
            go.AddComponent<VehicleScript>().Set("visualObject", visual.AddComponent<VehicleVisual>()
                .Set("hellmetAttachPoint", Child(visual, "Seat").transform).Set("turret", turret.transform)
                .Set("barrel", barrel.transform).Set("muzzleFlash", muzzle));
            // RotationSmoother goes on the visual after VehicleVisual.
            visual.AddComponent<RotationSmoother>();
        }
    }
}
