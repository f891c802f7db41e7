using System.Diagnostics;
using ZentaVia.Core.Platform;
using ZentaVia.Core.Services;
using Velopack;
using Velopack.Locators;
using Velopack.Logging;
using Velopack.Sources;
using UpdateInfo = ZentaVia.Core.Services.UpdateInfo;

namespace ZentaVia.Desktop.Services;

/// <summary>
/// Velopack-backed update service. On Windows it also moves an old MSI install over to the
/// Velopack setup.
/// </summary>
public sealed class VelopackUpdateService : IUpdateService
{
    // Keep in sync with the pack id the releases are packed with (vpk pack --packId).
    public const string PackId = "ZentaViaApp";

    // The Velopack feed; downloads are checked against the public half of the release key.
    // ZENTAVIA_UPDATE_URL and ZENTAVIA_UPDATE_PUBLIC_KEY point them elsewhere (a local feed).
    private readonly string FeedUrl = ApiConfig.Setting("UPDATE_URL",
        "https://bookkeeping.example/resources/" + (ApiConfig.IsSandbox ? "updates-sandbox" : "updates"));

    private readonly string UpdatePublicKey = ApiConfig.Setting("UPDATE_PUBLIC_KEY", "Of6Zmn6HdF02vdJCJB6nutS4ceAPmIpC7fOAXZrb4no=");

    /// <summary>
    /// Built from PackId, so changing the pack id changes which setup file is downloaded to leave
    /// an MSI install.
    /// </summary>
    private const string WindowsSetupFileName = $"{PackId}-win-Setup.exe";

    private readonly IErrorLogger? _errorLogger;
    private readonly SignedWebSource _source;
    private readonly UpdateManager _manager;

    // Held between checking and applying: Velopack's own handle for the update, or null when
    // an old MSI install is moved over by running the Windows setup.
    private Velopack.UpdateInfo? _pending;
    private string? _setupPath;

    public UpdateState State { get; private set; }

    public UpdateInfo? AvailableUpdate { get; private set; }

    public string? LastError { get; private set; }

    /// <summary>Path of the downloaded Windows setup, when one was downloaded.</summary>
    public string? InstallerPath => _setupPath;

    public event EventHandler<UpdateState>? StateChanged;

    public event EventHandler<int>? DownloadProgressChanged;

    public event EventHandler<ApplyingUpdateEventArgs>? ApplyingUpdate;

    public VelopackUpdateService(IErrorLogger? errorLogger = null)
    {
        _errorLogger = errorLogger;
        _source = new SignedWebSource(FeedUrl, UpdatePublicKey);
        _manager = new UpdateManager(_source, new UpdateOptions
        {
            MaximumDeltasBeforeFallback = -1,
        });
    }

    /// <summary>
    /// An old MSI install under Program Files that Velopack does not manage.
    /// </summary>
    private bool IsOldWindowsInstall =>
        OperatingSystem.IsWindows() && !_manager.IsInstalled && RunsFromProgramFiles() && OldWindowsInstall.IsPresent();

