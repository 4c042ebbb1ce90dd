/*
 * Drives a match from Unity: it starts a local or networked session, then each frame polls the
 * network, runs as many fixed ticks as the TickDriver says are due, and renders the newest world.
 * Worlds and inputs live in preallocated ring arrays indexed by tick modulo RingSize. Each tick
 * copies the previous slot into its own before the session steps it. The session's
 * WorldInitialized, Started and GameOver events set up rendering and the HUD, enable ticking and
 * stop it again. Leave and OnDestroy take back the scene's wiring.
 */
using System.Linq;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Networking;
using Elbevo.Core.Simulation;
using Elbevo.Game.Utils;
using Elbevo.Networking.Sessions;
using Elbevo.Services.Interfaces;
using Elbevo.Services.Models.GameApi;
using Elbevo.UI.Screens;
using Reflex.Attributes;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Elbevo.Game
{
    /// <summary>
    /// Runs the match in the GameScene: starts the session (networked when the menu handed over a
    /// game server, otherwise on the debug HUD's start button or connect field), steps the world at
    /// the TickDriver's rate into a 1024-slot ring and shows it each frame. The slot before the
    /// first tick holds the initial world; input slots start at tick -1.
    /// </summary>
    public class MatchController : MonoBehaviour
    {
        /// <summary>
        /// A tick writes over the slot used RingSize ticks earlier, so only the latest 1024 worlds
        /// and inputs are kept.
        /// </summary>
        private const int RingSize = 1024;
        private const string MainMenuSceneName = "MainMenu";

        [Inject] private NetworkManager _networkManager;
        [Inject] private IConnectionInfoProvider _connectionInfoProvider;
        [Inject] private IInputHandler _inputHandler;
        [Inject] private IMatchFlow _matchFlow;

        [SerializeField] private WorldRenderer worldRenderer;
        [SerializeField] private IngameHud ingameHud;
        [SerializeField] private EndScreen endScreen;
        [SerializeField] private HUD debugHud;
        [Tooltip("Der Start-Knopf des Debug-HUD: startet eine lokale Partie gegen Bots.")]
        [SerializeField] private Button startButton;
        [Tooltip("Die Kamera mit dem CinemachineBrain; die Bewegung ist relativ zu ihr.")]
        [SerializeField] private Camera brainCamera;

        [Header("Lokale Partie")]
        [SerializeField] private string localMapName = "Prototype";
        [SerializeField] private WeaponSetId localWeaponSet = WeaponSetId.Standard;
        [SerializeField] private int localOpponents = 1;

        private readonly TickDriver _tickDriver = new TickDriver();
        /// <summary>
        /// Every slot is created up front; ticks reuse them through CopyFrom.
        /// </summary>
        private readonly World[] _stateData = Enumerable.Range(0, RingSize).Select(_ => new World(new WorldParams())).ToArray();
        private readonly Intent[] _inputData = Enumerable.Repeat(new Intent { _tick = -1 }, RingSize).ToArray();
        private readonly IntentBuilder _intentBuilder = new IntentBuilder();
        private IGameSession _session;
        private WeaponSet _weaponSet;
        private bool _running;

        /// <summary>The newest simulated world: the slot before the tick that runs next.</summary>
        private World CurrentWorld => _stateData[(_tickDriver.CurrentTick + RingSize - 1) % RingSize];

        private void Start()
        {
            endScreen.onQuit.AddListener(Leave);
            ingameHud.PauseMenu.LeaveConfirmed += Leave;
            ingameHud.PauseMenu.OpenStateChanged += open => _intentBuilder.InputLocked = open;

            // Vom Menue uebergeben (Lobby-Partie): gleich verbinden.
            if (!string.IsNullOrEmpty(_connectionInfoProvider.GetGameServerInfo()?.Ip))
            {
                StartNetworked();
                return;
            }

            debugHud.ShowIpPortInput(true);
            debugHud.ShowStartButton(true);
            // Ohne Spieler (GameScene direkt gestartet) erst ein Geraet waehlen lassen.
            debugHud.ShowInputDeviceText(_inputHandler.PlayerInput == null);
            _inputHandler.OnInputConnected += HideDeviceText;
            debugHud.connectButtonClick.AddListener(Connect);
            startButton.onClick.AddListener(StartLocal);
        }

        private void HideDeviceText() => debugHud.ShowInputDeviceText(false);

        public void StartLocal() => Begin(new LocalGameSession(localMapName, localWeaponSet, localOpponents));

        /// <summary>Debug connect field: "ip:port".</summary>
        public void Connect(string ipPort)
        {
            // The last colon splits host and port, so "a:7777" gives host "a" and port 7777. A
            // missing colon (-1) or an empty host (0) is rejected, as is a port that is not a
            // number.
            var separator = ipPort.LastIndexOf(':');
            if (separator <= 0 || !int.TryParse(ipPort.Substring(separator + 1), out var port))
            {
                Debug.LogWarning($"[MatchController] '{ipPort}' ist keine Adresse der Form ip:port.");
                return;
            }

            _connectionInfoProvider.SetGameServerInfo(new GameServerInfo { Ip = ipPort.Substring(0, separator), Port = port });
            StartNetworked();
        }

        private void StartNetworked() =>
            Begin(new NetworkedGameSession(_networkManager, _connectionInfoProvider, _tickDriver, _stateData, _inputData, worldRenderer));

        private void Begin(IGameSession session)
        {
            // Eine Partie je Szene, und erst mit einem Spieler, dessen Eingaben sie lesen kann.
            if (_session != null || _inputHandler.PlayerInput == null)
                return;

            _session = session;
            debugHud.HideDebugUi();
            // Handlers are attached before Begin, so events the session raises during Begin are
            // not missed.
            _session.WorldInitialized += OnWorldInitialized;
            _session.Started += () => _running = true;
            _session.GameOver += OnGameOver;
            _session.Begin();
        }

        private void OnWorldInitialized(World world, int localPlayerId)
        {
            // The initial world goes into the slot before the current tick and is stamped with
            // that tick, so the first Tick copies from it.
            _stateData[(_tickDriver.CurrentTick + RingSize - 1) % RingSize].CopyFrom(world, _tickDriver.CurrentTick - 1);
            MatchData.Instance.LocalBaseId = (byte)localPlayerId;
            _weaponSet = WeaponSets.Get(world._weaponSet);

            worldRenderer.Init(world, _session.MapName);
            // The hellmets must be in the pool before the camera can follow one.
            worldRenderer.ApplyWorld(world);

            // Colors are indexed by the 1-based player id minus one.
            ingameHud.Init(MatchData.Instance.colors[localPlayerId - 1], new int?[0], -1);
            ingameHud.BuildMinimap(world);
            ingameHud.BuildWheel.SetWeaponSet(_weaponSet);

            // This needs the build wheel, which the HUD has just been given the weapon set for.
            _intentBuilder.Init(_inputHandler.PlayerInput, localPlayerId, ingameHud.BuildWheel);
            _intentBuilder.MenuPressed += ingameHud.PauseMenu.Toggle;

            if (TryGetActiveHellmet(world, out var hellmet))
                CameraManager.Instance.SetObservingHellmet(hellmet._id);
        }

        private void Update()
        {
            // Polling runs even before a session exists, so connection traffic is handled while a
            // networked session is starting.
            _networkManager.Poll();
            if (_session == null || !_running)
                return;

            // The loop stops early if a tick raises GameOver, because _running then turns false.
            for (var due = _tickDriver.Advance(Time.deltaTime); due > 0 && _running; due--)
                Tick();

            var world = CurrentWorld;
            worldRenderer.ApplyWorld(world);
            ShowHud(world);
        }

        private void Tick()
        {
            var tick = _tickDriver.CurrentTick;
            _session.PreTick(tick);

            var previous = _stateData[(tick + RingSize - 1) % RingSize];
            // Input is built from the previous world and the camera, then stamped with this tick
            // and stored in the input ring.
            var input = _intentBuilder.CollectInput(previous, brainCamera);
            input._tick = tick;
            _inputData[tick % RingSize] = input;

            var world = _stateData[tick % RingSize];
            // The slot still holds the world from RingSize ticks ago, so it is overwritten with
            // the previous state before stepping.
            world.CopyFrom(previous, tick);
            _session.DoStep(world, input);
            worldRenderer.ExecuteOwnEvents(world, _session.LocalPlayerId);
            _session.PostTick(tick);
            // CompleteTick comes last, so every slot index above refers to this tick throughout.
            _tickDriver.CompleteTick();
        }

        private void ShowHud(World world)
        {
            // After the tick limit the time left stays at zero instead of going negative.
            var seconds = Mathf.Max(0, world._maxTicks - world._tick) / TickDriver.TickRate;
            ingameHud.SetTime($"{seconds / 60}:{seconds % 60:00}");

            if (!world.GetBaseById((byte)_session.LocalPlayerId, out var localBase))
                return;

            // Die Lebensanzeige zeigt die Hellmets des eigenen Teams, je Slot einen.
            var slots = Mathf.Min(localBase._hellmetIds.Length, 4);
            var health = new int?[slots];
            var weapons = new WeaponType[slots];
            var isSuper = new bool[slots];
            for (var i = 0; i < slots; i++)
            {
                // An empty slot, or a hellmet id the world no longer has, leaves null health, a
                // default weapon and no super flag.
                if (localBase._hellmetIds[i] == 0 || !world.GetHellmetById(localBase._hellmetIds[i], out var slotHellmet))
                    continue;
                health[i] = slotHellmet._health;
                weapons[i] = slotHellmet._weaponType;
                isSuper[i] = slotHellmet._isSuper;
            }
            ingameHud.SetState(health, localBase._activeHellmetIndex, weapons, isSuper);
            ingameHud.SetBuildOrder(localBase._buildOrder, _weaponSet.GetReward(localBase._buildOrder));

            // Ohne eigenen aktiven Hellmet (die Partie laeuft weiter) zeigen HUD und Kamera den eines anderen Spielers.
            var spectating = !TryGetActiveHellmet(world, out var hellmet);
            // When spectating, this falls back to the first base in array order whose active
            // hellmet exists; the Any lambda assigns hellmet, so the match it finds is what gets
            // shown. If there is none, the rest of the HUD is not updated.
            if (spectating && !world._bases.Take(world._baseCount)
                    .Any(b => b._activeHellmetIndex >= 0 && world.GetHellmetById(b._hellmetIds[b._activeHellmetIndex], out hellmet)))
                return;
            // The name is shown only while spectating; the color is always that of the shown
            // hellmet's base.
            ingameHud.SetSpectating(spectating ? MatchData.Instance.PlayerData[hellmet._baseId - 1].Name : null, MatchData.Instance.colors[hellmet._baseId - 1]);
            ingameHud.SetHealth(hellmet._health);
            ingameHud.SetAmmo(hellmet._ammo);
            ingameHud.RenderMinimap(world, hellmet._position);
            CameraManager.Instance.SetObservingHellmet(hellmet._id);
        }

        private bool TryGetActiveHellmet(World world, out ElbeVotate hellmet)
        {
            hellmet = default;
            return world.GetBaseById((byte)_session.LocalPlayerId, out var localBase)
                   && localBase._activeHellmetIndex >= 0
                   && world.GetHellmetById(localBase._hellmetIds[localBase._activeHellmetIndex], out hellmet);
        }

        private void OnGameOver(MatchResult result)
        {
            _running = false;
            // Locking input keeps further presses from reaching the intent builder after the match
            // ends.
            _intentBuilder.InputLocked = true;
            // Der letzte Stand des Servers, den noch kein Tick uebernommen hat.
            var final = _session.FlushFinalState();
            if (final != null)
                worldRenderer.ApplyWorld(final);
            endScreen.ShowResult(result, _session.LocalPlayerId);
        }

        /// <summary>Zurueck ins Hauptmenue: Lobby und Partie verlassen, Kulisse und GameScene entladen, MainMenu laden.</summary>
        private void Leave()
        {
            _running = false;
            // Das Menue zeigt danach keine Lobby; wer darin bliebe, wuerde beim naechsten Lobby-Update erneut zugeteilt.
            _ = _matchFlow.LeaveAsync();
            worldRenderer.UnloadMapVisuals();
            // The main menu is loaded additively first, then this scene is unloaded.
            SceneManager.LoadScene(MainMenuSceneName, LoadSceneMode.Additive);
            SceneManager.UnloadSceneAsync(gameObject.scene);
        }

        private void OnDestroy()
        {
            // Detaches from the long-lived input handler and the intent builder's registrations so
            // they do not call into a destroyed object.
            _inputHandler.OnInputConnected -= HideDeviceText;
            _intentBuilder.UnregisterEvents();
        }
    }
}
