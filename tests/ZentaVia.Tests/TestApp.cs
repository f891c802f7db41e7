using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(ZentaVia.Tests.TestApp))]
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ZentaVia.Tests;

/// <summary>The real App, on Avalonia's headless platform.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        // Set before the App is built so it never reads or writes the real data folder.
        Environment.SetEnvironmentVariable("ZENTAVIA_DATA_DIR", NewFolder());
        StartVelopack();
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    /// <summary>Where Velopack keeps downloaded updates: the tests run as an install of version 1.0.0 (as Program.Main does).</summary>
    public static readonly string UpdatePackages = NewFolder();

    private static bool _velopackStarted;

    public static void StartVelopack()
    {
        // Both this builder and the UpdatesTests static constructor call this, and Velopack must
        // be set up only once per process.
        if (_velopackStarted)
            return;
        _velopackStarted = true;
        Velopack.VelopackApp.Build()
            .SetLocator(new Velopack.Locators.TestVelopackLocator(Desktop.Services.VelopackUpdateService.PackId, "1.0.0", UpdatePackages, null))
            .Run();
    }

    /// <summary>
    /// Each call makes a new, unique temp folder.
    /// </summary>
    public static string NewFolder() => Directory.CreateTempSubdirectory("zentavia-test").FullName;

    /// <summary>Starts a stand-in server of stubs/ on a free port with its data file and points the program's setting at it.</summary>
    public static System.Diagnostics.Process StartStandIn(string script, string dataFile, string setting)
    {
        // Climbs from the test output folder up to the repository root, where stubs/ lives.
        var path = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs", script));
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("python3", $"\"{path}\" {port} \"{dataFile}\"") { RedirectStandardOutput = true })!;
        process.StandardOutput.ReadLine();
        Environment.SetEnvironmentVariable(setting, $"http://127.0.0.1:{port}");
        return process;
    }
}
