/*
 * Gives the per-user data folder, taking it from ZENTAVIA_DATA_DIR when set and creating it on
 * every read.
 */
namespace ZentaVia.Core.Platform;

/// <summary>The per-user data folder; the environment variable ZENTAVIA_DATA_DIR moves it.</summary>
public static partial class AppPaths
{
    public static string LocalData
    {
        get
        {
            // An unset or empty variable falls back to a ZentaVia folder under local application
            // data.
            var folder = Environment.GetEnvironmentVariable("ZENTAVIA_DATA_DIR") is { Length: > 0 } dir
                ? dir
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZentaVia");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
