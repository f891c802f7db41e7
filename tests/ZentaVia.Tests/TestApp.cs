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
        Environment.SetEnvironmentVariable("ZENTAVIA_DATA_DIR", NewFolder());
        StartVelopack();
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    /// <summary>Where Velopack keeps downloaded updates: the tests run as an install of version 1.0.0 (as Program.Main does).</summary>
    public static readonly string UpdatePackages = NewFolder();

    private static bool _velopackStarted;

    public static void StartVelopack()
    {
        if (_velopackStarted)
            return;
        _velopackStarted = true;
        Velopack.VelopackApp.Build()
            .SetLocator(new Velopack.Locators.TestVelopackLocator(Desktop.Services.VelopackUpdateService.PackId, "1.0.0", UpdatePackages, null))
            .Run();
    }

    public static string NewFolder() => Directory.CreateTempSubdirectory("zentavia-test").FullName;
}
