using System;
using System.Linq;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Networking;
using Elbevo.Core.Simulation;
using Elbevo.Game;
using Elbevo.Networking.Sessions;
using Elbevo.Services.Implementations;
using Elbevo.Services.Models.GameApi;
using UnityEngine;

namespace Elbevo.Tests.Netcode
{
    /// <summary>
    /// The game loop as the match controller holds it: a TickDriver and 1024-slot rings; the
    /// initial world sits in the slot before tick 0, input slots start at tick -1.
    /// </summary>
    internal sealed class GameLoop
    {
        public readonly NetworkManager Network;
        public readonly TickDriver Driver = new TickDriver();
        public readonly World[] States = Enumerable.Range(0, 1024).Select(_ => new World(new WorldParams())).ToArray();
        public readonly Intent[] Inputs = Enumerable.Repeat(new Intent { _tick = -1 }, 1024).ToArray();
        public readonly NetworkedGameSession Session;
        public bool Started;
        public MatchResult? Result;

        public GameLoop(ITransport transport, string ip = "", int port = 0, string ticket = "")
        {
            if (MatchData.Instance == null) MatchData.Instance = new GameObject("MatchData").AddComponent<MatchData>();
            Network = new NetworkManager(transport);
            var connection = new ConnectionInfoProvider();
            connection.SetGameServerInfo(new GameServerInfo { Ip = ip, Port = port, JoinTicket = ticket });
            Session = new NetworkedGameSession(Network, connection, Driver, States, Inputs,
                new GameObject("WorldRenderer").AddComponent<WorldRenderer>());
            Session.WorldInitialized += (world, id) => States[1023].CopyFrom(world, -1);
            Session.Started += () => Started = true;
            Session.GameOver += result => Result = result;
            Session.Begin();
        }

        public void Frame(float deltaTime)
        {
            UnityEngine.Host.Engine.Frame(deltaTime);
            Network.Poll();
            if (!Started) return;
            for (int n = Driver.Advance(deltaTime); n > 0; n--) Tick();
        }

        public void Tick()
        {
            int tick = Driver.CurrentTick;
            Session.PreTick(tick);
            World slot = States[tick % 1024];
            slot.CopyFrom(States[(tick + 1023) % 1024], tick);
            Inputs[tick % 1024] = new Intent { _tick = tick };
            Session.DoStep(slot, Inputs[tick % 1024]);
            Session.PostTick(tick);
            Driver.CompleteTick();
        }
    }

    /// <summary>Delivers messages straight to the NetworkManager, as the server would send them.</summary>
    internal sealed class LoopbackTransport : ITransport
    {
        public event Action<int, byte[]> Received;
        public void Connect(string ip, int port, string joinTicket) { }
        public void Send(byte[] packet) { }
        public void Poll() { }
        public void Deliver(object message) => Received?.Invoke(1, MessageSerializer.Serialize(message));
    }
}
