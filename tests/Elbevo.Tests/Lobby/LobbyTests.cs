/*
 * Drives lobby and match-flow scenarios end to end, with several clients acting as different Steam
 * users against a local backend on a free loopback port. A client takes its user from environment
 * variables, so As switches identity before each create or call. Async work runs through
 * OnMainThread, which installs the engine's synchronization context and alternately drains it and
 * runs Steam callbacks, so continuations and lobby events interleave as on one main thread. Menu
 * tests boot the example client with StartMenu and drive it with clicks and frames. Dispose tears
 * down the menu client, then each lobby service, then the backend, and finally restores the
 * environment.
 */
extern alias backend;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Elbevo.Example;
using Elbevo.Game;
using Elbevo.Services;
using Elbevo.Services.Implementations;
using Elbevo.Services.Implementations.Steam;
using Elbevo.Services.Interfaces;
using Elbevo.Services.Models.GameApi;
using Elbevo.Services.Models.Lobby;
using Elbevo.Tests.Boot;
using Elbevo.UI.MenuCamera;
using Steamworks;
using UnityEngine;
using UnityEngine.Host;
using UnityEngine.UIElements;
using Xunit;
using Backend = backend::GameApiServer.Backend;

namespace Elbevo.Tests.Lobby
{
    // Two Steam users on this machine (one lobby folder of their own per test) and the backend stand-in on loopback.
    public class LobbyTests : IDisposable
    {
        /// <summary>
        /// The two identities the tests switch between; As writes them to the environment before
        /// any client or call that must act as that user.
        /// </summary>
        private const string HostId = "76561190000000101", GuestId = "76561190000000102";
        private static readonly string[] Settings = { "ELBEVO_STEAM_DIR", "ELBEVO_STEAM_ID", "ELBEVO_STEAM_NAME" };
        /// <summary>
        /// Captured at construction in the same order as Settings, so Dispose can put each value
        /// back by index, including null for ones that were unset.
        /// </summary>
        private readonly string[] _before = Settings.Select(Environment.GetEnvironmentVariable).ToArray();
        /// <summary>
        /// A fresh folder for each test instance, so lobbies and invites written in one test are
        /// never seen by another; Dispose deletes it recursively.
        /// </summary>
        private readonly string _steamDir = Path.Combine(Path.GetTempPath(), "elbevo-lobby-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Every lobby service Client created, with the user it was created as, so Dispose can
        /// dispose each one under its own identity.
        /// </summary>
        private readonly List<(string Id, string Name, SteamLobbyService Lobby)> _clients = new List<(string, string, SteamLobbyService)>();
        private readonly Backend _backend;
        private readonly string _baseUrl;
        // The user the example's client runs as, once StartMenu started it.
        private (string Id, string Name)? _menuUser;

        public LobbyTests()
        {
            // Set before any client exists, so every client created in this test shares this
            // test's folder.
            Environment.SetEnvironmentVariable("ELBEVO_STEAM_DIR", _steamDir);
            // Binding port 0 makes the OS pick a free loopback port; its number is read and the
            // listener released so the backend can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _backend = new Backend(port, Path.Combine(AppContext.BaseDirectory, "maps"));
            _baseUrl = "http://127.0.0.1:" + port + "/";
        }

        public void Dispose()
        {
            // Set only when StartMenu ran; the example host is stopped as the menu user, and the
            // log handler and backend URL are reset for the next test.
            if (_menuUser is var (menuId, menuName))
            {
                As(menuId, menuName);
                ExampleHost.Stop();
                Engine.LogHandler = Console.WriteLine;
                Environment.SetEnvironmentVariable("ELBEVO_BACKEND_URL", null);
            }
            // Identity comes from the environment, so each lobby service is disposed while its own
            // user is the current one.
            foreach (var client in _clients)
            {
                As(client.Id, client.Name);
                client.Lobby.Dispose();
            }
            _backend.Dispose();
            for (var i = 0; i < Settings.Length; i++) Environment.SetEnvironmentVariable(Settings[i], _before[i]);
            Directory.Delete(_steamDir, true);
        }

        [Fact]
        public void HostingCreatesTheMatchAndWritesTheLobby()
        {
            var (flow, lobby, api) = Client(HostId, "Hanna");

            // OnMainThread needs a Task<T>, so work with no result returns a dummy 0.
            OnMainThread(async () => { await flow.HostAsync("Canyon", 3, false, 0, 10, false, 1); return 0; });
            // The lobby's "match" value is the match id as a Guid string; the backend's status
            // shows that match gathering, with the hosting settings and the host as its only
            // player.
            var status = OnMainThread(() => api.GetStatus(Guid.Parse(lobby.GetData("match"))));

            Assert.True(flow.IsHost);
            // Lobby data reads back as strings: max players 3 and bot count 1 were passed to
            // HostAsync, and bot teams reads "0".
            Assert.Equal(("Canyon", "3", "1", "0"), (lobby.GetData("map"), lobby.GetData("maxplayers"), lobby.GetData("botcount"), lobby.GetData("botteams")));
            Assert.Equal((MatchState.Gathering, "Canyon", 3, 1), (status.State, status.MapName, status.MaxPlayers, status.BotCount));
            Assert.Equal(ulong.Parse(HostId), status.Players.Single().SteamId);
        }

        [Fact]
        public void AnotherUsersLobbyIsListedJoinedAndSharesTeamChanges()
        {
            var host = Client(HostId, "Hanna").Flow;
            OnMainThread(async () => { await host.HostAsync("Canyon", 4, false, 0, 10, false, 0); return 0; });
            LobbyStateDto hostSees = null;
            // Subscribed after hosting, so only changes made after the lobby exists are captured.
            host.OnLobbyStateChanged += state => hostSees = state;

            // Client switches the identity, so calls from here on run as the guest.
            var guest = Client(GuestId, "Gustav").Flow;
            // The list is keyed by lobby id; Single also checks that exactly one lobby, the
            // host's, is visible.
            var listed = OnMainThread(() => guest.GetLobbyListAsync()).Lobbies.Single();
            Assert.Equal(("Canyon", "Hanna", 1, 4), (listed.Value.MapName, listed.Value.HostName, listed.Value.NumPlayers, listed.Value.MaxPlayers));
            OnMainThread(async () => { await guest.JoinAsync(listed.Key); await guest.SetTeamAsync(3); return 0; });
            // Waits until the host's view shows both players with the second on team 3; the host
            // itself sits on team 1, as the final assertion checks.
            Pump(() => hostSees?.Players.Count == 2 && hostSees.Players[1].Team == 3);

            Assert.Equal(new[] { ("Hanna", (byte)1), ("Gustav", (byte)3) }, hostSees.Players.Select(p => (p.PlayerName, p.Team)));
        }

        [Fact]
        public void LeavingYourselfDoesNotReportTheLobbyClosed()
        {
            var host = Client(HostId, "Hanna").Flow;
            OnMainThread(async () => { await host.HostAsync("Canyon", 2, false, 0, 10, false, 0); return 0; });
            var closed = false;
            host.OnLobbyClosed += () => closed = true;

            OnMainThread(async () => { await host.LeaveAsync(); return 0; });

            Assert.False(closed);
            // An empty list afterwards shows the lobby is gone, not just left by the host.
            Assert.Empty(OnMainThread(() => host.GetLobbyListAsync()).Lobbies);
        }

        [Fact]
        public void AMemberIsToldTheLobbyClosedWhenTheHostLeaves()
        {
            var (host, hostLobby, _) = Client(HostId, "Hanna");
            OnMainThread(async () => { await host.HostAsync("Canyon", 2, false, 0, 10, false, 0); return 0; });
            var guest = Client(GuestId, "Gustav").Flow;
            // SteamIdGuid.ToGuid turns the Steam lobby id into the Guid key JoinAsync takes, the
            // same key form the lobby list uses.
            OnMainThread(async () => { await guest.JoinAsync(SteamIdGuid.ToGuid(hostLobby.CurrentLobbyId)); return 0; });
            var closed = false;
            guest.OnLobbyClosed += () => closed = true;

            // The host leaves under its own identity; switching back to the guest before pumping
            // makes the guest's callbacks run as the guest.
            As(HostId, "Hanna");
            OnMainThread(async () => { await host.LeaveAsync(); return 0; });
            As(GuestId, "Gustav");
            Pump(() => closed);

            Assert.False(guest.IsInLobby);
        }

        [Fact]
        public void LeavingTheMatchForTheMenuLeavesItsLobby()
        {
            // Staying in the lobby, with "started" still set, sent the player back to the match on its next change.
            StartMenu(HostId, "Hanna");
            StartMatchFromMenu();
            LeaveMatchForMenu();
            // The host button reappearing marks the return to the main menu.
            Frames(() => UIToolkitHost.Find("hostButton") != null);

            Assert.False(ExampleHost.Root.Resolve<IMatchFlow>().IsInLobby);
            // A second user's list is empty, so the menu user's lobby no longer exists.
            Assert.Empty(OnMainThread(() => Client(GuestId, "Gustav").Flow.GetLobbyListAsync()).Lobbies);
        }

        [Fact]
        public void AStartedMatchIsAllocatedOnce_NotAgainOnALaterChange_NorAfterALeave()
        {
            var (host, _, _) = Client(HostId, "Hanna");
            OnMainThread(async () => { await host.HostAsync("Canyon", 2, false, 0, 10, false, 1); return 0; });
            // Counts allocations and failures across both rounds; the expected total stays at one
            // allocation and no failure.
            var (allocated, failed) = (0, 0);
            host.OnGameAllocated += _ => allocated++;
            host.OnMatchFailed += _ => failed++;

            // "started" stays set in the lobby: a later change, here the host's team, starts no second poll.
            OnMainThread(async () => { await host.StartAsync(); return 0; });
            Pump(() => allocated == 1);
            OnMainThread(async () => { await host.SetTeamAsync(2); return 0; });
            // Gives a second poll a full second to show up if the team change had started one.
            PumpFor(TimeSpan.FromSeconds(1));
            Assert.Equal((1, 0), (allocated, failed));

            // Left while the poll's status request is still on its way: its answer is dropped.
            OnMainThread(async () => { await host.LeaveAsync(); await host.HostAsync("Canyon", 2, false, 0, 10, false, 1); return 0; });
            // Start and leave run in one main-thread turn, so the leave comes before the poll's
            // status answer and the count stays at one.
            OnMainThread(async () => { await host.StartAsync(); await host.LeaveAsync(); return 0; });
            PumpFor(TimeSpan.FromSeconds(1));
            Assert.Equal((1, 0), (allocated, failed));
        }

        [Fact]
        public void AnInviteAcceptedAtTheMenuJoinsItsLobby()
        {
            var (host, hostLobby, _) = Client(HostId, "Hanna");
            OnMainThread(async () => { await host.HostAsync("Canyon", 2, true, 0, 10, false, 0); return 0; });
            StartMenu(GuestId, "Gustav");

            // The menu client runs as the guest, so this invite file is meant for it.
            AcceptInvite(GuestId, hostLobby.CurrentLobbyId);

            // The currentLobby element appearing marks that the join has reached the menu.
            Frames(() => UIToolkitHost.Find("currentLobby") != null);
            Assert.Equal(hostLobby.CurrentLobbyId, ExampleHost.Root.Resolve<ILobbyService>().CurrentLobbyId);
            // Members list in join order, host first.
            Assert.Equal(new[] { "Hanna", "Gustav" }, hostLobby.GetMembers().Select(m => m.DisplayName));
        }

        [Fact]
        public void AnInviteAcceptedInAMatchIsJoinedWhenTheMenuComesBack()
        {
            var (host, hostLobby, _) = Client(HostId, "Hanna");
            OnMainThread(async () => { await host.HostAsync("Canyon", 2, true, 0, 10, false, 0); return 0; });
            StartMenu(GuestId, "Gustav");
            StartMatchFromMenu();

            AcceptInvite(GuestId, hostLobby.CurrentLobbyId);
            // The invite file disappearing shows it was picked up while the match was still
            // running.
            Frames(() => !File.Exists(Path.Combine(_steamDir, "invites", GuestId)));
            // Still in the match: the invite waits for the menu.
            Assert.NotEqual(hostLobby.CurrentLobbyId, ExampleHost.Root.Resolve<ILobbyService>().CurrentLobbyId);
            LeaveMatchForMenu();

            Frames(() => UIToolkitHost.Find("currentLobby") != null);
            Assert.Equal(hostLobby.CurrentLobbyId, ExampleHost.Root.Resolve<ILobbyService>().CurrentLobbyId);
        }

        [Fact]
        public void AHostAloneInItsNewLobbyWearsItsSavedSkinOnItsFigure()
        {
            // Saved in an earlier session: the loadout's save posts the skin to the backend.
            OnMainThread(() => Client(HostId, "Hanna").Api.SetSkin(new SkinDataDto { Helmet = "Knight" }));
            StartMenu(HostId, "Hanna");

            UIToolkitHost.Click("hostButton");
            UIToolkitHost.Click("confirmCreateLobbyButton");

            // The figure first stands in the default skin until the match's skins arrive.
            var lineup = UnityEngine.Object.FindFirstObjectByType<MenuLobbyLineup>();
            // Passing true includes inactive renderers; the check holds only when exactly one
            // helmet renderer shows the Knight mesh.
            Frames(() => lineup.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => r.name == "Helmet")
                .Select(r => r.sharedMesh?.name).SequenceEqual(new[] { "Knight Helmet" }));
        }

