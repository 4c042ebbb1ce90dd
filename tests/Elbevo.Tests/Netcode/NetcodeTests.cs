extern alias backend;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Numerics;
using System.Threading;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Networking;
using Elbevo.Core.Networking.Types.Game;
using Elbevo.Core.Networking.Types.Lobby;
using Elbevo.Core.Networking.Types.Types;
using Elbevo.Core.Networking.Types.Types.SnapshotTemplates;
using Elbevo.Core.Simulation;
using Elbevo.GameServer;
using Elbevo.Services.Models.GameApi;
using Elbevo.Tests.Core;
using Xunit;
using Backend = backend::GameApiServer.Backend;

namespace Elbevo.Tests.Netcode
{
    public class NetcodeTests
    {
        private static InitPlayer[] TwoPlayers() => new[]
        {
            new InitPlayer { _id = 1, _playerName = "Ann", _team = 1 },
            new InitPlayer { _id = 2, _playerName = "Bot", _team = 2, _isBot = true }
        };

        [Fact]
        public void NetworkedSession_PlaysAMatchOnLoopbackToTheServersResult()
        {
            CoreFixtures.UseShippedMaps();
            var settings = new GameServerSettings { MaxTicks = 64, MapsFolder = Path.Combine(AppContext.BaseDirectory, "StreamingAssets", "maps") };
            settings.Players.Add(new ServerPlayer { Name = "Ann", JoinTicket = "ticket-ann", Team = 1 });
            settings.Players.Add(new ServerPlayer { Name = "Bot", IsBot = true, Team = 2 });
            using var server = new MatchServer(settings);
            new Thread(server.Run) { IsBackground = true }.Start();

            var loop = new GameLoop(new LiteNetTransport(), IPAddress.Loopback.ToString(), server.Port, "ticket-ann");
            var clock = Stopwatch.StartNew();
            double last = 0;
            while (loop.Result == null && clock.Elapsed.TotalSeconds < 10)
            {
                Thread.Sleep(5);
                double now = clock.Elapsed.TotalSeconds;
                loop.Frame((float)(now - last));
                last = now;
            }

            Assert.True(loop.Result.HasValue, "no GameOver");
            Assert.Equal("Ann", Elbevo.Game.MatchData.Instance.PlayerData[0].Name);
            Assert.Equal(server.Result.Reason, loop.Result.Value.Reason);
            Assert.Equal(server.Result.WinnerId, loop.Result.Value.WinnerId);
            Assert.Equal(server.Result.Scores, loop.Result.Value.Scores);
            Assert.InRange(loop.Driver.CurrentTick, 48, 96); // it ran along with the server's 64 ticks
        }

        [Fact]
        public void BackendStart_MakesTheMatchReadyWithItsGameServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using var backend = new Backend(port, Path.Combine(AppContext.BaseDirectory, "StreamingAssets", "maps"));
            var json = new System.Text.Json.JsonSerializerOptions(); // the backend's own (PascalCase) form
            using var http = new HttpClient { BaseAddress = new Uri($"http://{IPAddress.Loopback}:{port}/") };
            var signIn = http.PostAsJsonAsync("auth/steam", new { Ticket = Convert.ToHexString(Encoding.UTF8.GetBytes("7:Ann")) }, json).Result;
            http.DefaultRequestHeaders.Add("Authorization", "Bearer " + signIn.Content.ReadFromJsonAsync<SignInAnswer>(json).Result.AccessToken);
            var match = http.PostAsJsonAsync("matches", new CreateMatchDto { MapName = "Prototype", MaxPlayers = 2, BotCount = 1, MatchDurationMinutes = 5 }, json)
                .Result.Content.ReadFromJsonAsync<CreateMatchResultDto>(json).Result.MatchId;
            http.PostAsync($"matches/{match}/start", null).Result.EnsureSuccessStatusCode();
            var status = http.GetFromJsonAsync<MatchStatusDto>($"matches/{match}", json).Result;

            Assert.Equal(MatchState.Ready, status.State);
            var loop = new GameLoop(new LiteNetTransport(), status.Ip, status.Port.Value, status.JoinTicket);
            for (int i = 0; i < 500 && loop.Session.MapName == null; i++)
            {
                Thread.Sleep(5);
                loop.Network.Poll();
            }
            Assert.Equal("Prototype", loop.Session.MapName); // the server took the ticket and sent the init
            Assert.Equal(new[] { "Ann", "Bot 1" }, Elbevo.Game.MatchData.Instance.PlayerData.Select(p => p.Name));
        }

        private sealed class SignInAnswer { public string AccessToken { get; set; } }

