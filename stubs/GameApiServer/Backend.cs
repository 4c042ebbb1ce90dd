// Stand-in for the game's backend (Steam sign-in and the Game API: player, shop, coins, matches): HTTP on a loopback port, state in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Simulation;
using Elbevo.GameServer;
using Elbevo.Services.Models.GameApi;
using Elbevo.Services.Models.Lobby;

namespace GameApiServer
{
    public sealed class Backend : IDisposable
    {
        public const int CoinsPerOrder = 500;

        private static readonly (Guid Id, string Skin, int Price)[] Shop =
        {
            (new Guid("5a1e0000-0000-0000-0000-000000000001"), "Knight", 300),
            (new Guid("5a1e0000-0000-0000-0000-000000000002"), "Pirate", 800),
            (new Guid("5a1e0000-0000-0000-0000-000000000003"), "Robot", 2500),
        };

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _mapsFolder;
        private readonly object _lock = new object();
        private readonly Dictionary<string, Player> _byToken = new Dictionary<string, Player>();
        private readonly Dictionary<ulong, Player> _bySteamId = new Dictionary<ulong, Player>();
        private readonly Dictionary<long, (Player Buyer, bool Confirmed)> _orders = new Dictionary<long, (Player, bool)>();
        private readonly Dictionary<Guid, Match> _matches = new Dictionary<Guid, Match>();
        private long _lastOrderId = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        public Backend(int port, string mapsFolder)
        {
            _mapsFolder = mapsFolder;
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            Task.Run(ServeAsync);
        }

        public void Dispose() => _listener.Close();

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            int status = 200;
            object answer;
            try
            {
                string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                lock (_lock) answer = Route(request.HttpMethod, request.Url.AbsolutePath.Trim('/').Split('/'), body, request.Headers["Authorization"]);
            }
            catch (Refusal refusal)
            {
                status = refusal.Status;
                answer = refusal.Message;
            }
            catch (Exception e)
            {
                status = 500;
                answer = e.Message;
            }
            Console.WriteLine($"{request.HttpMethod} {request.Url.AbsolutePath} -> {status}");
            var bytes = Encoding.UTF8.GetBytes(answer as string ?? JsonSerializer.Serialize(answer));
            context.Response.StatusCode = status;
            context.Response.ContentType = answer is string ? "text/plain" : "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private object Route(string method, string[] path, string body, string authorization)
        {
            if (method == "POST" && path is ["auth", "steam"])
                return SignIn(Read<TicketDto>(body).Ticket);

            var player = authorization != null && authorization.StartsWith("Bearer ") && _byToken.TryGetValue(authorization.Substring(7), out var p)
                ? p : throw new Refusal(401, "Not signed in.");

            switch (method, path)
            {
                case ("GET", ["player"]):
                    return new InitPlayerData
                    {
                        PlayerName = player.Name, Balance = player.Balance,
                        AvailableSkins = player.Skins.ToList(), CurrentSkin = player.Skin,
                        AvailableMaps = MapNames().Select(name => new MapInfoDto { Name = name, DisplayName = name }).ToList()
                    };
                case ("POST", ["player", "skin"]):
                    return player.Skin = Read<SkinDataDto>(body);
                case ("GET", ["shop"]):
                    return new ShopOfferDto
                    {
                        Balance = player.Balance,
                        Items = Shop.Select(e => new ShopEntryDto { Id = e.Id, SkinName = e.Skin, Price = e.Price, Owned = player.Skins.Contains(e.Skin) }).ToList()
                    };
                case ("POST", ["shop", "purchase"]):
                    return Purchase(player, Read<PurchaseDto>(body).ShopItemId);
                case ("POST", ["coins", "orders"]):
                    return StartOrder(player);
                case ("POST", ["coins", "orders", "confirm"]):
                    return ConfirmOrder(player, Read<ConfirmPurchaseDto>(body));
                case ("POST", ["matches"]):
                    return CreateMatch(player, Read<CreateMatchDto>(body));
                case (_, ["matches", var id, ..]):
                    return MatchCall(player, method, FindMatch(id), path.Skip(2).FirstOrDefault(), body);
            }
            throw new Refusal(404, "Unknown call: " + method + " /" + string.Join("/", path));
        }

