using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(ZentaVia.Tests.TestApp))]

namespace ZentaVia.Tests;

/// <summary>The real App, on Avalonia's headless platform.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
