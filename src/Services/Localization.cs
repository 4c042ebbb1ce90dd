using System.Collections.Generic;
using UnityEngine;

namespace Elbevo.Services
{
    /// <summary>
    /// Mehrsprachigkeit: Texte werden per Schluessel aus einer LocalizationTable
    /// geholt, die gewaehlte Sprache wird in den PlayerPrefs gespeichert.
    /// Fehlt der Text einer Sprache, gilt der deutsche, sonst der Schluessel.
    /// </summary>
    public static class Localization
    {
        private const string LanguageKey = "settings.language";
        private const string TablePath = "Localization/LocalizationTable";

        /// <summary>
        /// Raised only after the new language has been stored, and only when it actually changed.
        /// </summary>
        public static event System.Action OnLanguageChanged;

        private static LocalizationTable _table;
        private static Dictionary<string, LocalizationTable.Entry> _lookup;

        public static Language CurrentLanguage
        {
            // Stored as the enum's integer, so renumbering Language changes what saved values
            // mean. The system language applies until the player picks one.
            get => (Language)PlayerPrefs.GetInt(LanguageKey, (int)GetSystemDefault());
            set
            {
                // Setting the same language again raises no event.
                if (value == CurrentLanguage)
                    return;
                PlayerPrefs.SetInt(LanguageKey, (int)value);
                OnLanguageChanged?.Invoke();
            }
        }

        /// <summary>
        /// Standardsprache anhand der Systemsprache, solange der Spieler keine
        /// gewaehlt hat: Deutsch, Schwedisch, sonst Englisch.
        /// </summary>
        private static Language GetSystemDefault()
        {
            switch (Application.systemLanguage)
            {
                case SystemLanguage.German:
                    return Language.German;
                case SystemLanguage.Swedish:
                    return Language.Swedish;
                default:
                    return Language.English;
            }
        }

        public static string Get(string key)
        {
            // Resources.Load only works on the main thread, so the first Get must come from there.
            EnsureLoaded();
            // A null or empty key gives an empty string and no warning.
            if (string.IsNullOrEmpty(key))
                return string.Empty;
            if (!_lookup.TryGetValue(key, out var entry))
            {
                Debug.LogWarning($"[Localization] Kein Eintrag fuer Schluessel '{key}' -- Eintrag in der LocalizationTable ergaenzen.");
                // The key itself is returned, so missing texts show up visibly in the UI.
                return key;
            }
            // Every language other than German and Swedish reads the English column.
            var text = CurrentLanguage == Language.German
                ? entry.german
                : CurrentLanguage == Language.Swedish
                    ? entry.swedish
                    : entry.english;
            if (string.IsNullOrEmpty(text))
                text = !string.IsNullOrEmpty(entry.german) ? entry.german : key;
            return text;
        }

        /// <summary>
        /// Laedt die Tabelle einmalig aus Resources/Localization/LocalizationTable.asset.
        /// Fehlt die Datei, fallen alle Texte auf ihren Schluessel zurueck.
        /// </summary>
        private static void EnsureLoaded()
        {
            // A non-null lookup marks the table as loaded even when the asset was missing, so the
            // warning is logged once and loading is not retried.
            if (_lookup != null)
                return;
            _lookup = new Dictionary<string, LocalizationTable.Entry>();
            _table = Resources.Load<LocalizationTable>(TablePath);
            if (!_table)
            {
                Debug.LogWarning("[Localization] Keine LocalizationTable unter 'Resources/Localization/LocalizationTable.asset' gefunden -- alle Texte fallen auf ihren Schluessel zurueck.");
                return;
            }
            foreach (var entry in _table.entries)
            {
                // Entries with no key are skipped; for duplicate keys the last entry wins.
                if (!string.IsNullOrEmpty(entry.key))
                    _lookup[entry.key] = entry;
            }
        }
    }
}
