using System;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace Elbevo.Services.Implementations
{
    /// <summary>
    /// Where the backend is and which Discord application the presence belongs to. Read from
    /// StreamingAssets/services.json; ELBEVO_BACKEND_URL and ELBEVO_DISCORD_APP_ID override it.
    /// </summary>
    public class ServiceSettings
    {
        /// <summary>
        /// The backend root, ending in a slash: paths such as "auth/steam" are appended to it.
        /// </summary>
        public string BackendUrl { get; set; }
        public string DiscordApplicationId { get; set; }

        public static ServiceSettings Load()
        {
            string path = Path.Combine(Application.streamingAssetsPath, "services.json");
            var settings = File.Exists(path) ? JsonConvert.DeserializeObject<ServiceSettings>(File.ReadAllText(path)) : new ServiceSettings();
            settings.BackendUrl = (Environment.GetEnvironmentVariable("ELBEVO_BACKEND_URL") ?? settings.BackendUrl ?? string.Empty).TrimEnd('/') + "/";
            settings.DiscordApplicationId = Environment.GetEnvironmentVariable("ELBEVO_DISCORD_APP_ID") ?? settings.DiscordApplicationId;
            return settings;
        }
    }
}
