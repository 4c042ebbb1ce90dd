// Stand-in for the game's dedicated server: one match over LiteNetLib, authoritative, at 64 Hz.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Elbevo.Core.ECS;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Maps;
using Elbevo.Core.Networking;
using Elbevo.Core.Networking.Types.Game;
using Elbevo.Core.Networking.Types.Lobby;
using Elbevo.Core.Networking.Types.Types;
using Elbevo.Core.Simulation;
using LiteNetLib;

namespace Elbevo.GameServer
{
    /// <summary>
    /// Accepts the players whose tickets it was given; sends Hello and PlayerJoined, then GameInit
    /// once all are in; sends Go once all are ready; then steps the world on the inputs it
    /// receives, sends a snapshot every tick and EndGame with the world's result.
    /// </summary>
    public sealed class MatchServer : IDisposable
    {
        private const int Ring = 1024;

        private readonly GameServerSettings _settings;
        private readonly List<ServerPlayer> _players;
        private readonly NetManager _manager;
        private readonly NetPeer[] _peers;
        private readonly bool[] _ready;
        private readonly Intent[][] _inputs;
        private readonly Intent[] _lastInputs;
        private readonly float[] _stamps;
        private readonly Dictionary<int, int> _playerOfPeer = new Dictionary<int, int>();
        private readonly Stopwatch _clock = new Stopwatch();
        private Simulation _simulation;
        private World _world, _next;
        private int _tick = -1;
        private bool _running;
        private double _startedAt, _endedAt;
        private volatile bool _stopped;

        /// <summary>The match's end, once there is one.</summary>
        public EndGameMessage Result { get; private set; }

        public int Port => _manager.LocalPort;

        public MatchServer(GameServerSettings settings)
        {
            _settings = settings;
            _players = settings.Players;
            int n = _players.Count;
            _peers = new NetPeer[n];
            _ready = new bool[n];
            _stamps = new float[n];
            _lastInputs = new Intent[n];
            _inputs = new Intent[n][];
            for (int i = 0; i < n; i++)
            {
                _ready[i] = _players[i].IsBot;
                _inputs[i] = Enumerable.Repeat(new Intent { _tick = -1 }, Ring).ToArray();
            }

            var listener = new EventBasedNetListener();
            listener.ConnectionRequestEvent += OnConnectionRequest;
            listener.PeerConnectedEvent += OnConnected;
            listener.PeerDisconnectedEvent += (peer, info) => OnDisconnected(peer);
            listener.NetworkReceiveEvent += (peer, reader, channel, method) =>
            {
                var packet = reader.GetRemainingBytes();
                reader.Recycle();
                OnReceive(peer, packet);
            };
            _manager = new NetManager(listener);
            if (!_manager.Start(settings.Address, IPAddress.IPv6None, settings.Port))
                throw new InvalidOperationException($"The game server cannot listen on port {settings.Port}.");
        }

        /// <summary>Runs the match on this thread until it has ended (or Dispose).</summary>
        public void Run()
        {
            _clock.Start();
            while (!_stopped)
            {
                _manager.PollEvents();
                while (_running && Result == null && _tick + 1 < (_clock.Elapsed.TotalSeconds - _startedAt) * TickDriver.TickRate)
                    Step();
                // A little time for EndGame to arrive before the server goes away.
                if (Result != null && (_clock.Elapsed.TotalSeconds - _endedAt > 2 || _peers.All(p => p == null)))
                    break;
                Thread.Sleep(1);
            }
            _manager.Stop();
        }

        public void Dispose()
        {
            _stopped = true;
            if (!_clock.IsRunning) _manager.Stop();
        }

        private void OnConnectionRequest(ConnectionRequest request)
        {
            string ticket = request.Data.GetString();
            int i = _players.FindIndex(p => !p.IsBot && p.JoinTicket == ticket);
            if (i < 0 || _peers[i] != null || _world != null)
            {
                request.Reject();
                return;
            }
            var peer = request.Accept();
            _peers[i] = peer;
            _playerOfPeer[peer.Id] = i;
        }

        private void OnConnected(NetPeer peer)
        {
            int i = _playerOfPeer[peer.Id];
            Send(peer, new SendHelloMessage
            {
                Id = i + 1,
                LobbyData = new LobbyData { Players = _players.Select((p, j) => ToPlayerData(j)).ToList() }
            });
            foreach (var other in _peers.Where(p => p != null && p != peer))
                Send(other, new SendPlayerJoinedMessage { PlayerData = ToPlayerData(i) });
            if (_players.Where(p => !p.IsBot).Count() == _peers.Count(p => p != null))
                Init();
        }

        private void OnDisconnected(NetPeer peer)
        {
            if (!_playerOfPeer.TryGetValue(peer.Id, out int i)) return;
            _peers[i] = null;
            _ready[i] = true;
            foreach (var other in _peers.Where(p => p != null))
                Send(other, new SendPlayerLeftMessage { Id = i + 1 });
        }

