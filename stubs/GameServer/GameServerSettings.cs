// Stand-in for the game's dedicated server: what one match is started with.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Simulation;

namespace Elbevo.GameServer
{
    /// <summary>A player of the match; a bot needs no ticket, a human connects with its JoinTicket.</summary>
    public sealed class ServerPlayer
    {
        public string Name = string.Empty, JoinTicket = string.Empty;
        public string Body = "Default", Face = "Default", Helmet = "Default", Legs = "Default", Platform = "Default";
        public byte Team;
        public bool IsBot;
    }

    public sealed class GameServerSettings
    {
        public string MapName = "Prototype";
        public string MapsFolder = Path.Combine(AppContext.BaseDirectory, "maps");
        public List<ServerPlayer> Players = new List<ServerPlayer>();
        public byte StartElbevo = 2;
        public WeaponSetId WeaponSet;
        public int MaxTicks = 5 * 60 * TickDriver.TickRate;
        public bool FriendlyFire = true;
        /// <summary>Where the server listens; port 0 takes a free one (MatchServer.Port tells which).</summary>
        public IPAddress Address = IPAddress.Loopback;
        public int Port;
    }
}