        [Fact]
        public void HostingPublishesTheLobbysRichPresenceAndTheFriendsButtonOpensTheOverlay()
        {
            StartMenu(HostId, "Hanna");
            var log = new List<string>();
            // Engine log lines are collected so the rich presence and overlay lines below can be
            // checked.
            Engine.LogHandler = log.Add;

            // The friends button is on the lobby list, which a player in a lobby can't open.
            UIToolkitHost.Click("lobbyListButton");
            UIToolkitHost.Click("friendsButton");
            UIToolkitHost.Click("closeLobbiesButton");
            UIToolkitHost.Click("hostButton");
            UIToolkitHost.Click("confirmCreateLobbyButton");
            Frames(() => UIToolkitHost.Find("startGameButton") != null);

            var lobbyId = ExampleHost.Root.Resolve<ILobbyService>().CurrentLobbyId;
            // The connect string carries the id of the lobby just created.
            Assert.Contains("[Steam] rich presence connect = +connect_lobby " + lobbyId, log);
            Assert.Contains("[Steam] rich presence gamestatus = InLobby", log);
            Assert.Contains("[Steam] overlay opens: Friends", log);
        }

        /// <summary>
        /// Up to 400 steps of a 0.02 s frame, Steam callbacks and a 5 ms sleep, about 8 simulated
        /// seconds; it stops early once done holds and ends with an assertion, so a timeout fails
        /// the test rather than throwing.
        /// </summary>
        private static void Frames(Func<bool> done)
        {
            for (var i = 0; i < 400 && !done(); i++)
            {
                Engine.Frame(0.02f);
                SteamAPI.RunCallbacks();
                Thread.Sleep(5);
            }
            Assert.True(done());
        }

