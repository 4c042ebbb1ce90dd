/*
 * Identifies one of the main menu's three tabs.
 */
namespace Elbevo.UI.Screens
{
    public enum MenuTab
    {
        Play,
        Loadout,
        Shop
    }
}
