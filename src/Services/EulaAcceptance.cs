using UnityEngine;

namespace Elbevo.Services
{
    /// <summary>
    /// Merkt sich, dass die EULA angenommen wurde -- einmalig, nicht bei
    /// jedem Start wieder. Gilt pro Rechner, nicht pro Steam-Konto.
    ///
    /// Mit einem Versionsdatum als Wert, nicht nur einem Ja/Nein-Flag:
    /// aendert sich der Text, muss der Spieler neu zustimmen.
    /// </summary>
    public static class EulaAcceptance
    {
        // Stand des EULA-Textes.
        public const string Date = "2026-09-14";

        private const string AcceptedKey = "eula.accepted.date";

        /// <summary>
        /// Any stored value other than the current Date counts as not accepted, including the empty
        /// default when nothing was ever stored.
        /// </summary>
        public static bool HasAccepted => PlayerPrefs.GetString(AcceptedKey, "") == Date;

        public static void MarkAccepted()
        {
            PlayerPrefs.SetString(AcceptedKey, Date);
            // Written to disk at once, so the acceptance survives an abnormal exit.
            PlayerPrefs.Save();
        }
    }
}
