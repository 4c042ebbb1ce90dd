/*
 * Links a lobby service to a match server so players can host, join, start and leave a match.
 * Hosting creates the match on the server first, then the lobby, and writes the map, capacity,
 * match id and bot data as lobby keys that joiners read back. Lobby events rebuild a LobbyStateDto
 * from lobby data, member data and a skin cache, which a retrying status fetch fills. Writing the
 * "started" key makes every member poll the match status once a second until a server is Ready,
 * the match Fails or two minutes pass; the poll then raises OnGameAllocated or OnMatchFailed.
 * Leaving stops the poll, clears the match id and skins, and tells the server.
 */
using Elbevo.Services.Interfaces;
using Elbevo.Services.Models.GameApi;
using Elbevo.Services.Models.Lobby;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Elbevo.Services.Implementations
{
    /// <summary>
    /// <see cref="IMatchFlow"/> über Steam-Lobbys.
    /// </summary>
    public class MatchFlowService : IMatchFlow, IDisposable
    {
        private readonly ILobbyService _lobby;
        private readonly IMatchApiClient _matchApi;
        private readonly IDiscordService _discord;

        /// <summary>
        /// Guid.Empty means there is no match membership: server calls for teams and skins are
        /// skipped, and only a non-empty id is reported to LeaveMatch.
        /// </summary>
        private Guid _matchId;
        /// <summary>
        /// StopPolling cancels this source, which ends a running PollUntilReady without raising any
        /// result.
        /// </summary>
        private CancellationTokenSource _pollCancellation;
        /// <summary>
        /// Keeps BeginPolling from starting a second poll. It is reset when a poll ends with Ready
        /// or Fail, or when StopPolling runs.
        /// </summary>
        private bool _pollingStarted;
        /// <summary>
        /// Set once a poll has begun in this lobby, so the "started" entry, which stays set, is
        /// acted on only once; cleared with StopPolling when the lobby is left.
        /// </summary>
        private bool _startHandled;
        /// <summary>Wird in <see cref="TryTakePendingInvite"/> verbraucht.</summary>
        private bool _pendingInviteTaken;
        /// <summary>Eine Einladung, die ohne Hauptmenue (im Spiel) angenommen wurde.</summary>
        private Guid _latchedInvite;

        /// <summary>
        /// With a one-second interval and a two-minute timeout, one start makes about 120 status
        /// requests at most.
        /// </summary>
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan PollTimeout = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Attempts count from 0, so a refresh makes up to five status fetches, one second apart.
        /// </summary>
        private const int SkinRefreshAttempts = 5;
        private static readonly TimeSpan SkinRefreshRetryDelay = TimeSpan.FromSeconds(1);
        /// <summary>
        /// RefreshSkins and ResetSkins both increment this. A running fetch compares it with the
        /// generation it captured and drops its result on a mismatch, so only the newest refresh
        /// writes the cache.
        /// </summary>
        private int _skinRefreshGeneration;
        /// <summary>
        /// Keyed by the numeric member id, which RaiseLobbyState and the completeness check look up
        /// for each lobby member.
        /// </summary>
        private readonly Dictionary<ulong, SkinDataDto> _skinsBySteamId = new Dictionary<ulong, SkinDataDto>();

        public MatchFlowService(ILobbyService lobby, IMatchApiClient matchApi, IDiscordService discord)
        {
            _lobby = lobby;
            _matchApi = matchApi;
            _discord = discord;
            // Dispose removes these four handlers.
            _lobby.OnMembersChanged += HandleMembersChanged;
            _lobby.OnLobbyDataChanged += HandleLobbyDataChanged;
            _lobby.OnLobbyLeft += HandleLobbyLeft;
            _lobby.OnJoinRequested += HandleJoinRequested;
        }

        public bool IsHost => _lobby.IsOwner;
        public bool IsInLobby => _lobby.IsInLobby;
        public bool IsSteamAvailable => _lobby.IsAvailable;
        public string LocalDisplayName => _lobby.LocalDisplayName;

        public event Action<LobbyStateDto> OnLobbyStateChanged;
        public event Action OnHostStarted;
        public event Action<GameServerInfo> OnGameAllocated;
        public event Action OnLobbyClosed;
        public event Action<string> OnMatchFailed;
        public event Action<Guid> OnInviteAccepted;

        /// <summary>
        /// A latched in-game invite comes first and is cleared once taken. Otherwise the command
        /// line is scanned only on the first call. For example, the arguments "+connect_lobby
        /// 12345" give ToGuid(12345).
        /// </summary>
        public bool TryTakePendingInvite(out Guid lobbyId)
        {
            if (_latchedInvite != Guid.Empty)
            {
                lobbyId = _latchedInvite;
                _latchedInvite = Guid.Empty;
                return true;
            }
            lobbyId = Guid.Empty;
            if (_pendingInviteTaken)
            {
                return false;
            }
            // Set before the scan, so the command-line invite is offered at most once per process,
            // even when no argument is found.
            _pendingInviteTaken = true;

            var args = Environment.GetCommandLineArgs();
            // The loop stops one short of the end so args[i + 1] exists. A trailing
            // "+connect_lobby" with no value is never matched.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] != "+connect_lobby")
                {
                    continue;
                }
                // A value that does not parse, or is zero, ends the search with false. Later
                // occurrences are not checked.
                if (!ulong.TryParse(args[i + 1], out ulong steamId) || steamId == 0)
                {
                    return false;
                }
                lobbyId = SteamIdGuid.ToGuid(steamId);
                return true;
            }
            return false;
        }

        public void OpenFriendsOverlay() => _lobby.OpenFriendsOverlay();

        public async Task HostAsync(string mapName, int maxPlayers, bool isPrivate, byte weaponSet,
            int matchDurationMinutes, bool friendlyFire, int botCount)
        {
            // The server match comes first because its id is written into the lobby. If
            // CreateMatch throws, no lobby is created.
            _matchId = await _matchApi.CreateMatch(mapName, maxPlayers, weaponSet, matchDurationMinutes, friendlyFire, botCount);
            await _lobby.CreateAsync(isPrivate ? LobbyVisibility.FriendsOnly : LobbyVisibility.Public, maxPlayers);
            _lobby.SetData("map", mapName);
            _lobby.SetData("maxplayers", maxPlayers.ToString());
            _lobby.SetData("match", _matchId.ToString());
            _lobby.SetData("botcount", botCount.ToString());
            // For example, botCount 3 gives "0,0,0". Team 0 means unassigned, which is also the
            // default ReadBotTeams uses for missing entries.
            _lobby.SetData("botteams", string.Join(",", new byte[botCount])); // alle unzugewiesen
            RaiseLobbyState();
            RefreshSkins();
        }

        public async Task JoinAsync(Guid lobbyId)
        {
            // The lobby Guid is turned back into the numeric id the lobby service expects.
            if (!await _lobby.JoinAsync(SteamIdGuid.FromGuid(lobbyId)))
            {
                throw new InvalidOperationException("Der Lobby konnte nicht beigetreten werden.");
            }

            // Joiners learn the match only from the "match" key the host wrote. If that key is
            // missing or malformed, the lobby is left before the throw.
            if (!Guid.TryParse(_lobby.GetData("match"), out _matchId))
            {
                _lobby.Leave();
                throw new InvalidOperationException("Diese Lobby gehoert zu keiner gueltigen Partie.");
            }

            await _matchApi.JoinMatch(_matchId);
            RaiseLobbyState();
            // Die Skins der schon anwesenden Spieler nachladen.
            RefreshSkins();
        }

        public async Task LeaveAsync()
        {
            StopPolling();
            // Copied so the server can still be told after the field is cleared.
            Guid matchId = _matchId;
            _matchId = Guid.Empty;
            ResetSkins();

            _lobby.Leave();
            _discord.PublishMenuStatus();

            if (matchId != Guid.Empty) // ohne Mitgliedschaft gibt es nichts zu beenden
            {
                await _matchApi.LeaveMatch(matchId);
            }
        }

        public async Task StartAsync()
        {
            // A match id exists only after HostAsync or JoinAsync has succeeded.
            if (_matchId == Guid.Empty)
            {
                throw new InvalidOperationException("Es laeuft keine Partie.");
            }

            await _matchApi.StartMatch(_matchId);

            // Erst nach Erfolg: schlaegt StartMatch fehl, kann der Host die Lobby und
            // ihre Bots noch aendern.
            _lobby.SetData("started", "1");
            // The host raises the start itself. BeginPolling then sets _startHandled, so the
            // host's own "started" data change does not raise it a second time.
            OnHostStarted?.Invoke();
            BeginPolling();
        }

        public async Task<LobbyListDto> GetLobbyListAsync()
        {
            // Asks for at most 50 lobbies.
            IReadOnlyList<LobbyInfo> lobbies = await _lobby.GetListAsync(50);
            var dictionary = new Dictionary<Guid, LobbyDto>();
            foreach (var lobby in lobbies)
            {
                // Entries are keyed by the Guid form of the lobby id, so a repeated id keeps the
                // last entry.
                Guid id = SteamIdGuid.ToGuid(lobby.Id);
                dictionary[id] = new LobbyDto
                {
                    HostId = Guid.Empty, // gibt es im lobby-basierten Vertrag nicht
                    HostName = lobby.OwnerName,
                    NumPlayers = lobby.MemberCount,
                    MaxPlayers = lobby.MaxMembers,
                    MapName = lobby.MapName
                };
            }
            return new LobbyListDto { Lobbies = dictionary };
        }

        public void Dispose()
        {
            StopPolling();
            _lobby.OnMembersChanged -= HandleMembersChanged;
            _lobby.OnLobbyDataChanged -= HandleLobbyDataChanged;
            _lobby.OnLobbyLeft -= HandleLobbyLeft;
            _lobby.OnJoinRequested -= HandleJoinRequested;
        }

        // MARK: - Team- und Bot-Zuweisung

        private void HandleMembersChanged()
        {
            // A member change also restarts the skin fetch, so new members get their skins.
            RaiseLobbyState();
            RefreshSkins();
        }

        private void HandleJoinRequested(ulong lobbyId)
        {
            // Hoert kein Menue zu (im Spiel), wird die Einladung bis TryTakePendingInvite gemerkt.
            if (OnInviteAccepted == null)
            {
                // Only one invite is held; a second invite before TryTakePendingInvite replaces
                // the first.
                _latchedInvite = SteamIdGuid.ToGuid(lobbyId);
                return;
            }
            OnInviteAccepted.Invoke(SteamIdGuid.ToGuid(lobbyId));
        }

        private void HandleLobbyDataChanged()
        {
            RaiseLobbyState();
            // Nur einmal und nur, falls das Polling nicht schon laeuft (beim Host hat
            // StartAsync es bereits gestartet).
            if (!_pollingStarted && !_startHandled && _lobby.GetData("started") == "1")
            {
                OnHostStarted?.Invoke();
                BeginPolling();
            }
        }

        private void HandleLobbyLeft()
        {
            StopPolling();
            // LeaveAsync clears the match before leaving: only a leave it did not start closes the lobby.
            Guid matchId = _matchId;
            _matchId = Guid.Empty;
            ResetSkins();
            if (matchId == Guid.Empty) return;
            // Mit der Lobby endet auch die Mitgliedschaft in der Partie.
            _ = _matchApi.LeaveMatch(matchId);
            OnLobbyClosed?.Invoke();
        }

        /// <summary>
        /// For example, raw "2" gives team 2. Raw null or "0" with memberIndex 1 gives team 2 as
        /// well, from the index default.
        /// </summary>
        private static byte ParseTeam(string raw, int memberIndex)
        {
            // Noch nicht zugewiesen: der Mitgliedsindex dient als Vorbelegung.
            return byte.TryParse(raw, out byte team) && team >= 1 ? team : (byte)(memberIndex + 1);
        }

        /// <summary>
        /// The member data is written even without a match. The server call happens only once a
        /// match id exists.
        /// </summary>
        public async Task SetTeamAsync(byte team)
        {
            // Zuerst Steam, dann den Server; die anderen Mitglieder lesen von Steam.
            _lobby.SetMemberData("team", team.ToString());
            if (_matchId != Guid.Empty)
            {
                await _matchApi.SetTeam(_matchId, team);
            }
            RaiseLobbyState();
        }

        // MARK: - Skins

        /// <summary>Holt die Skins vom Match-Server. Das läuft asynchron nach, denn der
        /// kennt sie nach dem Beitritt vielleicht noch nicht für jeden Mitspieler.</summary>
        private void RefreshSkins()
        {
            // Nothing is fetched without a match or outside a lobby, for example after a leave.
            if (_matchId == Guid.Empty || !_lobby.IsInLobby)
            {
                return;
            }
            int generation = ++_skinRefreshGeneration;
            // The task is not awaited. Results reach listeners through RaiseLobbyState as they
            // arrive.
            RefreshSkinsAsync(generation, 0);
        }

        private async Task RefreshSkinsAsync(int generation, int attempt)
        {
            MatchStatusDto status = null;
            try
            {
                // If the request fails, status stays null. That counts as incomplete below, so the
                // fetch is retried.
                status = await _matchApi.GetStatus(_matchId);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[MatchFlow] Skins der Mitspieler nicht abrufbar: {e.Message}");
            }

            // Checked after the await, because a leave or a newer refresh may have happened during
            // the request.
            if (generation != _skinRefreshGeneration || !_lobby.IsInLobby)
            {
                return;
            }

            if (status?.Players != null)
            {
                // Each successful response replaces the whole cache, so a player the server no
                // longer lists loses their skin.
                _skinsBySteamId.Clear();
                foreach (var player in status.Players)
                {
                    // Players with no SteamId or no skin are skipped and count as missing for the
                    // completeness check.
                    if (player.SteamId is { } steamId && player.Skin != null)
                    {
                        _skinsBySteamId[steamId] = player.Skin;
                    }
                }
                RaiseLobbyState();
            }

            // Weitermachen, solange jemand noch keinen Skin hat – der Server kann sie
            // verspätet liefern.
            bool complete = status != null
                ? _lobby.GetMembers().All(m => _skinsBySteamId.ContainsKey(m.SteamId))
                : false;
            // For example, attempt 4 gives 5 >= 5, which ends the retries after the fifth fetch.
            if (complete || attempt + 1 >= SkinRefreshAttempts)
            {
                return;
            }
            await Task.Delay(SkinRefreshRetryDelay);
            // Checked again after the delay, for the same reason as after the request.
            if (generation == _skinRefreshGeneration && _lobby.IsInLobby)
            {
                await RefreshSkinsAsync(generation, attempt + 1);
            }
        }

        private void ResetSkins()
        {
            _skinsBySteamId.Clear();
            // Bumping the generation makes any fetch still running discard its result.
            _skinRefreshGeneration++;
        }

        /// <summary>Für die Bot-Zeile: setzt das Team eines Bots.</summary>
        public async Task SetBotTeamAsync(int botIndex, byte team)
        {
            // An index outside the bot count is ignored. For example, with botcount 3 and "0,2,0",
            // SetBotTeamAsync(1, 1) writes "0,1,0".
            var teams = ReadBotTeams();
            if (botIndex < 0 || botIndex >= teams.Count)
            {
                return;
            }
            teams[botIndex] = team;
            _lobby.SetData("botteams", string.Join(",", teams));

            // Zuerst Steam, dann der Server
            if (_matchId != Guid.Empty)
            {
                await _matchApi.SetBotTeam(_matchId, botIndex, team);
            }
            RaiseLobbyState();
        }

        private List<byte> ReadBotTeams()
        {
            // A missing or invalid botcount parses to 0, which gives an empty list.
            int.TryParse(_lobby.GetData("botcount"), out int count);
            string raw = _lobby.GetData("botteams") ?? string.Empty;
            var parts = raw.Split(',');
            var teams = new List<byte>(count);
            for (int i = 0; i < count; i++)
            {
                // Missing or non-byte entries become 0 (unassigned), and entries beyond count are
                // ignored. For example, count 3 with "1,x" gives [1, 0, 0].
                teams.Add(i < parts.Length && byte.TryParse(parts[i], out byte team) ? team : (byte)0);
            }
            return teams;
        }

        // MARK: - Polling und Status

        private void RaiseLobbyState()
        {
            // Outside a lobby there is no member data, so no state is raised after a leave.
            if (!_lobby.IsInLobby)
            {
                return;
            }

            var members = _lobby.GetMembers();
            var host = members.FirstOrDefault(m => m.IsOwner);
            string map = _lobby.GetData("map");
            // A missing or invalid value gives 0.
            int.TryParse(_lobby.GetData("maxplayers"), out int maxPlayers);

            var state = new LobbyStateDto
            {
                HostId = SteamIdGuid.ToGuid(host.SteamId),
                HostName = host.DisplayName ?? string.Empty,
                LocalPlayerId = SteamIdGuid.ToGuid(_lobby.LocalSteamId),
                BotTeams = ReadBotTeams(),
                MapName = map,
                MaxPlayers = maxPlayers,
                Players = members.Select((m, index) =>
                {
                    // Teams waehlt jeder selbst; der Index ist nur die Vorbelegung fuer
                    // Mitglieder ohne Angabe.
                    byte team = ParseTeam(_lobby.GetMemberData(m.SteamId, "team"), index);
                    // Den Skin liefert nur der Match-Server; Steam-Member-Data traegt ihn nicht.
                    return new PlayerDto
                    {
                        PlayerId = SteamIdGuid.ToGuid(m.SteamId),
                        PlayerName = m.DisplayName,
                        Team = team,
                        Skin = _skinsBySteamId.TryGetValue(m.SteamId, out var skin) ? skin : null
                    };
                }).ToList()
            };

            // Every rebuild also republishes the lobby status to the lobby service and to Discord.
            OnLobbyStateChanged?.Invoke(state);
            _lobby.PublishLobbyStatus(map, members.Count, maxPlayers);
            _discord.PublishLobbyStatus(map, members.Count, maxPlayers);
        }

        private void BeginPolling()
        {
            if (_pollingStarted)
            {
                return;
            }
            _pollingStarted = true;
            // _startHandled stays set after a poll ends with Ready or Fail. Later data changes on
            // a member therefore do not start a new poll while the "started" key is still "1";
            // only StopPolling clears it.
            _startHandled = true;
            // The source of an ended poll is disposed before it is replaced.
            _pollCancellation?.Dispose();
            _pollCancellation = new CancellationTokenSource();
            // Not awaited. The match id is passed by value, so clearing _matchId later does not
            // change the match this poll asks about.
            PollUntilReady(_matchId, _pollCancellation.Token);
        }

        private void StopPolling()
        {
            // Clearing both flags lets a later lobby's "started" key trigger a poll again.
            _pollingStarted = false;
            _startHandled = false;
            _pollCancellation?.Cancel();
            _pollCancellation?.Dispose();
            _pollCancellation = null;
        }

        private async Task PollUntilReady(Guid matchId, CancellationToken cancellationToken)
        {
            // The deadline is checked only before each request, so a slow last request can end
            // after it.
            DateTime deadline = DateTime.UtcNow + PollTimeout;
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    if (DateTime.UtcNow > deadline)
                    {
                        Fail("Die Zuteilung hat zu lange gedauert.");
                        return;
                    }

                    MatchStatusDto status = await _matchApi.GetStatus(matchId);
                    // A leave during the request ends the loop here, before any result is raised.
                    cancellationToken.ThrowIfCancellationRequested();
                    if (status.State == MatchState.Failed)
                    {
                        Fail(status.FailureReason ?? "Es konnte kein Spielserver zugeteilt werden.");
                        return;
                    }

                    // Ready without an IP keeps polling until the IP arrives or the deadline
                    // passes.
                    if (status.State == MatchState.Ready && !string.IsNullOrEmpty(status.Ip))
                    {
                        // Reset before raising the event so a new StartAsync of the host can begin
                        // a new poll.
                        _pollingStarted = false;
                        OnGameAllocated?.Invoke(new GameServerInfo
                        {
                            Ip = status.Ip,
                            Port = status.Port ?? 0,
                            JoinTicket = status.JoinTicket ?? string.Empty
                        });

                        var inGameMembers = _lobby.GetMembers();
                        string inGameMap = _lobby.GetData("map");
                        _lobby.PublishIngameStatus(inGameMap, inGameMembers.Count);
                        _discord.PublishIngameStatus(inGameMap, inGameMembers.Count);
                        return;
                    }

                    // The delay observes the token, so a cancel ends the wait at once through
                    // OperationCanceledException.
                    await Task.Delay(PollInterval, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                // Gewuenschte Unterbrechung, etwa durch LeaveAsync.
            }
            catch (Exception e)
            {
                // A request that fails after the leave is not reported either.
                if (cancellationToken.IsCancellationRequested) return;
                Debug.LogError($"[MatchFlow] Statusabfrage fehlgeschlagen: {e}");
                Fail("Die Verbindung zu den Spieldiensten ist abgerissen.");
            }
        }

        /// <summary>
        /// Only _pollingStarted is reset, so the host can call StartAsync again. A non-host does
        /// not retry by itself, because _startHandled is still set.
        /// </summary>
        private void Fail(string reason)
        {
            _pollingStarted = false;
            OnMatchFailed?.Invoke(reason);
        }
    }
}
