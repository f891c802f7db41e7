using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ZentaVia.Core.Platform;

/// <summary>Settings for the outside services; each can be pointed elsewhere by an environment variable ZENTAVIA_&lt;NAME&gt;.</summary>
public static class ApiConfig
{
    /// <summary>
    /// Only the exact text "1" turns the sandbox on; "true" or "yes" does not.
    /// </summary>
    public static bool IsSandbox => Environment.GetEnvironmentVariable("ZENTAVIA_SANDBOX") == "1";

    /// <summary>
    /// An empty variable falls back to the default, just as an unset one does.
    /// </summary>
    public static string Setting(string name, string defaultValue) =>
        Environment.GetEnvironmentVariable("ZENTAVIA_" + name) is { Length: > 0 } value ? value : defaultValue;
}

public static class AppInfo
{
    /// <summary>The program's version (major.minor.patch).</summary>
    public static string VersionNumber { get; } =
        (Assembly.GetEntryAssembly() ?? typeof(AppInfo).Assembly).GetName().Version is { } v ? $"{v.Major}.{v.Minor}.{v.Build}" : "1.0.0";
}

public static partial class AppPaths
{
    /// <summary>
    /// Created on every read; FullName gives the absolute path.
    /// </summary>
    public static string Temp => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ZentaVia")).FullName;
}

/// <summary>Writes a file under a temporary name first, so a failed write never leaves half a file.</summary>
public static class AtomicFile
{
    /// <summary>
    /// The temporary file sits beside the target, so the move that follows stays within the same
    /// folder.
    /// </summary>
    public static string TempPathFor(string path) => path + ".tmp";

    /// <summary>
    /// With overwrite false, the move throws when a file already exists at path.
    /// </summary>
    public static void Replace(string temp, string path, bool overwrite) => File.Move(temp, path, overwrite);
}

/// <summary>The token an installer carries at the end of its file name ("ZentaViaApp-win-Setup_&lt;token&gt;.exe").</summary>
public static partial class InstallToken
{
    /// <summary>
    /// Null unless the name ends with an underscore and 8 to 64 letters or digits: "Setup_ab12CD34"
    /// gives "ab12CD34".
    /// </summary>
    public static string? FromPath(string path) =>
        TokenPattern().Match(Path.GetFileNameWithoutExtension(path)) is { Success: true } m ? m.Groups[1].Value : null;

    [GeneratedRegex(@"_([A-Za-z0-9]{8,64})$")]
    private static partial Regex TokenPattern();
}

/// <summary>Makes company files (.zentavia) open with this program: the registry on Windows, a desktop entry elsewhere.</summary>
public static class DravonexFiles
{
    private const string Extension = ".zentavia";
    private const string ProgId = "ZentaVia.Company";

    private static string DesktopEntry => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "applications", "zentavia.desktop");

    public static void RegisterCompanyFiles(string exePath)
    {
        if (OperatingSystem.IsWindows())
        {
            // Registers per user under HKEY_CURRENT_USER, so no administrator rights are needed.
            // The extension's key names the ProgId, and the ProgId's key holds the open command.
            using var classes = Registry.CurrentUser.CreateSubKey(@"Software\Classes");
            using (var ext = classes.CreateSubKey(Extension)) ext.SetValue("", ProgId);
            using var command = classes.CreateSubKey($@"{ProgId}\shell\open\command");
            // Both parts are quoted so paths with spaces survive; %1 is the file being opened.
            command.SetValue("", $"\"{exePath}\" \"%1\"");
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(DesktopEntry)!);
        // %f passes the opened file's path to the program.
        File.WriteAllText(DesktopEntry,
            $"[Desktop Entry]\nType=Application\nName=ZentaVia\nExec=\"{exePath}\" %f\nMimeType=application/x-zentavia;\n");
    }

    public static void UnregisterCompanyFiles()
    {
        if (OperatingSystem.IsWindows())
        {
            using var classes = Registry.CurrentUser.OpenSubKey(@"Software\Classes", true);
            // With false, a missing key is not an error, so unregistering twice raises nothing.
            classes?.DeleteSubKeyTree(Extension, false);
            classes?.DeleteSubKeyTree(ProgId, false);
            return;
        }
        File.Delete(DesktopEntry);
    }
}
