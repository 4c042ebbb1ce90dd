/*
 * One value for each menu screen, from the splash screen through to the loadout screen.
 */
namespace Elbevo.UI.MenuCamera
{
    public enum MenuStation
    {
        Splash,
        Main,
        Lobby,
        Credits,
        Options,
        Shop,
        Loadout
    }
}
