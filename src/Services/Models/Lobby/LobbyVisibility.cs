namespace Elbevo.Services.Models.Lobby
{
    /// <summary>
    /// How a hosted lobby shows up to the rest of the world: Private hides it from
    /// Steam's lobby list entirely (reachable only by a direct invite), FriendsOnly
    /// shows it only to the host's own friends list, and Public lists it for all
    /// joinable lobbies of the app.
    /// </summary>
    public enum LobbyVisibility
    {
        /// <summary>
        /// Private lobbies are joinable only through an invite.
        /// </summary>
        Private,
        FriendsOnly,
        Public
    }
}
