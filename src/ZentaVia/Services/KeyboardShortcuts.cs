using Avalonia.Input;

namespace ZentaVia.Services;

/// <summary>
/// The main window's keyboard shortcuts: each has a default key, and the user may set a custom one (Settings),
/// kept in the per-user settings.
/// </summary>
public static class KeyboardShortcuts
{
    /// <summary>
    /// Name is the settings key and the lookup for Gesture, so each must be unique. Each DefaultKey
    /// must parse, or Gesture throws.
    /// </summary>
    public static readonly (string Name, string DisplayName, string DefaultKey)[] All =
    [
        ("Undo", "Undo", "Ctrl+Z"),
        ("Redo", "Redo", "Ctrl+Y"),
        ("Settings", "Open settings", "Ctrl+Alt+S"),
        ("SwitchAccount", "Switch account", "Ctrl+Alt+A"),
    ];

    /// <summary>Raised when a custom key is set or cleared.</summary>
    public static event EventHandler? Changed;

    public static string? CustomKey(string name) => UserSettings.Get("Shortcut." + name);

    /// <summary>Sets (or, with null or blank, clears) the custom key of a shortcut; a text that is no key is not kept.</summary>
    public static void SetCustomKey(string name, string? key)
    {
        key = string.IsNullOrWhiteSpace(key) ? null : key.Trim();
        // && binds tighter than ||. Text that is not a key is ignored, and an unchanged value does
        // nothing, so Changed fires only on a real change.
        if (key != null && Parse(key) == null || key == CustomKey(name))
            return;
        UserSettings.Set("Shortcut." + name, key);
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>The key in force: the custom one, else the default.</summary>
    public static KeyGesture Gesture(string name) =>
        Parse(CustomKey(name)) ?? KeyGesture.Parse(All.First(s => s.Name == name).DefaultKey);

    /// <summary>
    /// Text that KeyGesture cannot parse becomes null. A stored key that no longer parses then
    /// falls back to the default.
    /// </summary>
    public static KeyGesture? Parse(string? key)
    {
        try
        {
            return string.IsNullOrWhiteSpace(key) ? null : KeyGesture.Parse(key);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
