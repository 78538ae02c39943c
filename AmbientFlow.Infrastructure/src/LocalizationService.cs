using System;
using System.Globalization;

namespace AmbientFlow.Infrastructure.Services;

public static class LocalizationService
{
    public static SupportedLanguage CurrentLanguage { get; private set; } = SupportedLanguage.English;
    public static CultureInfo CurrentCulture { get; private set; } = CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// Initialisiert die Sprache basierend auf der System-Sprache (Current UI Culture).
    /// Mappt standardmäßig auf Deutsch (de-DE), wenn die Sprache deutsch ist, ansonsten Englisch (en-US).
    /// </summary>
    public static void InitializeSystemCulture()
    {
        try
        {
            var systemCulture = CultureInfo.CurrentUICulture.Name;
            var detected = systemCulture.Split('-')[0].ToLowerInvariant() switch
            {
                "de" => (Language: SupportedLanguage.German, Culture: CultureInfo.GetCultureInfo("de-DE")),
                "en" => (Language: SupportedLanguage.English, Culture: CultureInfo.GetCultureInfo("en-US")),
                _ => (Language: SupportedLanguage.English, Culture: CultureInfo.GetCultureInfo("en-US"))
            };

            CurrentLanguage = detected.Language;
            CurrentCulture = detected.Culture;

            // Standard-Kultur und UI-Kultur für alle Threads setzen
            CultureInfo.DefaultThreadCurrentCulture = CurrentCulture;
            CultureInfo.DefaultThreadCurrentUICulture = CurrentCulture;
        }
        catch (Exception)
        {
            CurrentLanguage = SupportedLanguage.English;
            CurrentCulture = CultureInfo.GetCultureInfo("en-US");
        }
    }

    /// <summary>
    /// Gibt den lokalisierten String basierend auf der aktuellen Application-Sprache zurück.
    /// </summary>
    /// <param name="germanText">Text für die deutsche Version</param>
    /// <param name="englishText">Text für die englische Version</param>
    public static string Localize(string germanText, string englishText)
    {
        return CurrentLanguage == SupportedLanguage.German ? germanText : englishText;
    }

    /// <summary>
    /// Prüft, ob aktuell deutsch konfiguriert ist.
    /// </summary>
    public static bool IsGerman => CurrentLanguage == SupportedLanguage.German;
}
