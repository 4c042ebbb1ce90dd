// The MainMenu scene as the editor holds it (UIManager, ScreenManager on its UIDocument, the preview hellmet, the camera
// flow and lobby lineup, MapMusic, EnsureBootLoaded), the Boot scene's dialog views, and the skin prefabs in Resources.
using System;
using Elbevo.Boot;
using Elbevo.Game.Gameplay.Hellmet;
using Elbevo.Game.Utils;
using Elbevo.Services;
using Elbevo.UI.MenuCamera;
using Elbevo.UI.Preview;
using Elbevo.UI.Screens;
using Elbevo.UI.Views;
using UnityEngine;
using UnityEngine.Host;
using UnityEngine.UIElements;

namespace Elbevo.Example
{
    public static class MainMenuScene
    {
        static readonly string[] Skins = { HellmetController.DefaultSkin, "Default", "Knight", "Pirate", "Robot" };

        public static void Build()
        {
            foreach (var skin in Skins) Engine.RegisterResource("Skins/" + skin, Engine.Prefab(skin, go => SkinParts(go, skin)));
            var hellmetPrefab = Engine.Prefab("Hellmet", Hellmet).GetComponent<HellmetController>();
            var previewPrefab = Engine.Prefab("Preview", go =>
            {
                var camera = Child(go, "PreviewCamera").AddComponent<Camera>();
                go.AddComponent<SkinPreviewRig>().Set("previewCamera", camera).Set("anchor", Child(go, "Anchor").transform);
            }).GetComponent<SkinPreviewRig>();

            var stations = new GameObject("CameraStations");
            var points = Array.ConvertAll((MenuStation[])Enum.GetValues(typeof(MenuStation)), station =>
            {
                var point = Child(stations, station.ToString());
                point.transform.position = new Vector3((int)station * 10f, 2f, -5f);
                return new MenuCameraFlow.StationPoint { station = station, point = point.transform };
            });
            var cameraFlow = new GameObject("Main Camera").AddComponent<MenuCameraFlow>().Set("stations", points);
            cameraFlow.gameObject.AddComponent<Camera>();

            var lineupObject = new GameObject("LobbyLineup");
            var spots = new Transform[4];
            for (var i = 0; i < spots.Length; i++) (spots[i] = Child(lineupObject, "Spot" + i).transform).localPosition = new Vector3(i * 1.5f, 0f, 0f);
            var lineup = lineupObject.AddComponent<MenuLobbyLineup>().Set("figurePrefab", hellmetPrefab).Set("spots", spots);

            var mainHellmet = new GameObject("PreviewHellmet");
            Hellmet(mainHellmet);
            var screenManager = Document<ScreenManager>("MainMenuUI", "MainMenu")
                .Set("previewCardPrefab", previewPrefab).Set("hellmetPreviewPrefab", hellmetPrefab)
                .Set("previewSpawnRoot", new GameObject("Previews").transform)
                .Set("menuCameraFlow", cameraFlow).Set("lobbyLineup", lineup);
            new GameObject("UIManager").AddComponent<UIManager>()
                .Set("screenManager", screenManager).Set("mainHellmetController", mainHellmet.GetComponent<HellmetController>());
            new GameObject("MapMusic").AddComponent<MapMusic>().Set("musicLoop", new AudioClip { name = "MenuTheme" });
            new GameObject("EnsureBootLoaded").AddComponent<EnsureBootLoaded>();
        }

        /// <summary>The Boot scene's views of the confirmation box and the progress indicator.</summary>
        public static void BootViews()
        {
            Document<ConfirmationBoxController>("ConfirmationBox", "ConfirmationBox");
            Document<ProgressIndicatorController>("ProgressIndicator", "ProgressIndicator");
        }

        static T Document<T>(string name, string uxml) where T : Component
        {
            var go = new GameObject(name);
            go.AddComponent<UIDocument>().visualTreeAsset = VisualTreeAsset.Load(ExampleHost.DataFile("UI/Views/" + uxml + ".uxml"));
            return go.AddComponent<T>();
        }

        // The hellmet as its prefab holds it: the smoothed visual with the animator and the four skin renderers.
        static void Hellmet(GameObject go)
        {
            var visual = Child(go, "Visual");
            var hellmet = go.AddComponent<HellmetController>()
                .Set("visualObject", visual.AddComponent<PositionSmoother>())
                .Set("hellmetAnimator", go.AddComponent<HellmetAnimator>().Set("body", visual.transform));
            foreach (var part in new[] { "Helmet", "Face", "Body", "Legs" })
                hellmet.Set(part.ToLowerInvariant() + "Renderer", Child(visual, part).AddComponent<SkinnedMeshRenderer>());
        }

        // A blank skin: one renderer per slot, each with an empty mesh named after the skin.
        static void SkinParts(GameObject go, string skin)
        {
            foreach (var part in new[] { "Helmet", "Face", "Body", "Legs" })
                Child(go, part).AddComponent<SkinnedMeshRenderer>().sharedMesh = new Mesh { name = skin + " " + part };
        }

        static GameObject Child(GameObject parent, string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            return child;
        }
    }
}