        // The stand-in Steam's ticket is "<steam id>:<persona name>" in UTF-8, sent as hex.
        private object SignIn(string ticket)
        {
            string[] parts;
            // Unlike a real Steam session ticket, which is opaque and must be checked with Steam's
            // AuthenticateUserTicket Web API call, this stub reads the steam id and name straight
            // out of the ticket and asks Steam nothing.
            try { parts = Encoding.UTF8.GetString(Convert.FromHexString(ticket ?? string.Empty)).Split(':', 2); }
            catch (FormatException) { throw new Refusal(400, "Malformed ticket."); }
            if (parts.Length != 2 || !ulong.TryParse(parts[0], out var steamId) || parts[1].Length == 0)
                throw new Refusal(400, "Malformed ticket.");

            if (!_bySteamId.TryGetValue(steamId, out var player))
                _bySteamId[steamId] = player = new Player { SteamId = steamId, Name = parts[1] };
            var token = Guid.NewGuid().ToString("N");
            _byToken[token] = player;
            return new { AccessToken = token, ExpiresIn = 3600, PlayerId = player.Id, PlayerName = player.Name };
        }

        private IEnumerable<string> MapNames() => Directory.Exists(_mapsFolder)
            ? Directory.GetFiles(_mapsFolder).Select(Path.GetFileNameWithoutExtension).OrderBy(n => n)
            : Enumerable.Empty<string>();

        private object Purchase(Player player, Guid itemId)
        {
            var entry = Shop.FirstOrDefault(e => e.Id == itemId);
            if (entry.Skin == null) throw new Refusal(404, "This item is not in the shop.");
            if (player.Skins.Contains(entry.Skin)) throw new Refusal(409, $"You already own {entry.Skin}.");
            if (player.Balance < entry.Price) throw new Refusal(402, $"Not enough coins: {entry.Skin} costs {entry.Price}, you have {player.Balance}.");
            player.Balance -= entry.Price;
            player.Skins.Add(entry.Skin);
            return new PurchaseResultDto { Balance = player.Balance, SkinName = entry.Skin };
        }