        /// <summary>
        /// Sets the identity first so the new services are created as this user; the lobby is
        /// recorded for Dispose, and NoDiscord swallows presence calls.
        /// </summary>
        private (MatchFlowService Flow, SteamLobbyService Lobby, GameApiClient Api) Client(string steamId, string name)
        {
            As(steamId, name);
            var platform = new PlatformAuthClient(_baseUrl);
            var api = new GameApiClient(new ApiClient(_baseUrl, platform), platform);
            var lobby = new SteamLobbyService();
            _clients.Add((steamId, name, lobby));
            return (new MatchFlowService(lobby, api, new NoDiscord()), lobby, api);
        }

        // Starts the example's client as this user, signed in at the backend stand-in, up to the main menu; Dispose stops it.
        private void StartMenu(string steamId, string name)
        {
            As(steamId, name);
            // Recorded so Dispose stops the example host as this user.
            _menuUser = (steamId, name);
            Environment.SetEnvironmentVariable("ELBEVO_BACKEND_URL", _baseUrl);
            // Fresh data and an accepted EULA let boot go straight to sign-in; the Jump press
            // passes the start screen, and the wait ends once the host button is enabled.
            BootTests.UseFreshData();
            EulaAcceptance.MarkAccepted();
            ExampleHost.Start("Boot");
            InputHost.Press("Jump");
            Frames(() => (UIToolkitHost.Find("hostButton") as VisualElement)?.enabledInHierarchy == true);
        }

