/*
 * Plays a match against a server with client-side prediction. Begin registers message handlers and
 * connects. Hello, join and leave messages keep the player list in MatchData, game init builds the
 * world and reports ready, and go starts play. During play each state broadcast may shift the tick
 * clock and is then queued. PreTick reconciles the newest usable snapshot against the ring of
 * predicted worlds and resimulates later frames when they differ, while PostTick sends the last
 * few ticks of inputs to the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elbevo.Core.ECS;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Networking;
using Elbevo.Core.Networking.Types.Game;
using Elbevo.Core.Networking.Types.Lobby;
using Elbevo.Core.Networking.Types.Types;
using Elbevo.Core.Simulation;
using Elbevo.Game;
using Elbevo.Services.Interfaces;
using UnityEngine;

namespace Elbevo.Networking.Sessions
{
    /// <summary>
    /// The network-play game: server connection → server ticks → reconciliation.
    /// </summary>
    public class NetworkedGameSession : IGameSession
    {
        public IIdProvider IdProvider { get; private set; }

        public int LocalPlayerId { get; private set; }
        
        public string MapName { get; private set; }

        public event Action<World, int> WorldInitialized;
        public event Action Started;
        public event Action<MatchResult> GameOver;

        /// <summary>Fires when the server's lobby list has arrived.</summary>
        public event Action HelloReceived;

        private readonly NetworkManager _networkManager;
        private readonly IConnectionInfoProvider _connectionInfoProvider;
        private readonly TickDriver _tickDriver;
        /// <summary>
        /// Predicted world per tick, indexed by tick % 1024 in Reconcile, Resim and
        /// FlushFinalState. Slots are written through CopyFrom and ApplyDeltaSnapshot, so each one
        /// has to hold a World instance.
        /// </summary>
        private readonly World[] _stateData;
        /// <summary>
        /// Recorded inputs indexed by tick % 1024. Each Intent's _tick tells which tick a slot
        /// actually holds, and SendInputToServer and GetResimInput check it before using the input.
        /// </summary>
        private readonly Intent[] _inputData;
        private readonly WorldRenderer _worldRenderer;
        private Simulation _simulation;
        private bool _matchOver;

        /// <summary>How many recent frames of inputs ride along with each replicate.</summary>
        private const int InputRedundancyTicks = 10;

        /// <summary>
        /// Cumulative resim statistics for the periodic log in ReportResim; they are never reset.
        /// </summary>
        private int _resimCount;
        private int _resimTickTotal;
        private float _nextResimReportAt;

        private readonly List<BroadcastGameStateMessage> _unreconciledSnapshots = new();
        private int _id = -1;
        /// <summary>
        /// Highest server tick reconciled so far; broadcasts at or below it are dropped. It starts
        /// at -1 so that a tick-0 snapshot is accepted.
        /// </summary>
        private int _lastReconciledServerTick = -1;
        private readonly Dictionary<DivergenceReason, int> _resimReasons = new();

        public NetworkedGameSession(NetworkManager networkManager, IConnectionInfoProvider connectionInfoProvider,
            TickDriver tickDriver, World[] stateData, Intent[] inputData, WorldRenderer worldRenderer)
        {
            _networkManager = networkManager;
            _connectionInfoProvider = connectionInfoProvider;
            _tickDriver = tickDriver;
            _stateData = stateData;
            _inputData = inputData;
            _worldRenderer = worldRenderer;
        }

        /// <summary>
        /// Begin only registers handlers and connects. Everything after that is driven by incoming
        /// messages, so play starts only once game init and go have arrived.
        /// </summary>
        public void Begin()
        {
            _networkManager.Register<SendHelloMessage>(MessageType.SendHello, HandleHelloMessage);
            _networkManager.Register<SendPlayerJoinedMessage>(MessageType.SendPlayerJoined, HandlePlayerJoinedMessage);
            _networkManager.Register<SendPlayerLeftMessage>(MessageType.SendPlayerLeft, HandlePlayerLeftMessage);
            _networkManager.Register<SendGameInitMessage>(MessageType.SendGameInit, HandleGameInitMessage);
            _networkManager.Register<GoMessage>(MessageType.SendGo, HandleGoMessage);
            _networkManager.Register<EndGameMessage>(MessageType.EndGame, HandleEndGameMessage);
            _networkManager.Register<BroadcastGameStateMessage>(MessageType.SendState, HandleBroadcastGameState);

            var gameServerInfo = _connectionInfoProvider.GetGameServerInfo();
            _networkManager.Connect(gameServerInfo.Ip, gameServerInfo.Port, gameServerInfo.JoinTicket);
        }

        /// <summary>
        /// Replaces the player list with the lobby's and stores the server's id. LocalPlayerId
        /// stays unset until game init.
        /// </summary>
        private void HandleHelloMessage(int id, SendHelloMessage message)
        {
            MatchData.Instance.PlayerData = new List<PlayerData>(message.LobbyData.Players);
            _id = message.Id;
            IdProvider = new NetworkIdProvider();
            Debug.Log("Hello Handled " + _id);
            HelloReceived?.Invoke();
        }

        /// <summary>player added</summary>
        private void HandlePlayerJoinedMessage(int id, SendPlayerJoinedMessage message)
        {
            MatchData.Instance.PlayerData.Add(message.PlayerData);
        }

        /// <summary>player left</summary>
        private void HandlePlayerLeftMessage(int id, SendPlayerLeftMessage message)
        {
            MatchData.Instance.PlayerData.RemoveAll(n => n.Id == message.Id);
        }

        /// <summary>
        /// Builds the world from the init message rather than from local defaults. The team and bot
        /// arrays follow the order of the player entries, so base i gets player i's team and bot
        /// flag. The ready notice goes out only after the WorldInitialized handlers have run, and
        /// Started waits for the go message.
        /// </summary>
        private void HandleGameInitMessage(int id, SendGameInitMessage message)
        {
            _id = message.Id;
            LocalPlayerId = _id;
            IdProvider = new NetworkIdProvider();

            MatchData.Instance.PlayerData = message.PlayerData.Select(n => new PlayerData()
            {
                Id = n._id,
                BodyName = n._bodyName,
                FaceName = n._faceName,
                HelmetName = n._helmetName,
                LegsName = n._legsName,
                PlatformName = n._platformName,
                Name = n._playerName,
                Team = n._team,
                IsBot = n._isBot
            }).ToList();
            
            MapName = message.MapName;
            World world = WorldFactory.Build(message.MapName, players: message.PlayerData.Length,
                startElbevo: message.StartElbevo, weaponSet: message.WeaponSet, maxTicks: message.MaxTicks,
                baseTeams: message.PlayerData.Select(n => n._team).ToArray(),
                friendlyFire: message.FriendlyFire,
                botBases: message.PlayerData.Select(n => n._isBot).ToArray());
            _simulation = new Simulation(Debug.Log, true, TickDriver.TickRate);
            WorldInitialized?.Invoke(world, LocalPlayerId);
            _networkManager.SendToServer(new NotifyIsReadyMessage());
        }

        private void HandleGoMessage(int id, GoMessage message)
        {
            Debug.Log("Go received");
            Started?.Invoke();
        }

        /// <summary>game over ended match</summary>
        private void HandleEndGameMessage(int id, EndGameMessage message)
        {
            if (_matchOver) return;
            _matchOver = true;
            Debug.Log($"Game over received (winner: {message.WinnerId}, reason: {message.Reason})");
            GameOver?.Invoke(new MatchResult(message.WinnerId, message.Reason, message.Scores));
        }

        private void HandleBroadcastGameState(int id, BroadcastGameStateMessage message)
        {
            //if message tick is not newer than the tick of latest processed message, ignore it
            if (message.Tick <= _lastReconciledServerTick) return;
            // A zero TimeStamp skips the clock correction, but the snapshot is still queued.
            // Otherwise the driver is nudged toward the server tick using the level time elapsed
            // since TimeStamp, and only a forward jump leaves slots to fill.
            if (message.TimeStamp != 0)
            {
                int previousTick = _tickDriver.CurrentTick;
                _tickDriver.DriftTick(message.Tick, Time.timeSinceLevelLoad - message.TimeStamp);
                // A jump aliases the skipped tick's ring slot with a frame
                // simulated just below the jump — never simulated, so its
                // pose-stamp history stayed stale and every rewind republished
                // it. Materialize the skipped ticks the
                // way resim recreates them: carried forward, with their inputs.
                if (_tickDriver.CurrentTick > previousTick)
                    FillSkippedTicks(previousTick, _tickDriver.CurrentTick);
            }
            _unreconciledSnapshots.Add(message);
        }

        /// <summary>
        /// Writes real frames into ring slots a clock jump left unsimulated.
        /// Each slot gets the previous frame's state (the lagging state a
        /// resim from there would reproduce), so its scene-object
        /// history reads as "unchanged since the frame before" instead of
        /// repeating the previous frame's payload. The filled span is capped
        /// to the ring size.
        /// </summary>
        private void FillSkippedTicks(int firstSkipped, int nextTick)
        {
            int bufferSize = _stateData.Length;
            // Example with 1024 slots: firstSkipped 100 and nextTick 105 fill ticks 100 to 104,
            // starting from slot 99, with each tick copied from the one before. With nextTick 2000
            // only ticks 977 to 1999 are filled, which is at most bufferSize - 1 ticks, so no slot
            // is written twice in one call.
            int firstFilled = Math.Max(firstSkipped, nextTick - (bufferSize - 1));
            // Adding bufferSize before the modulo keeps the index non-negative when firstSkipped
            // is 0.
            World basis = _stateData[((firstSkipped - 1) + bufferSize) % bufferSize];
            for (int tick = firstFilled; tick < nextTick; tick++)
            {
                World slot = _stateData[tick % bufferSize];
                slot.CopyFrom(basis, tick);
                basis = slot;
            }
        }

        public void DoStep(World world, Intent input)
        {
            SimulationStep.Run(_simulation!, IdProvider!, LocalPlayerId, world, input);
        }

        public void PreTick(int tick)
        {
            Reconcile(tick);
        }
        
        public void PostTick(int tick)
        {
            SendInputToServer(tick);
        }

        private void SendInputToServer(int tick)
        {
            var inputs = new List<Intent>(InputRedundancyTicks);
            for(int i = 0; i < InputRedundancyTicks; i++)
            {
                // The last ten ticks are resent each time, so a lost message is covered by the
                // ones after it. For tick 50, t runs from 41 to 50, and adding 1024 keeps a
                // negative t valid early in the match. The _tick check drops slots whose stored
                // tick is negative or outside 41 to 50.
                int t = tick - (InputRedundancyTicks - 1 - i);
                var input = _inputData[(t + 1024) % 1024];
                if (input._tick >= 0 && input._tick <= tick && input._tick > tick - InputRedundancyTicks)
                {
                    inputs.Add(input);
                }
            }

            _networkManager.SendToServer(new ReplicateData(inputs, Time.timeSinceLevelLoad));
        }
        
        
        
        private void Resim(int tick)
        {
            // (tick + 1023) % 1024 is the slot before tick, and tick 0 wraps to slot 1023. The
            // previous frame is copied in under this tick and then stepped with the recorded or
            // substitute input.
            var previousState = _stateData[(tick + 1023) % 1024];
            var currentState = _stateData[tick % 1024];
            
            currentState.CopyFrom(previousState, tick);

            DoStep(currentState, GetResimInput(tick));
        }

        private Intent GetResimInput(int tick)
        {
            // The exact input recorded for this tick is preferred. If it is gone, the search walks
            // back to the newest older tick still in the ring and reuses that input without its
            // one-shot actions, so held controls continue but single actions are not repeated. If
            // nothing is found, an empty Intent stamped with tick is used.
            var input = _inputData[tick % 1024];
            if (input._tick == tick)
                return input;

            for (int i = 1; i < _inputData.Length && tick - i >= 0; i++)
            {
                var olderInput = _inputData[(tick - i) % 1024];
                if (olderInput._tick == tick - i)
                    return olderInput.WithoutOneShots();
            }

            return new Intent { _tick = tick };
        }

        private void ReportResim(DivergenceReason reason, int tickSpan)
        {
            _resimCount++;
            _resimTickTotal += tickSpan;
            _resimReasons.TryGetValue(reason, out int count);
            _resimReasons[reason] = count + 1;

            // Every resim is counted, but the log is written at most once per five seconds of
            // level time. The first call logs at once because _nextResimReportAt starts at 0. The
            // average divides by _resimCount, which is at least 1 at this point.
            if (Time.timeSinceLevelLoad < _nextResimReportAt)
                return;

            _nextResimReportAt = Time.timeSinceLevelLoad + 5f;
            string reasons = string.Join(", ", _resimReasons.OrderByDescending(n => n.Value).Select(n => $"{n.Key}={n.Value}"));
            Debug.Log($"[Netcode] Resims: {_resimCount} (im Schnitt {(float)_resimTickTotal / _resimCount:0.0} Ticks) | " +
                      $"{reasons} | harte Zeitspruenge: {_tickDriver.HardResyncCount} | " +
                      $"Aufhol-Bremse: {_tickDriver.CatchUpOverflowCount}x, {_tickDriver.DroppedCatchUpTicks} Ticks verworfen");
        }

        private void Reconcile(int clientTick)
        {
            // Only snapshots older than clientTick qualify, because predicted frames exist only
            // from serverTick up to clientTick - 1. Example: clientTick 120 with 110, 115 and 121
            // queued picks 115 and refreshes frames 115 to 119. If frame 115 differs, it
            // resimulates 116 to 119. It then drops 110 and 115 and keeps 121.
            var relevantSnapshots = _unreconciledSnapshots.Where(n => n.Tick < clientTick).ToList();
            if (!relevantSnapshots.Any())
                return;

            var snapshot = relevantSnapshots.OrderBy(n => n.Tick).Last();
            int serverTick = snapshot.Tick;
            var reconcileData = snapshot.GameState;
            _lastReconciledServerTick = serverTick;

            // Predicted spawns are confirmed before the comparison below. Other players' events
            // are played from the snapshot even when no resim follows.
            World reconcileState = _stateData[serverTick % 1024];
            reconcileState.ConfirmPredictedSpawns(reconcileData);
            _worldRenderer.ExecuteOtherEvents(reconcileData, LocalPlayerId);

            // The server's world clock and the episode gate advance only in the
            // delta, which resim doesn't re-run. Replay the reconcile-covered frames straight
            // from the snapshot, or they stay frozen at the old value while the footage
            // advances — the "Zeitsprung" on the client clock.
            for (int t = serverTick; t < clientTick; t++)
                _stateData[t % 1024].ApplyUnpredicted(reconcileData, (byte)LocalPlayerId);

            if (reconcileState.IsDifferent(reconcileData, out var reason))
            {
                //some ticks after snapshot must be resimulated
                ReportResim(reason, clientTick - serverTick);

                // The server state overwrites the snapshot's frame, and each later frame is then
                // rebuilt in ascending order from the one before it.
                _stateData[serverTick % 1024].ApplyDeltaSnapshot(reconcileData);

                for (int t = serverTick + 1; t < clientTick; t++)
                {
                    Resim(t);
                }
            }
            

            //remove old snapshots
            _unreconciledSnapshots.RemoveAll(s => s.Tick <= serverTick);
        }

        /// <summary>
        /// Returns the newest reconciled-but-unrewound state, or null if no unapplied
        /// snapshot exists (the last Reconcile already rewound to the newest state).
        /// </summary>
        public World? FlushFinalState()
        {
            if (!_unreconciledSnapshots.Any())
                return null;

            // Unlike Reconcile, this takes the newest snapshot whatever its tick and applies it
            // without comparing or resimulating. It then discards every queued snapshot and leaves
            // _lastReconciledServerTick unchanged.
            var snapshot = _unreconciledSnapshots.OrderBy(n => n.Tick).Last();
            int serverTick = snapshot.Tick;
            var reconcileData = snapshot.GameState;
            
            World reconcileState = _stateData[serverTick % 1024];
            reconcileState.ConfirmPredictedSpawns(reconcileData);
            reconcileState.ApplyDeltaSnapshot(reconcileData);

            //remove old snapshots
            _unreconciledSnapshots.Clear();
            return reconcileState;
        }
    }
}
