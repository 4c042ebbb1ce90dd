using System;
using System.Threading.Tasks;
using Elbevo.Services.Models.GameApi;

namespace Elbevo.Services.Interfaces
{
    /// <summary>
    /// The Game API's matchmaking surface: the host creates a match, players join,
    /// pick their team and poll the match status.
    /// </summary>
    public interface IMatchApiClient
    {
        /// <summary>
        /// Resolves to the new match's id, which later calls pass back.
        /// </summary>
        Task<Guid> CreateMatch(string mapName, int maxPlayers, byte weaponSet, int matchDurationMinutes, bool friendlyFire, int botCount);

        Task JoinMatch(Guid matchId);

        /// <summary>
        /// The team is a byte: 0 for blue and 1 for red, matching the lobby team key.
        /// </summary>
        Task SetTeam(Guid matchId, byte team);

        /// <summary>
        /// Host-only: flips one bot's team while the match is still gathering.
        /// </summary>
        Task SetBotTeam(Guid matchId, int botIndex, byte team);

        Task LeaveMatch(Guid matchId);

        /// <summary>
        /// Host-only. Moves the match out of Gathering.
        /// </summary>
        Task StartMatch(Guid matchId);

        /// <summary>
        /// Polled to follow the match through its states.
        /// </summary>
        Task<MatchStatusDto> GetStatus(Guid matchId);
    }
}
