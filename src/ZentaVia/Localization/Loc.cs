namespace ZentaVia.Localization;

/// <summary>
/// Static helper for looking up translations at runtime.
/// </summary>
public static class Loc
{
    /// <summary>
    /// Look up a translation of the given text for the current language.
    /// </summary>
    public static string Tr(string text)
    {
        // Calls without args bind here rather than to the params overload, so braces in the text
        // are never formatted.
        return Services.LanguageService.Instance.Translate(text);
    }

    /// <summary>
    /// Look up a translation and format it with the given <paramref name="args"/>.
    /// </summary>
    public static string Tr(string text, params object[] args)
    {
        // The translated text becomes the format string, so each translation must keep the
        // placeholders of the source text. Braces that are malformed or an index beyond args throw
        // FormatException.
        return string.Format(Services.LanguageService.Instance.Translate(text), args);
    }

    /// <summary>
    /// The active language name (mirrors <see cref="Services.LanguageService.CurrentLanguage"/>).
    /// </summary>
    public static string CurrentLanguage => Services.LanguageService.Instance.CurrentLanguage;

    /// <summary>
    /// The active ISO 639-1 code (mirrors <see cref="Services.LanguageService.CurrentIsoCode"/>).
    /// </summary>
    public static string CurrentIsoCode => Services.LanguageService.Instance.CurrentIsoCode;

    /// <summary>
    /// Whether the current language is English.
    /// </summary>
    public static bool IsEnglish => Services.LanguageService.Instance.IsEnglish;
}
