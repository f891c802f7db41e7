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
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    public static string NewFolder() => Directory.CreateTempSubdirectory("zentavia-test").FullName;
}
