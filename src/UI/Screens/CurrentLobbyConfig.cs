namespace Elbevo.UI.Screens
{
    /// <summary>
    /// How the menu was entered at startup, so LobbyHost knows what to configure
    /// once it is active. None means a normal main menu launch.
    /// </summary>
    public enum CurrentLobbyConfig
    {
        /// <summary>
        /// Only None is the plain launch. The other values pick what LobbyHost sets up.
        /// </summary>
        None,
        Host,
        Join,
        HostStarted
    }
}
