/*
 * Runs a match entirely in this process. Begin fills MatchData with one local player plus one to
 * three opponents, builds the world and simulation, then raises WorldInitialized and Started
 * straight away. Each tick, DoStep runs the shared simulation step and remembers the world it
 * stepped. PostTick then checks that world for a match result and raises GameOver. No server is
 * involved, so PreTick does nothing and FlushFinalState has no state to return.
 */
using System;
using System.Collections.Generic;
using Elbevo.Core.ECS;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Networking.Types.Types;
using Elbevo.Core.Simulation;
using Elbevo.Game;
using UnityEngine;

namespace Elbevo.Networking.Sessions
{
    /// <summary>
    /// The local-play game: the whole world in this process, all players
    /// local. The players are written to MatchData; with bot opponents
    /// enabled, every base but the first is marked as a bot base.
    /// </summary>
    public class LocalGameSession : IGameSession
    {
        private readonly WeaponSetId _weaponSet;
        private readonly int _opponentCount;
        private readonly bool _botOpponents;
        private Simulation _simulation;

        public IIdProvider IdProvider { get; private set; }
        public int LocalPlayerId { get; private set; }
        public string MapName { get; private set; }

        public LocalGameSession(string mapName, WeaponSetId weaponSet, int opponentCount = 1, bool botOpponents = true)
        {
            MapName = mapName;
            _weaponSet = weaponSet;
            // Clamped so there are at least one and at most three opponents: 0 becomes 1 and 5
            // becomes 3, which gives two to four players in Begin.
            _opponentCount = Mathf.Clamp(opponentCount, 1, 3);
            _botOpponents = botOpponents;
        }

        public event Action<World, int> WorldInitialized;
        public event Action Started;
        public event Action<MatchResult> GameOver;

        private World _lastWorld;
        private bool _matchOver;

        public void Begin()
        {
            // The local player is always the first entry, so its id is fixed at 1 and matches the
            // Id written for i = 0 below.
            LocalPlayerId = 1;
            int pCount = _opponentCount + 1;
            MatchData.Instance.PlayerData = new List<PlayerData>(pCount);
            bool[] botBases = new bool[pCount];
            for (int i = 0; i < pCount; i++)
            {
                // Slot 0 is never a bot. With opponentCount 2 and bots enabled, botBases is
                // [false, true, true], the names are Player 1, Bot 1 and Bot 2, and ids and teams
                // run from 1 to 3.
                bool isBot = i > 0 && _botOpponents;
                botBases[i] = isBot;

                MatchData.Instance.PlayerData.Add(new PlayerData { Id = i + 1, Name = isBot ? $"Bot {i}" : $"Player {i + 1}", IsReady = true, Team = (byte)(i + 1) });
            }

            // Two starting elbevo and a 19200-tick limit are fixed here for local play;
            // baseTeams is left null.
            World world = WorldFactory.Build(MapName, pCount, 2, _weaponSet, 19200, botBases: botBases);
            IdProvider = new LocalIdProvider();
            _simulation = new Simulation(Debug.Log, false, TickDriver.TickRate);
            WorldInitialized?.Invoke(world, LocalPlayerId);
            Started?.Invoke();
        }

        public void DoStep(World world, Intent input)
        {
            SimulationStep.Run(_simulation!, IdProvider!, LocalPlayerId, world, input);
            // PostTick reads the result from this reference, so the match can only end after at
            // least one step has run.
            _lastWorld = world;
        }

        public void PreTick(int tick) { }

        public World? FlushFinalState() => null;

        public void PostTick(int tick)
        {
            // _lastWorld is null until the first DoStep. _matchOver makes GameOver fire only once,
            // even though the result stays readable on later ticks.
            if (_matchOver || _lastWorld == null) return;

            if (!_lastWorld.TryGetMatchResult(out byte winnerId, out var reason))
                return;

            _matchOver = true;
            Debug.Log($"Game over (local, winner: {winnerId}, reason: {reason})");
            GameOver?.Invoke(new MatchResult(winnerId, reason, _lastWorld.BuildScores()));
        }
    }
}