        // Hosts a lobby from the menu and starts its match, up to the running clock.
        private static void StartMatchFromMenu()
        {
            UIToolkitHost.Click("hostButton");
            UIToolkitHost.Click("confirmCreateLobbyButton");
            Frames(() => UIToolkitHost.Find("startGameButton") != null);
            UIToolkitHost.Click("startGameButton");
            // A non-empty clock label is taken as the match running.
            Frames(() => !string.IsNullOrEmpty((UIToolkitHost.Find("timeLabel") as TextElement)?.text));
        }

        // Leaves the match for the menu through the pause menu.
        private static void LeaveMatchForMenu()
        {
            InputHost.Press("Menu");
            Frames(() => UIToolkitHost.Find("leaveGameButton") != null);
            UIToolkitHost.Click("leaveGameButton");
            UIToolkitHost.Click("confirmationConfirmButton");
        }

        // The user accepts an invite to the lobby in Steam.
        private void AcceptInvite(string steamId, ulong lobbyId)
        {
            // CreateDirectory leaves an existing folder as it is; the file is named by the user's
            // id and holds the lobby id.
            Directory.CreateDirectory(Path.Combine(_steamDir, "invites"));
            File.WriteAllText(Path.Combine(_steamDir, "invites", steamId), lobbyId.ToString());
        }