        // Asks Steam to show the purchase to the player: the stand-in Steam reads the order from its folder.
        private object StartOrder(Player player)
        {
            var orderId = ++_lastOrderId;
            _orders[orderId] = (player, false);
            // Where the Steam Web API's InitTxn call would register the order with Steam, this
            // stub only writes an empty file named after the steam id and the order id into a
            // microtxn folder.
            var folder = Path.Combine(Environment.GetEnvironmentVariable("ELBEVO_STEAM_DIR") ?? Path.Combine(Path.GetTempPath(), "elbevo-steam"), "microtxn");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, player.SteamId + "." + orderId), string.Empty);
            return new InitPurchaseResultDto { OrderId = orderId };
        }

        private object ConfirmOrder(Player player, ConfirmPurchaseDto confirm)
        {
            if (!_orders.TryGetValue(confirm.OrderId, out var order) || order.Buyer != player)
                throw new Refusal(404, "Unknown order.");
            if (order.Confirmed) throw new Refusal(409, "This order is already settled.");
            _orders[confirm.OrderId] = (player, true);
            // A real Steam order is settled with the FinalizeTxn Web API call; in this stub the
            // Authorized flag in the request body alone decides whether CoinsPerOrder coins are
            // added.
            if (confirm.Authorized) player.Balance += CoinsPerOrder;
            return new CurrencyPurchaseResultDto { Balance = player.Balance };
        }

        private object CreateMatch(Player host, CreateMatchDto settings)
        {
            var match = new Match
            {
                Host = host,
                Status = new MatchStatusDto
                {
                    MatchId = Guid.NewGuid(), State = MatchState.Gathering, MapName = settings.MapName, WeaponSet = settings.WeaponSet,
                    MaxPlayers = settings.MaxPlayers, MatchDurationMinutes = settings.MatchDurationMinutes, FriendlyFire = settings.FriendlyFire,
                    BotCount = settings.BotCount, BotTeams = new byte[settings.BotCount].ToList()
                }
            };
            // Teams as the client counts them: from 1 in the order of joining, 0 = a bot not yet given one.
            match.Teams[host] = 1;
            _matches[match.Status.MatchId] = match;
            return new CreateMatchResultDto { MatchId = match.Status.MatchId };
        }

        private Match FindMatch(string id) =>
            Guid.TryParse(id, out var matchId) && _matches.TryGetValue(matchId, out var match) ? match : throw new Refusal(404, "Unknown match.");

        private object MatchCall(Player player, string method, Match match, string action, string body)
        {
            var status = match.Status;
            if (method == "GET" && action == null)
            {
                status.Players = match.Teams.Select(m => new MatchPlayerDto
                {
                    PlayerId = m.Key.Id, PlayerName = m.Key.Name, SteamId = m.Key.SteamId, Team = m.Value, Skin = m.Key.Skin
                }).ToList();
                if (!match.Tickets.TryGetValue(player, out var ticket)) return status;
                // Each player reads its own join ticket, in a copy of the shared status.
                var own = JsonSerializer.Deserialize<MatchStatusDto>(JsonSerializer.Serialize(status));
                own.JoinTicket = ticket;
                return own;
            }
            if (method != "POST") throw new Refusal(404, "Unknown match call.");
            if (action == "join")
            {
                if (status.State != MatchState.Gathering) throw new Refusal(409, "The match has already started.");
                if (!match.Teams.ContainsKey(player) && match.Teams.Count >= status.MaxPlayers) throw new Refusal(409, "The match is full.");
                if (!match.Teams.ContainsKey(player)) match.Teams[player] = (byte)(match.Teams.Count + 1);
                return string.Empty;
            }
            if (!match.Teams.ContainsKey(player)) throw new Refusal(403, "You are not in this match.");
            switch (action)
            {
                case "team":
                    match.Teams[player] = Read<SetTeamDto>(body).Team;
                    return string.Empty;
                case "bot-team":
                    var bot = Read<SetBotTeamDto>(body);
                    if (player != match.Host) throw new Refusal(403, "Only the host sets the bots' teams.");
                    if (bot.BotIndex < 0 || bot.BotIndex >= status.BotTeams.Count) throw new Refusal(400, "No such bot.");
                    status.BotTeams[bot.BotIndex] = bot.Team;
                    return string.Empty;
                case "leave":
                    match.Teams.Remove(player);
                    if (match.Teams.Count == 0) _matches.Remove(status.MatchId);
                    // As the Steam lobby does, the host leaving passes the match on.
                    else if (player == match.Host) match.Host = match.Teams.Keys.First();
                    return string.Empty;
                case "start":
                    if (player != match.Host) throw new Refusal(403, "Only the host starts the match.");
                    if (status.State != MatchState.Gathering) throw new Refusal(409, "The match has already started.");
                    StartGameServer(match);
                    return string.Empty;
            }
            throw new Refusal(404, "Unknown match call.");
        }

        /// <summary>Starts the match's game server in this process on a free loopback port, with a join ticket per player.</summary>
        private void StartGameServer(Match match)
        {
            var status = match.Status;
            var settings = new GameServerSettings
            {
                MapName = status.MapName, MapsFolder = _mapsFolder, WeaponSet = (WeaponSetId)status.WeaponSet,
                MaxTicks = status.MatchDurationMinutes * 60 * TickDriver.TickRate, FriendlyFire = status.FriendlyFire
            };
            foreach (var (member, team) in match.Teams)
            {
                match.Tickets[member] = Guid.NewGuid().ToString("N");
                settings.Players.Add(new ServerPlayer
                {
                    Name = member.Name, JoinTicket = match.Tickets[member], Team = team, Body = member.Skin.Body, Face = member.Skin.Face,
                    Helmet = member.Skin.Helmet, Legs = member.Skin.Legs, Platform = member.Skin.Platform
                });
            }
            settings.Players.AddRange(status.BotTeams.Select((team, i) => new ServerPlayer { Name = $"Bot {i + 1}", Team = team, IsBot = true }));
            var server = new MatchServer(settings);
            new System.Threading.Thread(server.Run) { IsBackground = true }.Start();
            status.Ip = IPAddress.Loopback.ToString();
            status.Port = server.Port;
            status.State = MatchState.Ready;
        }

        private static T Read<T>(string body) where T : new()
        {
            try { return string.IsNullOrEmpty(body) ? new T() : JsonSerializer.Deserialize<T>(body) ?? new T(); }
            catch (JsonException) { throw new Refusal(400, "Malformed request body."); }
        }

        private sealed class Refusal : Exception
        {
            public readonly int Status;
            public Refusal(int status, string message) : base(message) { Status = status; }
        }

        private sealed class TicketDto { public string Ticket { get; set; } }

        private sealed class Player
        {
            public ulong SteamId;
            public string Name;
            public int Balance = 1000;
            public readonly List<string> Skins = new List<string> { "Default" };
            public SkinDataDto Skin = new SkinDataDto { Helmet = "Default", Face = "Default", Body = "Default", Legs = "Default", Platform = "Default" };
            public Guid Id => SteamIdGuid.ToGuid(SteamId);
        }

        private sealed class Match
        {
            public Player Host;
            public MatchStatusDto Status;
            public readonly Dictionary<Player, byte> Teams = new Dictionary<Player, byte>();
            public readonly Dictionary<Player, string> Tickets = new Dictionary<Player, string>();
        }
    }
}
