using UnityEngine;

namespace Elbevo.Services
{
    /// <summary>
    /// Merkt sich je Ausruestungsplatz die angelegte Item-Id in den PlayerPrefs.
    /// </summary>
    public static class LoadoutData
    {
        private const string KeyPrefix = "loadout.";
        private const string DefaultItemId = "none";

        public static string GetEquippedItemId(LoadoutSlot slot)
        {
            // The key is "loadout." plus the enum member name, so renaming a LoadoutSlot member
            // orphans its stored item. An empty slot reads as "none".
            return PlayerPrefs.GetString(KeyPrefix + slot.ToString(), DefaultItemId);
        }

        public static void SetEquippedItemId(LoadoutSlot slot, string itemId)
        {
            // Not flushed to disk here.
            PlayerPrefs.SetString(KeyPrefix + slot.ToString(), itemId);
        }
    }
}
