/*
 * Publishes the player's menu, lobby or match state as Discord rich presence through one RPC
 * client. The client is created and initialised in the constructor and must be released through
 * Dispose. Each Publish call replaces the whole presence.
 */
using System;
using DiscordRPC;
using Elbevo.Services.Interfaces;

namespace Elbevo.Services.Implementations
{
    /// <summary>
    /// Rich presence in the local Discord app. Without a running app the client keeps trying to
    /// connect in the background, and nothing is shown.
    /// </summary>
    public class DiscordService : IDiscordService, IDisposable
    {
        private readonly DiscordRpcClient _client;

        public DiscordService(string applicationId)
        {
            _client = new DiscordRpcClient(applicationId);
            // Initialised once here, so every instance opens its own connection to the Discord
            // app.
            _client.Initialize();
        }

        public void PublishLobbyStatus(string mapName, int membersCount, int maxPlayers)
        {
            // The party ID is always "lobby", so Discord shows the size against maxPlayers, for
            // example 3 of 8.
            _client.SetPresence(new RichPresence
            {
                Details = "In the lobby",
                State = mapName,
                Party = new Party { ID = "lobby", Size = membersCount, Max = maxPlayers }
            });
        }

        public void PublishMenuStatus()
        {
            // Because the whole presence is replaced, the map, party and timer of an earlier
            // status disappear.
            _client.SetPresence(new RichPresence { Details = "In the main menu" });
        }

        public void PublishIngameStatus(string mapName, int membersCount)
        {
            // Max equals the member count, so the party always shows as full. Timestamps.Now sets
            // the start to the moment of this call, so calling it again restarts the elapsed
            // timer.
            _client.SetPresence(new RichPresence
            {
                Details = "In a match",
                State = mapName,
                Party = new Party { ID = "match", Size = membersCount, Max = membersCount },
                Timestamps = Timestamps.Now
            });
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
