using System.Text.Json;
using ZentaVia.Core.Platform;

namespace ZentaVia.Services;

public enum SortDirection
{
    None,
    Ascending,
    Descending
}

/// <summary>
/// Per-user choices that are not company data (shown columns, column widths, page sizes), kept in
/// settings.json in the per-user data folder.
/// </summary>
public static class UserSettings
{
    /// <summary>
    /// Recomputed on every use, so the file follows the current data folder.
    /// </summary>
    private static string FilePath => Path.Combine(AppPaths.LocalData, "settings.json");

    private static string? _loadedFrom;
    private static Dictionary<string, string> _values = new();

    public static string? Get(string key) => Values.GetValueOrDefault(key);

    public static void Set(string key, string? value)
    {
        var values = Values;
        if (value is null)
            values.Remove(key);
        else
            values[key] = value;
        // The whole dictionary is rewritten on every Set. If the write fails with an IOException,
        // the value is kept in memory only.
        try
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
        }
        catch (IOException ex)
        {
            App.ErrorLogger.LogError(ex, Core.Models.Telemetry.ErrorCategory.FileSystem, "UserSettings.Set");
        }
    }

    /// <summary>The settings, read from the file once (table cells ask for their widths on every layout).</summary>
    private static Dictionary<string, string> Values
    {
        get
        {
            var path = FilePath;
            // The cache is keyed by path, so it reloads only when the folder changes.
            if (path == _loadedFrom)
                return _values;
            try
            {
                // A missing file or a JSON null gives empty settings.
                _values = File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new() : new();
            }
            catch (Exception ex) when (ex is IOException or JsonException)
            {
                // An unreadable or malformed file also gives empty settings. The next Set
                // overwrites it.
                _values = new();
            }
            _loadedFrom = path;
            return _values;
        }
    }
}
