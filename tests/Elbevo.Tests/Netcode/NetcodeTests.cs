/*
 * Runs a lobby match and a debug-field match end to end against a live game server, checks
 * snapshot rewind in a networked session, and checks the tick driver's resync and catch-up limits.
 * The end-to-end tests start a MatchServer on a background thread, steer the client through
 * ExampleHost, Engine, InputHost and GameScene, then pump frames in real time until the end screen
 * shows. The rewind test drives NetworkedGameSession by hand through a 1024-slot world ring. It
 * feeds the session serialized messages through a transport that only raises its Received event.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Networking;
using Elbevo.Core.Networking.Types.Game;
using Elbevo.Core.Networking.Types.Lobby;
using Elbevo.Core.Networking.Types.Types;
using Elbevo.Core.Simulation;
using Elbevo.Example;
using Elbevo.Game;
using Elbevo.GameServer;
using Elbevo.Networking.Sessions;
using Elbevo.Services.Implementations;
using Elbevo.Services.Interfaces;
using Elbevo.Services.Models.GameApi;
using Elbevo.Tests.Boot;
using Elbevo.Tests.Core;
using UnityEngine;
using UnityEngine.Host;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Xunit;

namespace Elbevo.Tests.Netcode
{
    public class NetcodeTests
    {
        [Fact]
        public void LobbyMatch_PlaysOnTheGameServerToItsResult()
        {
            // The ticket given here must equal the JoinTicket handed to the client below, or Ann
            // cannot be matched to her slot.
            using var server = StartServer("ticket-ann");

            // As from the lobby: the player joined in the menu, which hands the game server on and loads the GameScene.
            BootTests.UseFreshData();
            ExampleHost.Start("Boot");
            // The main menu is built as a bare GameObject, so no real menu scene is constructed.
            Engine.SceneBuilders["MainMenu"] = () => new GameObject("MenuMarker");
            Engine.Frame(0.016f);
            InputHost.Press("Jump");
            // The client is pointed at the loopback port the server thread is listening on.
            ExampleHost.Root.Resolve<IConnectionInfoProvider>().SetGameServerInfo(new GameServerInfo { Ip = IPAddress.Loopback.ToString(), Port = server.Port, JoinTicket = "ticket-ann" });
            SceneManager.LoadSceneAsync("GameScene", LoadSceneMode.Additive);
            PlayUntilTheEndScreen();

            // Reads the private ring of World states by reflection, so a rename or type change of
            // _stateData breaks this line at run time.
            var ring = (World[])typeof(MatchController).GetField("_stateData", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(UnityEngine.Object.FindFirstObjectByType<MatchController>());
            Assert.Equal((EndGameReason.TimeUp, (byte)0), (server.Result.Reason, server.Result.WinnerId));
            Assert.Equal("UNENTSCHIEDEN", ((TextElement)UIToolkitHost.Find("labelText")).text);
            Assert.Equal("Ann", MatchData.Instance.PlayerData[0].Name);
            // The client's highest tick must land within 48..96, around the server's 64.
            Assert.InRange(ring.Max(w => w._tick), 48, 96); // it ran along with the server's 64 ticks
            ExampleHost.Stop();
        }

        [Fact]
        public void DebugConnectField_RefusesAMalformedAddress_PlaysOnTheGameServerItNames()
        {
            // An empty ticket, because the debug field supplies only an address and a port.
            using var server = StartServer("");
            BootTests.UseFreshData();
            ExampleHost.Start("GameScene");
            Engine.Frame(0.016f);
            InputHost.Press("Attack");

            // An empty field, then an address without a port: the panel stays.
            Assert.True(GameScene.Click("ConnectButton"));
            // A bare address with no port is refused, so the click still finds the button.
            GameScene.Type("IpPort", IPAddress.Loopback.ToString());
            Assert.True(GameScene.Click("ConnectButton"));
            // Only a colon and the port remain, and after this click the panel is expected to give
            // way to the match.
            GameScene.Type("IpPort", ":" + server.Port);
            Assert.True(GameScene.Click("ConnectButton"));
            PlayUntilTheEndScreen();

            // Click returns false once the connect panel is gone.
            Assert.False(GameScene.Click("ConnectButton"));
            Assert.Equal(EndGameReason.TimeUp, server.Result.Reason);
            Assert.Equal("UNENTSCHIEDEN", ((TextElement)UIToolkitHost.Find("labelText")).text);
            ExampleHost.Stop();
        }

        /// <summary>A 64-tick match for Ann and a bot on the game server, running on its own thread.</summary>
        private static MatchServer StartServer(string annsTicket)
        {
            // MaxTicks of 64 makes the match end by time, which gives the TimeUp result with
            // winner 0 asserted above.
            var settings = new GameServerSettings { MaxTicks = 64, MapsFolder = Path.Combine(AppContext.BaseDirectory, "StreamingAssets", "maps") };
            settings.Players.Add(new ServerPlayer { Name = "Ann", JoinTicket = annsTicket, Team = 1 });
            settings.Players.Add(new ServerPlayer { Name = "Bot", IsBot = true, Team = 2 });
            var server = new MatchServer(settings);
            // A background thread, so a server still running cannot keep the test process alive.
            new Thread(server.Run) { IsBackground = true }.Start();
            return server;
        }

        /// <summary>Runs frames in real time, as the game server does, until the end screen shows.</summary>
        private static void PlayUntilTheEndScreen()
        {
            var clock = Stopwatch.StartNew();
            // Stops when the end screen's display turns Flex, or after 10 seconds, sleeping 5 ms
            // between frames.
            for (double last = 0; (UIToolkitHost.Find("endScreen") as VisualElement)?.resolvedStyle.display != DisplayStyle.Flex && clock.Elapsed.TotalSeconds < 10; Thread.Sleep(5))
            {
                double now = clock.Elapsed.TotalSeconds;
                // Each frame gets the real seconds since the last one, so the client keeps pace
                // with the server thread.
                Engine.Frame((float)(now - last));
                last = now;
            }
        }

        [Fact]
        public void DivergingSnapshot_RewindsAndResimulates()
        {
            CoreFixtures.UseShippedMaps();
            if (MatchData.Instance == null) MatchData.Instance = new GameObject("MatchData").AddComponent<MatchData>();
            var transport = new LoopbackTransport();
            // The ring slot for a tick is tick % 1024, so tick 0's previous slot is (0 + 1023) %
            // 1024 = 1023.
            var states = Enumerable.Range(0, 1024).Select(_ => new World(new WorldParams())).ToArray();
            var inputs = Enumerable.Repeat(new Intent { _tick = -1 }, 1024).ToArray();
            var connection = new ConnectionInfoProvider();
            connection.SetGameServerInfo(new GameServerInfo());
            var session = new NetworkedGameSession(new NetworkManager(transport), connection, new TickDriver(), states, inputs,
                new GameObject("WorldRenderer").AddComponent<WorldRenderer>());
            // Seeds slot 1023 with the initialized world at tick -1, so tick 0 copies from it.
            session.WorldInitialized += (world, id) => states[1023].CopyFrom(world, -1);
            session.Begin();
            var players = new[] { new InitPlayer { _id = 1, _playerName = "Ann", _team = 1 }, new InitPlayer { _id = 2, _playerName = "Bot", _team = 2, _isBot = true } };
            transport.Deliver(new SendGameInitMessage { Id = 1, PlayerData = players, MapName = "Prototype", StartElbevo = 2, MaxTicks = 1000 });
            // Ticks 0..9 predicted without input.
            for (int tick = 0; tick < 10; tick++)
            {
                // Each tick starts as a copy of the previous slot, stamped with its own tick.
                states[tick].CopyFrom(states[(tick + 1023) % 1024], tick);
                session.DoStep(states[tick], inputs[tick] = new Intent { _tick = tick });
            }
            float predictedX = states[9]._elbevo[0]._position.X;

            // The server saw the local hellmet 3 units further along x at tick 5.
            var server = new World(new WorldParams());
            server.CopyFrom(states[5], 5);
            server._elbevo[0]._position.X += 3;
            transport.Deliver(new BroadcastGameStateMessage { Tick = 5, GameState = new ReconcileData { _world = server } });
            // Expected to roll states back to the tick-5 snapshot and resimulate ticks 5..9 with
            // the stored inputs.
            session.PreTick(10);

            Assert.Equal(server._elbevo[0]._position.X, states[5]._elbevo[0]._position.X);
            // The 3-unit offset at tick 5 must carry through to tick 9, within 2 decimal places.
            Assert.Equal(predictedX + 3, states[9]._elbevo[0]._position.X, 2);
            Assert.False(states[9].IsDifferent(new ReconcileData { _world = states[9] }, out _));
        }

        [Fact]
        public void TickDriver_JumpsOnALargeErrorAndCapsCatchUp()
        {
            var driver = new TickDriver();
            // With a 0.1 s round trip, the target is 109, far enough from 0 to force a jump rather
            // than a drift.
            driver.DriftTick(100, 0.1f); // 100 + 7 ticks of round trip + 2 margin
            Assert.Equal(109, driver.CurrentTick);
            Assert.Equal(1, driver.HardResyncCount);

            // One second asks for TickRate ticks, and only MaxCatchUpTicks are run.
            Assert.Equal(TickDriver.MaxCatchUpTicks, driver.Advance(1f));
            Assert.Equal(1, driver.CatchUpOverflowCount);
            // The rest of that second is counted as dropped, for example TickRate minus the cap.
            Assert.Equal(TickDriver.TickRate - TickDriver.MaxCatchUpTicks, driver.DroppedCatchUpTicks);
        }

        /// <summary>Delivers messages straight to the NetworkManager, as the server would send them.</summary>
        private sealed class LoopbackTransport : ITransport
        {
            public event Action<int, byte[]> Received;
            public void Connect(string ip, int port, string joinTicket) { }
            public void Send(byte[] packet) { }
            public void Poll() { }
            /// <summary>
            /// Serializes the message as the server would and raises Received with 1 as the first
            /// argument; with no subscriber nothing happens.
            /// </summary>
            public void Deliver(object message) => Received?.Invoke(1, MessageSerializer.Serialize(message));
        }
    }
}
