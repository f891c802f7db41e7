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
    private static string FilePath => Path.Combine(AppPaths.LocalData, "settings.json");

    public static string? Get(string key)
    {
        try
        {
            return File.Exists(FilePath) && JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) is { } all
                   && all.TryGetValue(key, out var value) ? value : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return null;
        }
    }

    public static void Set(string key, string? value)
    {
        try
        {
            var all = File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new() : new();
            if (value is null)
                all.Remove(key);
            else
                all[key] = value;
            File.WriteAllText(FilePath, JsonSerializer.Serialize(all));
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            App.ErrorLogger.LogError(ex, Core.Models.Telemetry.ErrorCategory.FileSystem, "UserSettings.Set");
        }
    }
}
