// The MainMenu scene as the editor holds it (UIManager, ScreenManager on its UIDocument, the preview hellmet, the camera
// flow and lobby lineup, MapMusic, EnsureBootLoaded), and the Boot scene's dialog views.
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
using static Elbevo.Example.Scenes;

namespace Elbevo.Example
{
    public static class MainMenuScene
    {
        public static void Build()
        {
            // One hellmet prefab serves both the ScreenManager previews and the lobby lineup's
            // figures.
            var hellmetPrefab = Engine.Prefab("Hellmet", Hellmet).GetComponent<HellmetController>();
            // The preview card prefab holds its own camera and an anchor child for the skin
            // preview rig.
            var previewPrefab = Engine.Prefab("Preview", go =>
            {
                var camera = Child(go, "PreviewCamera").AddComponent<Camera>();
                go.AddComponent<SkinPreviewRig>().Set("previewCamera", camera).Set("anchor", Child(go, "Anchor").transform);
            }).GetComponent<SkinPreviewRig>();

            var stations = new GameObject("CameraStations");
            // One camera station per MenuStation value, 10 units apart along x by the value's
            // number at height 2 and z -5; a value of 2 sits at (20, 2, -5).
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
            // Four lineup spots 1.5 units apart along local x: 0, 1.5, 3 and 4.5.
            for (var i = 0; i < spots.Length; i++) (spots[i] = Child(lineupObject, "Spot" + i).transform).localPosition = new Vector3(i * 1.5f, 0f, 0f);
            var lineup = lineupObject.AddComponent<MenuLobbyLineup>().Set("figurePrefab", hellmetPrefab).Set("spots", spots);

            var mainHellmet = new GameObject("PreviewHellmet");
            // Hellmet adds a HellmetController to this object, which is why UIManager can fetch it
            // with GetComponent below.
            Hellmet(mainHellmet);
            // ScreenManager must exist before UIManager, which takes it as a field.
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
            // Called by the Boot scene's builder; each view is its own UIDocument object with its
            // controller beside it.
            Document<ConfirmationBoxController>("ConfirmationBox", "ConfirmationBox");
            Document<ProgressIndicatorController>("ProgressIndicator", "ProgressIndicator");
        }
    }
}
