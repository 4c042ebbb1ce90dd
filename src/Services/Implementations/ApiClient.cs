/*
 * Sends JSON requests to the backend at one base URL, each carrying a bearer token freshly fetched
 * from the platform client. The public Get and Post overloads only choose the request body and the
 * response type. SendAsync sends a GET when the body is null and a JSON POST otherwise, and runs
 * the whole exchange through UnityMainThread.Run. It turns any unsuccessful result into an
 * ApiException and otherwise deserialises the response text into T.
 */
using System.Threading.Tasks;
using Elbevo.Services.Exceptions;
using Elbevo.Services.Interfaces;
using Newtonsoft.Json;
using UnityEngine.Networking;

namespace Elbevo.Services.Implementations
{
    /// <summary>
    /// JSON calls to the Game API, authorised with the platform sign-in's access token. A refused
    /// call throws an <see cref="ApiException"/> carrying the server's message.
    /// </summary>
    public class ApiClient : IApiClient
    {
        private readonly string _baseUrl;
        private readonly IPlatformApiClient _platform;

        public ApiClient(string baseUrl, IPlatformApiClient platform)
        {
            _baseUrl = baseUrl;
            _platform = platform;
        }

        /// <summary>
        /// A null body is what makes SendAsync choose GET.
        /// </summary>
        public Task<T> Get<T>(string path) => SendAsync<T>(path, null);

        public Task<T> Post<Body, T>(string path, Body body) => SendAsync<T>(path, JsonConvert.SerializeObject(body));

        public Task Post<Body>(string path, Body body) => SendAsync<object>(path, JsonConvert.SerializeObject(body));

        /// <summary>
        /// An empty JSON object rather than null is sent so that the call still goes out as a POST.
        /// </summary>
        public Task<T> Post<T>(string path) => SendAsync<T>(path, "{}");

        private Task<T> SendAsync<T>(string path, string body)
        {
            // UnityWebRequest must run on the Unity main thread, as in PlatformAuthClient.
            return UnityMainThread.Run(async () =>
            {
                // A token is requested for every call, before the request is built. If fetching it
                // fails, the call fails without sending anything.
                string token = await _platform.GetAccessTokenAsync();
                // The URL is plain concatenation with no separator added. Callers pass paths such
                // as "player", so _baseUrl has to end with a slash.
                using (var request = body == null
                           ? UnityWebRequest.Get(_baseUrl + path)
                           : UnityWebRequest.Post(_baseUrl + path, body, "application/json"))
                {
                    request.SetRequestHeader("Authorization", "Bearer " + token);
                    await request.SendWebRequest();

                    // Every non-success result throws, including connection errors and HTTP error
                    // statuses.
                    if (request.result != UnityWebRequest.Result.Success)
                    {
                        string detail = request.downloadHandler?.text;
                        // The server's response text is preferred as the message. Only when it is
                        // blank does the message become the Unity error plus the path, for example
                        // "HTTP/1.1 404 Not Found (player)".
                        throw new ApiException(string.IsNullOrWhiteSpace(detail) ? request.error + " (" + path + ")" : detail);
                    }

                    return JsonConvert.DeserializeObject<T>(request.downloadHandler.text);
                }
            });
        }
    }
}