        [Fact]
        public void DivergingSnapshot_RewindsAndResimulates()
        {
            CoreFixtures.UseShippedMaps();
            var transport = new LoopbackTransport();
            var loop = new GameLoop(transport);
            transport.Deliver(new SendGameInitMessage { Id = 1, PlayerData = TwoPlayers(), MapName = "Prototype", StartElbevo = 2, MaxTicks = 1000 });
            transport.Deliver(new GoMessage());
            for (int i = 0; i < 10; i++) loop.Tick();
            float predictedX = loop.States[9]._elbevo[0]._position.X;

            // The server saw the local hellmet 3 units further along x at tick 5.
            var server = new World(new WorldParams());
            server.CopyFrom(loop.States[5], 5);
            server._elbevo[0]._position.X += 3;
            transport.Deliver(new BroadcastGameStateMessage { Tick = 5, GameState = new ReconcileData { _world = server } });
            loop.Tick();

            Assert.Equal(server._elbevo[0]._position.X, loop.States[5]._elbevo[0]._position.X);
            Assert.Equal(predictedX + 3, loop.States[9]._elbevo[0]._position.X, 2);
            Assert.False(loop.States[9].IsDifferent(new ReconcileData { _world = loop.States[9] }, out _));
        }

        [Fact]
        public void TickDriver_JumpsOnALargeErrorAndCapsCatchUp()
        {
            var driver = new TickDriver();
            driver.DriftTick(100, 0.1f); // 100 + 7 ticks of round trip + 2 margin
            Assert.Equal(109, driver.CurrentTick);
            Assert.Equal(1, driver.HardResyncCount);

            Assert.Equal(TickDriver.MaxCatchUpTicks, driver.Advance(1f));
            Assert.Equal(1, driver.CatchUpOverflowCount);
            Assert.Equal(64 - TickDriver.MaxCatchUpTicks, driver.DroppedCatchUpTicks);
        }

        [Fact]
        public void Messages_SurviveTheirBinaryForm()
        {
            var hello = RoundTrip(new SendHelloMessage
            {
                Id = 2, LobbyData = new LobbyData { Players = { new PlayerData { Id = 2, Name = "Bo", Team = 1, IsBot = true } } }
            });
            Assert.Equal(("Bo", (byte)1, true), (hello.LobbyData.Players[0].Name, hello.LobbyData.Players[0].Team, hello.LobbyData.Players[0].IsBot));

            var init = RoundTrip(new SendGameInitMessage { Id = 1, PlayerData = TwoPlayers(), MapName = "Prototype", MaxTicks = 64, FriendlyFire = true });
            Assert.Equal(TwoPlayers(), init.PlayerData);
            Assert.Equal(("Prototype", 64, true), (init.MapName, init.MaxTicks, init.FriendlyFire));

            var inputs = RoundTrip(new ReplicateData(new List<Intent> { new Intent(7, Vector2.UnitX, Vector2.UnitY, Vector2.Zero, true, false,
                true, false, false, true, true, BoxBuildType.BuildWall) }, 1.5f));
            Assert.Equal((7, Vector2.UnitX, BoxBuildType.BuildWall, 1.5f), (inputs.Inputs[0]._tick, inputs.Inputs[0]._move, inputs.Inputs[0]._buildOrder, inputs.TimeStamp));

            CoreFixtures.UseShippedMaps();
            World world = CoreFixtures.FlatWorld(2);
            world._elbevo[1]._position = new Vector3(1, 2, 3);
            var state = RoundTrip(new BroadcastGameStateMessage
            {
                Tick = 9, TimeStamp = 0.5f,
                GameState = new ReconcileData { _world = world, _hitScanEvents = { new HitScanEvent { _ownerId = 2, _pelletCount = 5 } } }
            });
            Assert.Equal(new Vector3(1, 2, 3), state.GameState._world._elbevo[1]._position);
            Assert.Equal(world._bases[1]._hellmetIds, state.GameState._world._bases[1]._hellmetIds);
            Assert.Null(state.GameState._world._heightMap); // the map is not sent
            Assert.False(world.IsDifferent(state.GameState, out _));
            Assert.Equal(5, state.GameState._hitScanEvents[0]._pelletCount);

            var end = RoundTrip(new EndGameMessage { WinnerId = 2, Reason = EndGameReason.LastSurvivor, Scores = world.BuildScores() });
            Assert.Equal((2, EndGameReason.LastSurvivor), (end.WinnerId, end.Reason));
            Assert.Equal(world.BuildScores(), end.Scores);
        }

        private static T RoundTrip<T>(T message)
        {
            var reader = new BinaryReader(new MemoryStream(MessageSerializer.Serialize(message)));
            MessageSerializer.ReadType(reader);
            return MessageSerializer.Deserialize<T>(reader);
        }
    }
}