        private static void As(string steamId, string name)
        {
            Environment.SetEnvironmentVariable("ELBEVO_STEAM_ID", steamId);
            Environment.SetEnvironmentVariable("ELBEVO_STEAM_NAME", name);
        }

        // Runs the work as on Unity's main thread: its continuations and Steam's callbacks take turns on this thread.
        private static T OnMainThread<T>(Func<Task<T>> work)
        {
            Task<T> task = null;
            // The work is started lazily inside the first predicate call, after Pump has installed
            // the main-thread context, so its awaits resume through that context.
            Pump(() => (task ??= work()).IsCompleted);
            // GetResult rethrows a faulted task's own exception rather than an AggregateException.
            return task.GetAwaiter().GetResult();
        }

        private static void PumpFor(TimeSpan time)
        {
            var until = DateTime.UtcNow + time;
            // Ends on wall-clock time alone; the predicate never fails, so only the 30-second
            // deadline can stop it early.
            Pump(() => DateTime.UtcNow > until);
        }

        private static void Pump(Func<bool> done)
        {
            var previous = SynchronizationContext.Current;
            var mainThread = UnityEngine.Host.Engine.Context;
            // Continuations posted while this runs go to the engine's context and run only in
            // Drain below, on this thread.
            SynchronizationContext.SetSynchronizationContext(mainThread);
            try
            {
                for (var deadline = DateTime.UtcNow.AddSeconds(30); !done(); Thread.Sleep(5))
                {
                    // Checked before every step; the finally block still restores the previous
                    // context after the timeout.
                    if (DateTime.UtcNow > deadline) throw new TimeoutException();
                    mainThread.Drain();
                    SteamAPI.RunCallbacks();
                }
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        /// <summary>
        /// Presence publishing is not checked in these tests, so every call does nothing.
        /// </summary>
        private sealed class NoDiscord : IDiscordService
        {
            public void PublishLobbyStatus(string mapName, int membersCount, int maxPlayers) { }
            public void PublishMenuStatus() { }
            public void PublishIngameStatus(string mapName, int membersCount) { }
        }
    }
}
