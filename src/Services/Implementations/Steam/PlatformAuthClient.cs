/*
 * Gets a backend access token by trading a Steam auth session ticket, and builds the player
 * profile from the last successful login. GetAccessTokenAsync serves the cached token until five
 * minutes before it expires. After that, all concurrent callers share one RefreshAsync, which
 * stores token, expiry and login under _tokenLock and clears the in-flight task when it ends,
 * whether it succeeds or fails. LoginWithSteamAsync asks Steam for a ticket and waits up to 15
 * seconds for Steam's callback to confirm it. It then posts the hex-encoded ticket to auth/steam.
 * Without an initialized Steam every refresh fails, so token requests and GetProfile fail too.
 */
using System;
using System.Threading.Tasks;
using Elbevo.Services.Interfaces;
using Elbevo.Services.Models.Platform;
using Newtonsoft.Json;
using Steamworks;
using UnityEngine;
using UnityEngine.Networking;

namespace Elbevo.Services.Implementations.Steam
{
    // Holt das Profil beim Elbevo-Backend. Das Steam-Auth-Ticket belegt die Identitaet;
    // ohne Steam ist keine Anmeldung moeglich.
    public class PlatformAuthClient : IPlatformApiClient
    {
        /// <summary>
        /// Room Steam may write the ticket into; ticketLength reports how many of these bytes are
        /// used, and only that prefix is sent.
        /// </summary>
        private const int TicketBufferSize = 1024;

        // Das Token wird ein Stueck vor Ablauf erneuert, damit niemand mit einem eben
        // abgelaufenen Token anfragt.
        private static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(5);
        /// <summary>
        /// How long LoginWithSteamAsync waits for Steam's confirmation before it cancels the ticket
        /// and fails.
        /// </summary>
        private static readonly TimeSpan TicketTimeout = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Joined directly with relative paths such as auth/steam in PostAsync, so it must carry
        /// its own trailing separator.
        /// </summary>
        private readonly string _baseUrl;

        /// <summary>
        /// Created on the first Steam login and reused; _pendingHandle lets OnTicketResponse ignore
        /// confirmations for other tickets, and _pendingTicket is replaced on each login.
        /// </summary>
        private Callback<GetAuthSessionTicketResponse_t> _ticketResponse;
        private TaskCompletionSource<bool> _pendingTicket;
        private HAuthTicket _pendingHandle = HAuthTicket.Invalid;

        // Die Web-API wird von mehreren Komponenten gleichzeitig gefragt -- das Token und das
        // Profil. Es wird deshalb nur ein Anmeldevorgang gleichzeitig geplant.
        private readonly object _tokenLock = new object();
        /// <summary>
        /// Null until the first successful refresh, and always written together with
        /// _cachedTokenExpiresAt from the same login.
        /// </summary>
        private string _cachedToken;
        private DateTime _cachedTokenExpiresAt;
        /// <summary>
        /// The refresh in flight, shared by concurrent callers; null when none is running.
        /// </summary>
        private Task<string> _pendingToken;

        // Die Spieler-ID fuer das Profil kommt aus der letzten Anmeldung.
        private AccessTokenDto _lastLogin;

        public PlatformAuthClient(string baseUrl)
        {
            _baseUrl = baseUrl;
        }

        /// <summary>
        /// Awaits a token only to make sure a login has happened, so a failed login surfaces here
        /// as an exception; the role list always holds the single entry User.
        /// </summary>
        public async Task<PlayerDto> GetProfile()
        {
            await GetAccessTokenAsync();

            return new PlayerDto
            {
                Subject = _lastLogin != null ? _lastLogin.PlayerId.ToString() : string.Empty,
                Roles = new System.Collections.Generic.List<string> { "User" }
            };
        }

        /// <summary>
        /// Example: a login with ExpiresIn 3600 is reused for 55 minutes; the next caller after
        /// that starts one refresh, and every other caller gets that same task until it finishes.
        /// </summary>
        public Task<string> GetAccessTokenAsync()
        {
            lock (_tokenLock)
            {
                if (_cachedToken != null && DateTime.UtcNow < _cachedTokenExpiresAt - RefreshMargin)
                {
                    return Task.FromResult(_cachedToken);
                }

                if (_pendingToken != null)
                {
                    return _pendingToken;
                }

                var refresh = RefreshAsync();
                // A refresh that already finished synchronously, for example by throwing before
                // its first await, has already run its finally block; storing it would leave a
                // finished task as the in-flight refresh, so it is returned unstored. Monitor
                // locks are reentrant, so RefreshAsync can take _tokenLock on this thread while
                // still inside this lock.
                return refresh.IsCompleted ? refresh : (_pendingToken = refresh);
            }
        }