    /// <summary>
    /// Only an exe under Program Files or Program Files (x86) counts. The added separator stops a
    /// folder such as "Program Files Extra" from matching.
    /// </summary>
    private static bool RunsFromProgramFiles()
    {
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return false;
        // An empty folder path (no such folder on this system) never matches.
        return new[]
        {
            Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86,
        }.Select(Environment.GetFolderPath).Any(folder =>
            folder.Length > 0 && exe.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Velopack's install, alongside an old MSI one that is still present.</summary>
    public bool HasOldInstallToRemove => OperatingSystem.IsWindows() && _manager.IsInstalled && OldWindowsInstall.IsPresent();

    /// <summary>Removes the old MSI install; false when the user cancels the removal prompt.</summary>
    public Task<bool> RemoveOldInstallAsync() => OperatingSystem.IsWindows()
        ? Task.Run(OldWindowsInstall.Remove)
        : Task.FromResult(false);

    public async Task<UpdateInfo?> CheckForUpdateAsync()
    {
        // The earlier result is cleared first, so a failed or up-to-date check never leaves an old
        // update on offer.
        SetState(UpdateState.Checking);
        AvailableUpdate = null;
        LastError = null;
        _pending = null;

        try
        {
            if (IsOldWindowsInstall)
            {
                // Offered even when the version matches: the whole point is to leave the MSI.
                var latest = await LatestReleaseAsync("win");
                // Only a strictly older release counts as up to date, so an equal version is still
                // offered. If the running version does not parse, any latest release is offered.
                if (latest == null || SemanticVersion.TryParse(AppInfo.VersionNumber, out var mine) && latest.Version < mine)
                    return UpToDate();

                AvailableUpdate = new UpdateInfo
                {
                    Version = latest.Version.ToString(),
                    DownloadUrl = _source.FileUrl(WindowsSetupFileName),
                };
                SetState(UpdateState.Available);
                return AvailableUpdate;
            }

            if (!_manager.IsInstalled)
                return UpToDate(); // Running outside an installed build (e.g. from Visual Studio).

            var update = await _manager.CheckForUpdatesAsync();
            if (update == null)
                return UpToDate();

            _pending = update;
            // A size of zero or less is reported as unknown.
            AvailableUpdate = new UpdateInfo
            {
                Version = update.TargetFullRelease.Version.ToString(),
                DownloadUrl = _source.FileUrl(update.TargetFullRelease.FileName),
                FileSizeBytes = update.TargetFullRelease.Size > 0 ? update.TargetFullRelease.Size : null,
            };
            SetState(UpdateState.Available);
            return AvailableUpdate;
        }
        catch (Exception ex)
        {
            _errorLogger?.LogWarning($"Update check failed: {ex.Message}", "AutoUpdate");
            LastError = await ConnectivityMessage.ResolveAsync();
            SetState(UpdateState.Error);
            return null;
        }
    }

    public async Task DownloadUpdateAsync()
    {
        // Only valid after a check that found an update.
        if (AvailableUpdate == null) throw new InvalidOperationException("No update available to download.");

        SetState(UpdateState.Downloading);
        LastError = null;

        try
        {
            // _pending set means a Velopack update; null means leaving the MSI install with the
            // Windows setup.
            if (_pending != null)
            {
                await _manager.DownloadUpdatesAsync(_pending, progress => DownloadProgressChanged?.Invoke(this, progress));
            }
            else
            {
                _setupPath = await DownloadWindowsSetupAsync();
            }
            // Progress always ends at 100, even when the download reported none along the way.
            DownloadProgressChanged?.Invoke(this, 100);
            SetState(UpdateState.Downloaded);
        }
        catch (Exception ex)
        {
            _errorLogger?.LogWarning($"Update download failed: {ex.Message}", "AutoUpdate");
            // A certification failure is not a connectivity problem, and saying "offline" would
            // imply a retry will work once the link is fine.
            LastError = ex is UpdateSignatureException
                ? "This update could not be verified, so it was not installed. Please try again later."
                : await ConnectivityMessage.ResolveAsync();
            SetState(UpdateState.Error);
            // Rethrown after State and LastError are set, so callers get both the Error state and
            // the exception.
            throw;
        }
    }

    public void ApplyUpdateAndRestart()
    {
        // Only DownloadUpdateAsync sets Downloaded, so this runs only after a successful download.
        if (State != UpdateState.Downloaded)
            throw new InvalidOperationException("No update is ready to install.");

        // Give the app a chance to save unsaved work first; it can cancel the restart.
        var args = new ApplyingUpdateEventArgs();
        ApplyingUpdate?.Invoke(this, args);
        // After a cancel, State stays Downloaded so the install can be tried again.
        if (args.Cancel)
        {
            _errorLogger?.LogWarning("Update not applied: unsaved work could not be saved first.", "AutoUpdate");
            return;
        }
        if (_pending != null)
        {
            _manager.ApplyUpdatesAndRestart(_pending.TargetFullRelease);
        }
        else
        {
            // Runs the setup through the shell without waiting for it, then the app exits at once.
            var start = new ProcessStartInfo(_setupPath!) { UseShellExecute = true };
            using var process = Process.Start(start)
                ?? throw new InvalidOperationException("The ZentaVia installer did not start.");
            Environment.Exit(0);
        }
    }

    private UpdateInfo? UpToDate()
    {
        SetState(UpdateState.UpToDate);
        return null;
    }

    /// <summary>
    /// The newest full release on the given channel of the feed.
    /// </summary>
    private async Task<VelopackAsset?> LatestReleaseAsync(string channel)
    {
        // Only full packages count; deltas are ignored. An empty feed gives null, which the caller
        // treats as up to date.
        var feed = await _source.GetReleaseFeed(NullVelopackLogger.Instance, PackId, channel);
        return feed.Assets
            .Where(asset => asset.Type == VelopackAssetType.Full)
            .MaxBy(asset => asset.Version);
    }

    /// <summary>
    /// Fetches the full Windows setup and its signature, and verifies the signature before the
    /// setup is kept under its final name.
    /// </summary>
    private async Task<string> DownloadWindowsSetupAsync()
    {
        var updateDir = Path.Combine(AppPaths.Temp, "Update");
        Directory.CreateDirectory(updateDir);
        var path = Path.Combine(updateDir, WindowsSetupFileName);
        // Downloaded under a ".partial" name and moved to the final name only after the signature
        // verifies, so path never holds an unverified setup.
        var partial = path + ".partial";

        await _source.Downloader.DownloadFile(
            _source.FileUrl(WindowsSetupFileName), partial, progress => DownloadProgressChanged?.Invoke(this, progress),
            null, _source.Timeout);

        var sig = await _source.Downloader.DownloadString(_source.SignatureUrl(WindowsSetupFileName), null, _source.Timeout);
        if (!UpdateSignature.IsValid(partial, sig, UpdatePublicKey))
        {
            File.Delete(partial);
            throw new UpdateSignatureException(
                $"{WindowsSetupFileName} does not match its signature, so it was not installed.");
        }

        // Overwrite replaces a setup left by an earlier download.
        File.Move(partial, path, overwrite: true);
        return path;
    }

    private void SetState(UpdateState newState)
    {
        State = newState;
        // State is set before the event is raised, so handlers see the new value.
        StateChanged?.Invoke(this, newState);
    }
}
