namespace ZentaVia.Services;

/// <summary>
/// The program's language. English is the only language, so a translation is the English text itself.
/// </summary>
public class LanguageService
{
    public static LanguageService Instance { get; } = new();

    public string CurrentLanguage => "English";

    public string CurrentIsoCode => "en";

    public bool IsEnglish => true;

    /// <summary>
    /// Text is returned unchanged, so every translation equals its English source.
    /// </summary>
    public string Translate(string text) => text;
}
