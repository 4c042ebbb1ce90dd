/*
 * Contract for a match session that exposes the local player, map and id provider, and raises
 * world, start and game-over events. It is driven by Begin, per-tick steps and hooks.
 */
using System;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Types;

namespace Elbevo.Networking.Sessions
{
    public interface IGameSession
    {
        IIdProvider IdProvider { get; }

        int LocalPlayerId { get; }

        string MapName { get; }

        event Action<World, int> WorldInitialized;

        event Action Started;

        event Action<MatchResult> GameOver;

        void Begin();

        void DoStep(World world, Intent input);

        void PreTick(int tick);

        void PostTick(int tick);

        World FlushFinalState();
    }
}
