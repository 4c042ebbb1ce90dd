using System;
using Elbevo.Core.Networking.Types.Lobby;

namespace Elbevo.Networking.Sessions
{
    /// <summary>The outcome of a match; a winner id of 0 means a draw.</summary>
    public readonly struct MatchResult
    {
        public MatchResult(byte winnerId, EndGameReason reason, PlayerScore[] scores)
        {
            WinnerId = winnerId;
            Reason = reason;
            // A null score array is stored as an empty array, so consumers never need a null
            // check.
            Scores = scores ?? Array.Empty<PlayerScore>();
        }

        public byte WinnerId { get; }

        public EndGameReason Reason { get; }

        public PlayerScore[] Scores { get; }

        /// <summary>
        /// Winner id 0 is reserved for a draw, so real player ids start at 1.
        /// </summary>
        public bool IsDraw => WinnerId == 0;
    }
}
