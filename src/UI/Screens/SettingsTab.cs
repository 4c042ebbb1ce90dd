/*
 * Identifies a tab of the settings screen, with credits as the last one.
 */
namespace Elbevo.UI.Screens
{
    public enum SettingsTab
    {
        Graphics,
        Audio,
        Credits
    }
}
