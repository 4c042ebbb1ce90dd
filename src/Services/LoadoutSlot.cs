/*
 * Names a loadout part; ISkinProvider.GetMesh uses it to pick a skin's mesh.
 */
namespace Elbevo.Services
{
    public enum LoadoutSlot
    {
        Legs,
        Platform,
        Body,
        Face,
        Helmet
    }
}