        private async Task<string> RefreshAsync()
        {
            try
            {
                // The non-Steam branch always throws, so without Steam the returned task faults.
                var login = SteamManager.Initialized
                    ? await LoginWithSteamAsync()
                    : await LoginForDevelopmentAsync();

                lock (_tokenLock)
                {
                    _lastLogin = login;
                    _cachedToken = login.AccessToken;
                    // ExpiresIn is read as seconds.
                    _cachedTokenExpiresAt = DateTime.UtcNow.AddSeconds(login.ExpiresIn);
                }

                return login.AccessToken;
            }
            finally
            {
                // Runs on success and on failure, so a failed login does not block later attempts;
                // the next caller starts a fresh refresh.
                lock (_tokenLock)
                {
                    _pendingToken = null;
                }
            }
        }

        private async Task<AccessTokenDto> LoginWithSteamAsync()
        {
            var buffer = new byte[TicketBufferSize];

            if (_ticketResponse == null)
            {
                _ticketResponse = Callback<GetAuthSessionTicketResponse_t>.Create(OnTicketResponse);
            }

            // A new source per login; RunContinuationsAsynchronously keeps the awaiting code from
            // running inside the Steam callback.
            _pendingTicket = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            var identity = new SteamNetworkingIdentity();
            _pendingHandle = SteamUser.GetAuthSessionTicket(buffer, buffer.Length, out uint ticketLength, ref identity);

            // Steam reports failure through an invalid handle or an empty ticket; nothing is
            // awaited then.
            if (_pendingHandle == HAuthTicket.Invalid || ticketLength == 0)
            {
                throw new InvalidOperationException("Steam hat kein Auth-Ticket ausgestellt.");
            }

            var confirmation = await Task.WhenAny(_pendingTicket.Task, Task.Delay(TicketTimeout));

            // A timeout and a callback result other than OK are treated alike: the ticket handle
            // is cancelled before the login fails.
            if (confirmation != _pendingTicket.Task || !_pendingTicket.Task.Result)
            {
                CancelPendingTicket();
                throw new InvalidOperationException("Steam hat das Auth-Ticket nicht bestaetigt.");
            }

            // Der Body traegt das Ticket als Hex-String.
            var ticket = BitConverter.ToString(buffer, 0, (int)ticketLength).Replace("-", string.Empty);

            // Only the first ticketLength bytes are encoded: bytes 0x0A and 0xFF give 0A-FF from
            // BitConverter, and removing the dashes leaves 0AFF.
            return await PostAsync<AccessTokenDto>("auth/steam", new { Ticket = ticket });
        }

        /// <summary>
        /// Matches the handle so confirmations for other tickets are ignored; TrySetResult makes a
        /// late or repeated callback a no-op, and the result is true only for OK.
        /// </summary>
        private void OnTicketResponse(GetAuthSessionTicketResponse_t response)
        {
            if (response.m_hAuthTicket != _pendingHandle)
            {
                return;
            }

            _pendingTicket?.TrySetResult(response.m_eResult == EResult.k_EResultOK);
        }

        /// <summary>
        /// Resets the handle so a callback that still arrives for the cancelled ticket no longer
        /// matches; does nothing when no ticket is held.
        /// </summary>
        private void CancelPendingTicket()
        {
            if (_pendingHandle == HAuthTicket.Invalid)
            {
                return;
            }

            SteamUser.CancelAuthTicket(_pendingHandle);
            _pendingHandle = HAuthTicket.Invalid;
        }

        private Task<AccessTokenDto> LoginForDevelopmentAsync()
        {
            // Der Auth-Dienst stellt nur noch ueber Steam aus -- in der Entwicklung gibt es keine Anmeldung mehr.
            throw new InvalidOperationException("Steam laeuft nicht. Starte das Spiel ueber Steam.");
        }

        /// <summary>
        /// Serializes the body with Json.NET, sends it as application/json through
        /// UnityMainThread.Run, and deserializes the response text into T. On failure the message
        /// is the response text, or the transport error if that text is blank, followed by the
        /// path, as in "... (auth/steam)".
        /// </summary>
        private Task<T> PostAsync<T>(string path, object body)
        {
            return UnityMainThread.Run(async () =>
            {
                using (var request = UnityWebRequest.Post(_baseUrl + path, JsonConvert.SerializeObject(body), "application/json"))
                {
                    await request.SendWebRequest();

                    if (request.result != UnityWebRequest.Result.Success)
                    {
                        var detail = request.downloadHandler?.text;
                        throw new Exception(string.IsNullOrWhiteSpace(detail) ? request.error + " (" + path + ")" : detail + " (" + path + ")");
                    }

                    return JsonConvert.DeserializeObject<T>(request.downloadHandler.text);
                }
            });
        }

        /// <summary>
        /// Shape Json.NET fills from the auth/steam response; ExpiresIn is in seconds, and PlayerId
        /// becomes the profile Subject.
        /// </summary>
        private class AccessTokenDto
        {
            public string AccessToken { get; set; }

            public int ExpiresIn { get; set; }

            public Guid PlayerId { get; set; }

            public string PlayerName { get; set; }
        }
    }
}
