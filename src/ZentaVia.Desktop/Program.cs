/*
 * Entry point: sets up Velopack, which must run before any window exists, then starts the Avalonia
 * desktop app with the command-line arguments.
 */
using Avalonia;
using Velopack;
using Velopack.Locators;
using ZentaVia.Core.Platform;
using ZentaVia.Desktop.Services;

namespace ZentaVia.Desktop;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        var velopack = VelopackApp.Build();
        // Install, update and uninstall hooks are registered only on Windows.
        if (OperatingSystem.IsWindows())
            velopack.OnAfterInstallFastCallback(_ => WindowsInstallHooks.AfterInstall())
                .OnAfterUpdateFastCallback(_ => WindowsInstallHooks.AfterUpdate())
                .OnBeforeUninstallFastCallback(v => WindowsInstallHooks.BeforeUninstall(v.ToString()));
        // ZENTAVIA_UPDATE_TEST_LOCATOR=1 makes a copy run outside an install act as installed (packages under the data folder).
        if (Environment.GetEnvironmentVariable("ZENTAVIA_UPDATE_TEST_LOCATOR") == "1")
            velopack.SetLocator(new TestVelopackLocator(VelopackUpdateService.PackId, AppInfo.VersionNumber,
                Path.Combine(AppPaths.LocalData, "packages"), null));
        // Run comes before the UI so Velopack can handle its hook launches first; any test locator
        // must already be set.
        velopack.Run();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace();
}
