using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using ZentaVia.Services;

namespace ZentaVia.Localization;

/// <summary>
/// <c>{loc:Loc 'text'}</c>: the translation of a key for the current language.
/// Keys that hold an apostrophe arrive split at it (<c>{loc:Loc 'Won', 't fit'}</c>) and are joined again.
/// </summary>
public class LocExtension : MarkupExtension
{
    public LocExtension(string key) => Key = key;

    public LocExtension(string part1, string part2) : this(part1 + "'" + part2) { }

    public LocExtension(string part1, string part2, string part3) : this(part1 + "'" + part2 + "'" + part3) { }

    public string Key { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider) => LanguageService.Instance.Translate(Key);
}

/// <summary>
/// Language change notifications and lookups for code that builds its text at runtime.
/// </summary>
public class LocalizationManager
{
    public static LocalizationManager Instance { get; } = new();

    private readonly Dictionary<string, DispatcherTimer> _debounceTimers = new();

    public event EventHandler? LanguageChanged;

    public static string GetString(string key) => LanguageService.Instance.Translate(key);

    /// <summary>Runs <paramref name="action"/> once, <paramref name="delay"/> after the last call with the same key.</summary>
    public void Debounce(string key, TimeSpan delay, Action action)
    {
        if (_debounceTimers.Remove(key, out var pending))
            pending.Stop();
        var timer = new DispatcherTimer { Interval = delay };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            _debounceTimers.Remove(key);
            action();
        };
        _debounceTimers[key] = timer;
        timer.Start();
    }
}

/// <summary>Static translation helpers (imported with <c>using static</c>).</summary>
public static class LocalizationService
{
    public static string Translate(this string text) => LanguageService.Instance.Translate(text);

    public static string TranslateFormat(this string text, params object[] args) =>
        string.Format(LanguageService.Instance.Translate(text), args);
}