        private void OnReceive(NetPeer peer, byte[] packet)
        {
            int i = _playerOfPeer[peer.Id];
            var reader = new BinaryReader(new MemoryStream(packet));
            switch (MessageSerializer.ReadType(reader))
            {
                case MessageType.NotifyIsReady:
                    _ready[i] = true;
                    if (_running || !_ready.All(r => r)) return;
                    _running = true;
                    _startedAt = _clock.Elapsed.TotalSeconds;
                    Broadcast(new GoMessage());
                    return;
                case MessageType.Replicate:
                    var data = MessageSerializer.Deserialize<ReplicateData>(reader);
                    _stamps[i] = data.TimeStamp;
                    // Each input goes to its tick's slot, so the redundant copies collapse into one.
                    foreach (var input in data.Inputs.Where(n => n._tick > _tick && n._tick <= _tick + Ring))
                        _inputs[i][input._tick % Ring] = input;
                    return;
            }
        }

        /// <summary>Builds the world the way the clients' WorldFactory does and sends each player its init.</summary>
        private void Init()
        {
            MapCatalog.UseSource(new DirectoryMapSource(_settings.MapsFolder));
            if (!MapCatalog.TryBuild(_settings.MapName, out var map))
                throw new ArgumentException($"Unknown map '{_settings.MapName}'.");
            int n = _players.Count;
            var towers = map.Towers.Where(t => t.OwnerId >= 1 && t.OwnerId <= n).ToArray();
            _world = new World(new WorldParams
            {
                _width = map.HeightMap.GetLength(0), _height = map.HeightMap.GetLength(1), _maxElbevoPerPlayer = 4, _maxBoxes = 20,
                _maxItems = 50, _maxProjectiles = 20, _maxVehicles = 10, _playerBasePositions = map.SpawnPoints.Take(n).ToArray(),
                _playerBaseHousePositions = map.BaseHouses.Take(n).ToArray(), _startElbevo = _settings.StartElbevo,
                _boxSpawner = map.BoxSpawner, _heightMap = map.HeightMap, _visualHeightMap = map.VisualHeightMap,
                _maxTicks = _settings.MaxTicks, _weaponSet = _settings.WeaponSet, _towerPositions = towers.Select(t => t.Position).ToArray(),
                _towerOwners = towers.Select(t => t.OwnerId).ToArray(), _baseTeams = _players.Select(p => p.Team).ToArray(),
                _friendlyFire = _settings.FriendlyFire, _botBases = _players.Select(p => p.IsBot).ToArray()
            });
            _next = new World(new WorldParams());
            _simulation = new Simulation(Console.WriteLine, true, TickDriver.TickRate);

            var initPlayers = _players.Select((p, j) => new InitPlayer
            {
                _id = j + 1, _playerName = p.Name, _bodyName = p.Body, _faceName = p.Face, _helmetName = p.Helmet, _legsName = p.Legs,
                _platformName = p.Platform, _team = p.Team, _isBot = p.IsBot
            }).ToArray();
            for (int i = 0; i < n; i++)
                if (_peers[i] != null)
                    Send(_peers[i], new SendGameInitMessage
                    {
                        Id = i + 1, PlayerData = initPlayers, MapName = _settings.MapName, StartElbevo = _settings.StartElbevo,
                        WeaponSet = _settings.WeaponSet, MaxTicks = _settings.MaxTicks, FriendlyFire = _settings.FriendlyFire
                    });
        }

        /// <summary>One tick, in the order of the client's SimulationStep; the ids are the server's to give.</summary>
        private void Step()
        {
            int tick = ++_tick;
            _next.CopyFrom(_world, tick);
            // A networked Simulation decides one base per call (bots without input).
            for (int i = 0; i < _players.Count; i++)
                _simulation.Decide(_next, (byte)(i + 1), _players[i].IsBot ? default : InputOf(i, tick));
            _simulation.BuildSensors(_next);
            _simulation.System(_next);
            _next.RemoveDespawned();
            _next.AssignPendingIds();
            _simulation.Simulate(_next);
            (_world, _next) = (_next, _world);

            var state = new ReconcileData { _world = _world, _hitScanEvents = _world._hitScanEvents, _meleeEvents = _world._meleeEvents };
            for (int i = 0; i < _peers.Length; i++)
                if (_peers[i] != null)
                    Send(_peers[i], new BroadcastGameStateMessage { Tick = tick, TimeStamp = _stamps[i], GameState = state });

            if (!_world.TryGetMatchResult(out byte winnerId, out var reason)) return;
            Result = new EndGameMessage { WinnerId = winnerId, Reason = reason, Scores = _world.BuildScores() };
            _endedAt = _clock.Elapsed.TotalSeconds;
            Broadcast(Result);
        }

        /// <summary>The player's input for the tick; a missing one repeats the last without its one-shots.</summary>
        private Intent InputOf(int i, int tick)
        {
            var input = _inputs[i][tick % Ring];
            if (input._tick != tick) return _lastInputs[i].WithoutOneShots();
            return _lastInputs[i] = input;
        }

        private PlayerData ToPlayerData(int i) => new PlayerData
        {
            Id = i + 1, Name = _players[i].Name, IsReady = _players[i].IsBot || _peers[i] != null, Team = _players[i].Team,
            IsBot = _players[i].IsBot, BodyName = _players[i].Body, FaceName = _players[i].Face, HelmetName = _players[i].Helmet,
            LegsName = _players[i].Legs, PlatformName = _players[i].Platform
        };

        private void Broadcast(object message)
        {
            foreach (var peer in _peers.Where(p => p != null)) Send(peer, message);
        }

        private static void Send(NetPeer peer, object message) =>
            peer.Send(MessageSerializer.Serialize(message), DeliveryMethod.ReliableOrdered);
    }
}
