/*
 * Returns the EULA text for the current language by loading a TextAsset from Resources under
 * Legal/eula. plus a language code. If that file is missing it falls back to English, and if that
 * is missing too it returns an empty string and logs an error.
 */
using UnityEngine;

namespace Elbevo.Services
{
    /// <summary>
    /// Laedt den EULA-Text fuer die laufende Sprache -- als TextAsset aus
    /// Resources, nicht aus der LocalizationTable.
    /// </summary>
    public static class EulaText
    {
        private const string ResourcePathPrefix = "Legal/eula.";

        public static string Get()
        {
            Language language = Localization.CurrentLanguage;
            string text = LoadFor(language);
            if (text != null)
            {
                return text;
            }
            // Fehlt die Datei zur gewaehlten Sprache, auf Englisch zurueckfallen.
            if (language != Language.English)
            {
                text = LoadFor(Language.English);
                if (text != null)
                {
                    return text;
                }
            }

            Debug.LogError("[EulaText] Kein EULA-Text gefunden (weder in der aktuellen Sprache noch auf Englisch) -- Assets/Resources/Legal/eula.<code>.txt anlegen.");
            return string.Empty;
        }

        private static string LoadFor(Language language)
        {
            // Resources.Load takes the path without extension, so Swedish loads Legal/eula.sv. A
            // missing asset yields null, which Get treats as absent.
            var asset = Resources.Load<TextAsset>(ResourcePathPrefix + LanguageCode(language));
            return asset != null ? asset.text : null;
        }

        private static string LanguageCode(Language language)
        {
            switch (language)
            {
                case Language.German:
                    return "de";
                case Language.Swedish:
                    return "sv";
                // Every other language, English included, maps to en, so an unmapped language
                // reads the English file directly.
                default:
                    return "en";
            }
        }
    }
}
