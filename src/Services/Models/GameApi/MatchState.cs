namespace Elbevo.Services.Models.GameApi
{
    /// <summary>
    /// The lifecycle states of a server match.
    /// </summary>
    public enum MatchState
    {
        /// <summary>
        /// A match starts in Gathering, while teams can still change. Failed ends the lifecycle.
        /// </summary>
        Gathering,
        Allocating,
        Ready,
        Failed
    }
}
