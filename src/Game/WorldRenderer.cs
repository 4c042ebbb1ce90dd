using System;
using System.Collections.Generic;
using System.Linq;

using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Maps;
using Elbevo.Core.Networking.Types.Types;
using Elbevo.Core.Networking.Types.Types.SnapshotTemplates;
using Elbevo.Game.Gameplay;
using Elbevo.Game.Gameplay.Hellmet;
using Elbevo.Services;
using Elbevo.Services.Interfaces;

using Reflex.Attributes;

using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace Elbevo.Game
{
    public class WorldRenderer : MonoBehaviour
    {
        [Inject]
        private IAudioManager _audioManager;

        [SerializeField]
        private MapRenderer mapRenderer;

        // Optional: die Kartenkante, die als Wand leuchtet. Ohne sie bleibt die
        // Grenze unsichtbar -- das ist noch keine Fehlermeldung.
        [Tooltip(
            "Optional. Wand aus Licht auf der Kartenkante, die aufleuchtet, wenn der Spieler an den Rand kommt. Ohne sie bleibt die Kartengrenze unsichtbar."
        )]
        [SerializeField]
        private MapEdgeWall edgeWall;

        // Optional: bekommt beim Kartenaufbau das Stueck aus dem MapTheme. Fehlt die Zuweisung,
        // bleibt die Musik aus und es gibt eine Warnung, sofern das Theme Musik mitbringt.
        [Tooltip("Optional. Bekommt beim Kartenaufbau das Stueck aus dem MapTheme gereicht.")]
        [SerializeField]
        private MapMusic mapMusic;

        private const string MapScenePathFormat = "Assets/Scenes/Maps/{0}.unity";

        private string _loadedMapScenePath;
        private MusicReactiveVisuals _musicVisuals;

        /// <summary>
        /// One flag per RenderStage, indexed by the enum value, so the array length follows the
        /// enum when stages are added.
        /// </summary>
        private readonly bool[] _stageFailed = new bool[Enum.GetValues(typeof(RenderStage)).Length];

        // --- Umfeld-Einstellung je Karte ---
        // Nichts wird ueberschrieben, bevor eine Karte wirklich mit einem Theme geladen wird --
        // in der Lobby bleibt die Szene unangetastet. Wird ein Theme durch ein anderes ersetzt,
        // ist immer das eigentliche Szenen-Original der Stand, nie ein Zwischenstand. Beim
        // Entladen der Kulisse gelten die urspruenglichen Einstellungen wieder.

        private bool _ambientOverridden;
        private AmbientMode _originalAmbientMode;
        private Color _originalAmbientSky;
        private Color _originalAmbientEquator;
        private Color _originalAmbientGround;
        private float _originalAmbientIntensity;

        private bool _skyOverridden;
        private Material _originalSkybox;
        private bool _originalFog;
        private FogMode _originalFogMode;
        private Color _originalFogColor;
        private float _originalFogDensity;

        // Nur der Post-Processing-Schalter der Basis-Kamera; das Volume bleibt Szenen-Sache.
        private UniversalAdditionalCameraData _postProcessingCamera;
        private bool _originalPostProcessing;

        public void Init(World world, string mapName)
        {
            // Without a valid map name or catalog entry, no base sites are set and the map is
            // still drawn.
            if (
                !string.IsNullOrWhiteSpace(mapName)
                && MapCatalog.TryBuild(mapName, out MapData mapData)
            )
                mapRenderer.SetBaseSites(mapData.SpawnPoints);

            mapRenderer.DrawMap(world);

            if (edgeWall)
                edgeWall.Build(world._visualHeightMap);

            // Runs after DrawMap, because the cutouts and theme from the scene are passed to the
            // mapRenderer that has already been drawn.
            LoadMapVisuals(mapName);
        }

        // Deko und Umfeld-Einstellung liegen gemeinsam in einer Szene je Map. Sie wird
        // additiv geladen, nach dem Kartenaufbau.
        private void LoadMapVisuals(string mapName)
        {
            if (string.IsNullOrWhiteSpace(mapName))
                return;

            string path = string.Format(MapScenePathFormat, mapName);
            Scene loaded = SceneManager.GetSceneByPath(path);

            if (loaded.isLoaded)
            {
                // Die Szene ist bereits geladen (z.B. im Editor) -- nicht ein zweites Mal laden,
                // sondern uebernehmen.
                UseAlreadyLoadedMapScene(loaded);
                return;
            }

            // Fehlt die Szene oder steht sie nicht in den Build Settings, wuerde der Ladeauftrag
            // mit einer Unity-Fehlermeldung enden. Stattdessen warnen und ohne Theme weiter.
            if (!Application.CanStreamedLevelBeLoaded(path))
            {
                Debug.LogWarning(
                    $"[WorldRenderer] Keine Kulissenszene fuer '{mapName}' ({path} fehlt oder steht nicht in den Build Settings)."
                );
                ApplyTheme(null);
                return;
            }

            // The path is stored before the asynchronous load finishes. If UnloadMapVisuals clears
            // it while loading is still running, the scene is unloaded once it has loaded.
            _loadedMapScenePath = path;
            SceneManager
                .LoadSceneAsync(path, LoadSceneMode.Additive)
                .completed += _ =>
                {
                    if (_loadedMapScenePath == path) ApplyThemeFrom(path);
                    else SceneManager.UnloadSceneAsync(SceneManager.GetSceneByPath(path));
                };
        }

        /// <summary>Die bereits vorhandene Kulisse wird wie eine frisch geladene behandelt.</summary>
        private void UseAlreadyLoadedMapScene(Scene scene)
        {
            // Ist die Kulisse die aktive Szene, wird die eigene Szene wieder aktiv gesetzt.
            if (SceneManager.GetActiveScene() == scene)
                SceneManager.SetActiveScene(gameObject.scene);

            Debug.Log(
                $"[WorldRenderer] Kulissenszene '{scene.name}' ist bereits geladen und wird uebernommen statt ein zweites Mal geladen."
            );
            ApplyThemeFrom(scene.path);
        }

        private void ApplyThemeFrom(string scenePath)
        {
            // Die Musik-Visuals des vorigen Themes vor jedem Neuanlegen beenden.
            StopMusicVisuals();

            Scene scene = SceneManager.GetSceneByPath(scenePath);
            if (!scene.isLoaded)
            {
                ApplyTheme(null);
                return;
            }

            MapThemeProvider provider = null;
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                // Der erste Provider mit gesetztem Theme unter den Wurzelobjekten gilt.
                if (root.TryGetComponent(out MapThemeProvider found) && found.Theme)
                {
                    provider = found;
                    break;
                }
            }
            MapTheme theme = provider ? provider.Theme : null;

            ApplyTheme(theme);
            ApplyCutoutsFrom(scene);
            InitArenaLiftsFrom(scene);
            InitMusicPulsesFrom(scene);
            InitFireFlickersFrom(scene);
            InitMusicVisualsFrom(scene, theme);
        }

        /// <summary>
        /// Die FireFlicker der Szene mit dem AudioManager verbinden. Ohne AudioManager geschieht
        /// nichts; eine Szene ohne Feuer meldet nichts.
        /// </summary>
        private void InitFireFlickersFrom(Scene scene)
        {
            if (_audioManager == null)
                return;

            foreach (GameObject root in scene.GetRootGameObjects())
            {
                // Inaktive Objekte einschliessen.
                foreach (
                    FireFlicker flicker in root.GetComponentsInChildren<FireFlicker>(includeInactive: true)
                )
                    flicker.Init(_audioManager);
            }
        }

        /// <summary>
        /// Die ArenaLifts der Szene mit dem AudioManager verbinden. Ohne AudioManager bleiben sie
        /// stehen und es gibt eine Warnung. Eine Szene ganz ohne Lift ist keine Meldung wert.
        /// </summary>
        private void InitArenaLiftsFrom(Scene scene)
        {
            // Inaktive mitzaehlen.
            int count = 0;
            foreach (GameObject root in scene.GetRootGameObjects())
            foreach (
                ArenaLift lift in root.GetComponentsInChildren<ArenaLift>(
                    includeInactive: true
                )
            )
            {
                count++;
                if (_audioManager != null)
                    lift.Init(_audioManager);
            }

            // Without a manager the lifts are still counted, so the warning appears only when the
            // scene actually contains lifts.
            if (count > 0 && _audioManager == null)
                Debug.LogWarning(
                    "[WorldRenderer] ArenaLift in der Kulisse gefunden, aber kein IAudioManager injiziert -- die Arena bleibt stehen."
                );
        }

        /// <summary>
        /// Die Musik-Impulse in der Szene verbinden. Eine Szene ohne Deko meldet nichts; ohne
        /// AudioManager bleibt die Deko ruhig und es gibt eine Warnung.
        /// </summary>
        private void InitMusicPulsesFrom(Scene scene)
        {
            int count = 0;
            foreach (GameObject root in scene.GetRootGameObjects())
            foreach (MusicPulse pulse in root.GetComponentsInChildren<MusicPulse>(includeInactive: true))
            {
                count++;
                if (_audioManager != null)
                    pulse.Init(_audioManager);
            }

            if (count > 0 && _audioManager == null)
                Debug.LogWarning(
                    "[WorldRenderer] MusicPulse in der Kulisse gefunden, aber kein IAudioManager injiziert -- die Deko bleibt ruhig."
                );
        }

        /// <summary>
        /// Ein MusicReactiveVisuals auf diesem Objekt fuer Themes mit BPM oder Musik-Mood. Ohne
        /// AudioManager, ohne Theme oder ohne beides geschieht nichts.
        /// </summary>
        private void InitMusicVisualsFrom(Scene scene, MapTheme theme)
        {
            // Immer erst abraeumen, auch wenn das neue Theme gar nichts mehr tut.
            StopMusicVisuals();

            // A theme with no BPM and no music mood gets no component; a component left from
            // earlier stays stopped.
            if (_audioManager == null || !theme || (theme.MusicBpm <= 0f && !theme.HasMusicMood))
                return;

            if (!_musicVisuals)
                _musicVisuals = gameObject.AddComponent<MusicReactiveVisuals>();

            _musicVisuals.Begin(_audioManager, theme, scene);
        }

        private void StopMusicVisuals()
        {
            if (_musicVisuals)
                _musicVisuals.End();
        }

        /// <summary>
        /// Die TerrainCutoutAreas der Szene (auch inaktive) sammeln und ihre Rechtecke an den
        /// MapRenderer geben.
        /// </summary>
        private void ApplyCutoutsFrom(Scene scene)
        {
            System.Collections.Generic.List<UnityEngine.Rect> rects =
                new System.Collections.Generic.List<UnityEngine.Rect>();
            foreach (GameObject root in scene.GetRootGameObjects())
            foreach (
                TerrainCutoutArea cutout in root.GetComponentsInChildren<TerrainCutoutArea>(true)
            )
                rects.Add(cutout.WorldRect);

            mapRenderer.ApplyCutouts(rects);
        }

        /// <summary>
        /// Kartenrand, Terrain, Umfeld und Musik bekommen das Theme. Ohne Theme bekommt der
        /// Kartenrand null und die Musik wird geleert.
        /// </summary>
        private void ApplyTheme(MapTheme theme)
        {
            if (edgeWall)
                edgeWall.ApplyTheme(theme);

            if (theme)
                mapRenderer.ApplyTheme(theme);

            if (theme && theme.OverrideAmbient)
                ApplyAmbient(theme);

            if (theme && (theme.OverrideSky || theme.OverrideFog))
                ApplySky(theme);

            // Only turned on, never off; a later theme without post-processing keeps it enabled
            // until the next restore.
            if (theme && theme.EnablePostProcessing)
                EnablePostProcessing();

            // Ohne zugewiesene MapMusic nur warnen, wenn das Theme Musik mitbringt.
            if (mapMusic)
                mapMusic.SetTrack(theme ? theme.Music : null);
            else if (theme && theme.Music)
                Debug.LogWarning(
                    "[WorldRenderer] mapMusic ist nicht zugewiesen -- die Musik aus dem MapTheme bleibt ungehoert."
                );
        }

        /// <summary>
        /// Die Umgebungslicht-Farben aus dem Theme setzen. Der Ausgangsstand wird nur einmal
        /// gemerkt, vor der ersten Aenderung; ein Zweitwechsel setzt aus dem Merkstand ein,
        /// niemals aus einem Zwischenwert.
        /// </summary>
        private void ApplyAmbient(MapTheme theme)
        {
            // On a second theme the stored originals are kept, so a restore always returns to the
            // scene's starting state.
            if (!_ambientOverridden)
            {
                _originalAmbientMode = RenderSettings.ambientMode;
                _originalAmbientSky = RenderSettings.ambientSkyColor;
                _originalAmbientEquator = RenderSettings.ambientEquatorColor;
                _originalAmbientGround = RenderSettings.ambientGroundColor;
                _originalAmbientIntensity = RenderSettings.ambientIntensity;
                _ambientOverridden = true;
            }

            // Dreifarbiges Umgebungslicht aus dem Theme, Intensitaet fest auf 1.
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = theme.AmbientSky;
            RenderSettings.ambientEquatorColor = theme.AmbientEquator;
            RenderSettings.ambientGroundColor = theme.AmbientGround;
            RenderSettings.ambientIntensity = 1f;
        }

        private void RestoreAmbient()
        {
            if (!_ambientOverridden)
                return;

            RenderSettings.ambientMode = _originalAmbientMode;
            RenderSettings.ambientSkyColor = _originalAmbientSky;
            RenderSettings.ambientEquatorColor = _originalAmbientEquator;
            RenderSettings.ambientGroundColor = _originalAmbientGround;
            RenderSettings.ambientIntensity = _originalAmbientIntensity;
            _ambientOverridden = false;
        }

        // --- Himmel/Nebel (MapTheme.OverrideSky/OverrideFog) ---

        private void ApplySky(MapTheme theme)
        {
            // Skybox and fog are saved together even if the theme only overrides one of them,
            // because RestoreSky resets both.
            if (!_skyOverridden)
            {
                _originalSkybox = RenderSettings.skybox;
                _originalFog = RenderSettings.fog;
                _originalFogMode = RenderSettings.fogMode;
                _originalFogColor = RenderSettings.fogColor;
                _originalFogDensity = RenderSettings.fogDensity;
                _skyOverridden = true;
            }

            if (theme.OverrideSky)
                RenderSettings.skybox = theme.Skybox;

            // Nebel nur, wenn das Theme ihn verlangt -- nur der Himmel getauscht, ohne
            // OverrideFog, laesst den vorigen Nebel unveraendert.
            if (theme.OverrideFog)
            {
                RenderSettings.fog = true;
                RenderSettings.fogMode = UnityEngine.FogMode.ExponentialSquared;
                RenderSettings.fogColor = theme.FogColor;
                RenderSettings.fogDensity = theme.FogDensity;
            }
        }

        private void RestoreSky()
        {
            if (!_skyOverridden)
                return;

            RenderSettings.skybox = _originalSkybox;
            RenderSettings.fog = _originalFog;
            RenderSettings.fogMode = _originalFogMode;
            RenderSettings.fogColor = _originalFogColor;
            RenderSettings.fogDensity = _originalFogDensity;
            _skyOverridden = false;
        }

        private void EnablePostProcessing()
        {
            // Die erste Basis-Kamera der eigenen Szene bekommt Post-Processing; der Ausgangswert
            // wird nur einmal gemerkt.
            foreach (Camera camera in FindObjectsByType<Camera>(FindObjectsSortMode.None))
            {
                // Only cameras in this object's scene count, not cameras in the decoration scene.
                if (camera.gameObject.scene != gameObject.scene)
                    continue;

                if (
                    !camera.TryGetComponent(out UniversalAdditionalCameraData cameraData)
                    || cameraData.renderType != CameraRenderType.Base
                )
                    continue;

                // Only the first camera found keeps its original value. A camera that was already
                // changed is not saved again.
                if (_postProcessingCamera == null)
                {
                    _postProcessingCamera = cameraData;
                    _originalPostProcessing = cameraData.renderPostProcessing;
                }

                cameraData.renderPostProcessing = true;
                return;
            }

            // Only reached when the loop finds no base camera with UniversalAdditionalCameraData
            // in this scene.
            Debug.LogWarning(
                "[WorldRenderer] Das Theme verlangt Post-Processing, aber in der GameScene steckt keine Basis-Kamera."
            );
        }

        private void RestorePostProcessing()
        {
            if (_postProcessingCamera)
                _postProcessingCamera.renderPostProcessing = _originalPostProcessing;

            // Cleared even when the camera has already been destroyed, so the next theme saves a
            // fresh original value.
            _postProcessingCamera = null;
        }

        private void OnDestroy()
        {
            StopMusicVisuals();
            RestoreAmbient();
            RestoreSky();
            RestorePostProcessing();
        }

        /// <summary>
        /// Unity entlaedt eine ueber SceneManager.LoadSceneAsync(Additive) geladene Kulisse nicht
        /// von selbst -- das geschieht hier. Setzt ausserdem Umfeld, Himmel, Post-Processing und
        /// Musik-Visuals zurueck. Mehrfacher Aufruf ist unschaedlich.
        /// </summary>
        public void UnloadMapVisuals()
        {
            // Sitzungsweiter Zustand muss weg, unabhaengig davon, ob eine Kulisse geladen ist.
            StopMusicVisuals();
            RestoreAmbient();
            RestoreSky();
            RestorePostProcessing();

            // Immer wegraeumen, auch ohne geladene Kulisse: der Kartenrand bliebe sonst stehen.
            if (edgeWall)
                edgeWall.Clear();

            // A map scene that was already open and taken over was never stored in
            // _loadedMapScenePath, so it is not unloaded here.
            if (string.IsNullOrEmpty(_loadedMapScenePath))
                return;

            Scene scene = SceneManager.GetSceneByPath(_loadedMapScenePath);
            // Cleared before unloading, so a second call does nothing.
            _loadedMapScenePath = null;

            if (scene.isLoaded)
                SceneManager.UnloadSceneAsync(scene);
        }

        public void ApplyWorld(World world)
        {
            // Fehler eingrenzen: stirbt eine Kategorie auf dem Weg, laufen die uebrigen weiter statt
            // die ganze Szene zufrieren zu lassen.
            ManageStage(RenderStage.Bases, () => Manage(world._bases.Take(world._baseCount).ToList(), ObjectPool.Instance.BasePool, world));
            ManageStage(RenderStage.BaseHouses, () => Manage(world._bases.Take(world._baseCount).ToList(), ObjectPool.Instance.BaseHousePool, world));
            ManageStage(RenderStage.Vehicles, () => Manage(world._vehicles.Take(world._vehicleCount).ToList(), ObjectPool.Instance.VehiclePool, world));
            ManageStage(RenderStage.Towers, () => Manage(world._towers.Take(world._towerCount).ToList(), ObjectPool.Instance.TowerPool, world));
            ManageStage(RenderStage.Elbevo, () => Manage(world._elbevo.Take(world._hellmetCount).ToList(), ObjectPool.Instance.HellmetPool, world));
            ManageStage(RenderStage.Boxes, () => Manage(world._boxes.Take(world._boxCount).ToList(), ObjectPool.Instance.BoxPool, world));
            ManageStage(RenderStage.Items, () => Manage(world._items.Take(world._itemCount).ToList(), ObjectPool.Instance.ItemPool, world));
            ManageStage(RenderStage.Projectiles, () => Manage(world._projectiles.Take(world._projectileCount).ToList(), ObjectPool.Instance.ProjectilePool, world));
            ManageStage(RenderStage.Map, () => ManageMap(world));
        }

        // Je Kategorie eine Stufe; die Reihenfolge entspricht der in ApplyWorld.
        private enum RenderStage { Bases, BaseHouses, Vehicles, Towers, Elbevo, Boxes, Items, Projectiles, Map }

        private void ManageStage(RenderStage stage, Action manage)
        {
            try
            {
                manage();
                // A successful frame clears the flag, so a later failure in the same category is
                // reported again.
                _stageFailed[(int)stage] = false;
            }
            catch (Exception e)
            {
                // Einmal melden, nicht in jedem der Bilder pro Sekunde ein weiteres Mal.
                if (_stageFailed[(int)stage])
                    return;

                _stageFailed[(int)stage] = true;
                Debug.LogError(
                    $"[WorldRenderer] '{stage}' konnte nicht dargestellt werden -- die "
                    + $"uebrigen Kategorien laufen weiter. {e}"
                );
            }
        }

        public void ExecuteOtherEvents(ReconcileData world, int playerId)
        {
            world._hitScanEvents.ForEach(n =>
            {
                // Own events are skipped here because ExecuteOwnEvents already played them from
                // the local world. Without this check they would play twice.
                if (n._ownerId == playerId)
                    return;

                SpawnHitScanPellets(n);
            });

            world._meleeEvents.ForEach(n =>
            {
                if (n._ownerId == playerId)
                    return;

                if (ObjectPool.Instance.HellmetPool.TryGetById(n._hellmetId, out var hellmet) && hellmet)
                    hellmet.DoMeleeHit();
            });
        }

        /// <summary>
        /// Dieselben Ereignisse wie bei ExecuteOtherEvents, nur fuer die eigenen Schuesse und den
        /// eigenen Schlag.
        /// </summary>
        public void ExecuteOwnEvents(World world, int playerId)
        {
            world._hitScanEvents.ForEach(n =>
            {
                if (n._ownerId != playerId)
                    return;

                SpawnHitScanPellets(n);
            });

            world._meleeEvents.ForEach(n =>
            {
                if (n._ownerId != playerId)
                    return;

                if (ObjectPool.Instance.HellmetPool.TryGetById(n._hellmetId, out var hellmet) && hellmet)
                    hellmet.DoMeleeHit();
            });
        }

        // Mindestens ein Strahl je Ereignis, einer je Pellet; schoss ein Fahrzeug, spielt es den
        // Abschuss.
        private static void SpawnHitScanPellets(HitScanEvent n)
        {
            // A pellet count of 0 still draws one ray. Only the first ray gets true, so an effect
            // that should play once per shot does not repeat for each pellet.
            var count = Math.Max((byte)1, n._pelletCount);

            for (byte pellet = 0; pellet < count; pellet++)
                ObjectPool.Instance.HitScanPool.AllocateFreeObject().Init(n, pellet == 0);

            // Vehicle id 0 means the shot did not come from a vehicle.
            if (
                n._sourceVehicleId != 0
                && ObjectPool.Instance.VehiclePool.TryGetById(n._sourceVehicleId, out var vehicle)
                && vehicle
            )
                vehicle.VisualObject.DoFire();
        }

        private void ManageMap(World world)
        {
            mapRenderer.DrawMap(world);
        }

        /// <summary>
        /// Die Abstimmung zwischen Snapshot-Liste und Szene, einmal fuer alle Kategorien.
        /// Die drei Schritte: neue Objekte anlegen, bestehende aktualisieren, verschwundene
        /// beseitigen -- je einmal fuer bestaetigte und einmal fuer noch nicht bestaetigte.
        /// </summary>
        private static void Manage<T, State>(List<State> allObjs, ObjectPool<T, State> op, World world)
            where T : MonoBehaviour, IPoolObject<State>
            where State : struct, IEntity
        {
            // Der aktiven Objekte IDs (echte).
            var activeObjIds = allObjs.Where(m => m._id > 0).ToList().Select(m => m._id).ToList();

            // Der Node IDs (echte).
            var nodeIds = activeObjIds.Intersect(op.GetAllActive().Select(m => m.Item1)).ToList();

            // Ermittle die Unterschiede zwischen den IDs, die die Nodes haben und die derzeit gueltig sind.
            var newActiveIds = activeObjIds.Except(nodeIds).ToList();
            // Server ids that have a pool object but are no longer in the snapshot. Only confirmed
            // objects are compared here; predicted ones are cleared in the second pass below.
            var deletedActiveIds = op.GetAllActive().Select(m => m.Item1).Except(activeObjIds).ToList();

            // Fuege neue Objekte hinzu.
            newActiveIds.ForEach(n =>
            {
                var state = allObjs.Find(m => m._id == n);

                // Versuche die pridiktierte Objekt-Version zu konfirmieren.
                if (op.TryConfirmPredictedObject(state._predictionId, n))
                {
                    op.TryGetById(n, out var obj);
                    obj.SetState(state);
                }
                else
                // Wenn nicht erstelle und initialisiere neues Objekt.
                {
                    EnsureExists(n, op, out var createdObj);
                    createdObj.Init(state, world);
                }
            });

            // Fuege die Wertaenderungenen ein.
            nodeIds.ForEach(n =>
            {
                // The check is there because the pool can hand back a slot whose Unity object
                // was already destroyed; Unity's bool test sees that, ?. does not.
                if (op.TryGetById(n, out var obj) && obj)
                    obj.SetState(allObjs.Find(m => m._id == n));
            });

            // Loesche die nicht mehr gebrauchten Objecte.
            deletedActiveIds.ForEach(n => EnsureDeleted(n, op));

            // Derselbe Vorgang fuer die prediktierten Objecte.
            var newPredictableObjIds = allObjs.Where(m => m._id == 0).ToList().Select(m => m._predictionId)
                .ToList();

            var predictableNodeIds = newPredictableObjIds.Intersect(op.GetAllLocalActive().Select(m => m.Item1)).ToList();

            var newPredictableIds = newPredictableObjIds.Except(predictableNodeIds).ToList();
            var deletedPredictableIds = op.GetAllLocalActive().Select(m => m.Item1)
                .Except(newPredictableObjIds).ToList();

            // Predicted objects confirmed in the first pass have already left the local set, so
            // they are not created or released a second time here.
            newPredictableIds.ForEach(n =>
            {
                EnsureLocalExists(n, op, out var createdObj);
                createdObj.Init(allObjs.Find(m => m._predictionId == n), world);
            });
            predictableNodeIds.ForEach(n =>
            {
                if (op.TryGetByPredictionId(n, out var obj) && obj)
                    obj.SetState(allObjs.Find(m => m._predictionId == n));
            });
            deletedPredictableIds.ForEach(n => { EnsureLocalDeleted(n, op); });
        }

        public static bool EnsureDeleted<T, State>(byte id, ObjectPool<T, State> op)
            where T : MonoBehaviour, IPoolObject<State>
            where State : struct, IEntity
        {
            if (op.TryGetById(id, out _))
            {
                op.Release(id);
                return true;
            }

            return false;
        }

        public static bool EnsureLocalDeleted<T, State>(PredictionId predictionId, ObjectPool<T, State> op)
            where T : MonoBehaviour, IPoolObject<State>
            where State : struct, IEntity
        {
            if (op.TryGetByPredictionId(predictionId, out _))
            {
                op.ReleasePredicted(predictionId);
                return true;
            }

            return false;
        }

        public static bool EnsureExists<T, State>(byte id, ObjectPool<T, State> op, out T createdObj)
            where T : MonoBehaviour, IPoolObject<State>
            where State : struct, IEntity
        {
            // If the id is already in the pool, the existing object is returned and the caller
            // calls Init on it again.
            if (!op.TryGetById(id, out var existing))
            {
                createdObj = op.AllocateFreeObject(id);
                return true;
            }

            createdObj = existing;
            return false;
        }

        public static bool EnsureLocalExists<T, State>(PredictionId key, ObjectPool<T, State> op,
            out T createdObj)
            where T : MonoBehaviour, IPoolObject<State>
            where State : struct, IEntity
        {
            if (!op.TryGetByPredictionId(key, out var existing))
            {
                createdObj = op.AllocateFreePredictedObject(key);
                return true;
            }

            createdObj = existing;
            return false;
        }
    }
}
