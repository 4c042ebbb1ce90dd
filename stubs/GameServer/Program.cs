// Stand-in for the game's dedicated server: runs one match from the command line.
using System;
using System.Linq;
using Elbevo.GameServer;

// Usage: GameServer <port> <join ticket>... — one human player per ticket, one bot besides.
var settings = new GameServerSettings { Port = args.Length > 0 ? int.Parse(args[0]) : 0 };
settings.Players.AddRange(args.Skip(1).Select((ticket, i) => new ServerPlayer { Name = $"Player {i + 1}", JoinTicket = ticket, Team = (byte)(i + 1) }));
settings.Players.Add(new ServerPlayer { Name = "Bot", IsBot = true, Team = (byte)(settings.Players.Count + 1) });
using var server = new MatchServer(settings);
Console.WriteLine($"Game server on port {server.Port}");
server.Run();
Console.WriteLine($"Match over: winner {server.Result?.WinnerId}, {server.Result?.Reason}");
