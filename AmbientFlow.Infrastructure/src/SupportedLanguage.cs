namespace AmbientFlow.Infrastructure.Services;

/// <summary>
/// Sprachen der Anwendung (siehe <see cref="LocalizationService"/>).
/// </summary>
public enum SupportedLanguage
{
    German,
    English
}
