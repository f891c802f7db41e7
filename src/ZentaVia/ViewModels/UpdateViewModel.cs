/*
 * Mirrors the state of an IUpdateService in the UI, both the status line and the install modal.
 * Service events are posted to the UI thread before any property changes. InstallUpdate opens the
 * modal, downloads the update if it is not already downloaded, and applies it. If the program is
 * still running afterwards, or anything throws, Fail shows the error, and TryAgain runs the whole
 * sequence again.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Core.Services;
using ZentaVia.Localization;

namespace ZentaVia.ViewModels;

/// <summary>
/// The update check shown under the navigation (at start and on demand), and the finishing-update modal that
/// downloads the new version with its progress and installs it.
/// </summary>
public partial class UpdateViewModel : ObservableObject
{
    private readonly IUpdateService _service;

    [ObservableProperty]
    private string? _statusText;

    [ObservableProperty]
    private bool _isUpdateAvailable;

    [ObservableProperty]
    private bool _isOpen;

    [ObservableProperty]
    private bool _isDownloading;

    [ObservableProperty]
    private int _progress;

    [ObservableProperty]
    private bool _isFinishingFailed;

    [ObservableProperty]
    private string? _errorMessage;

    public UpdateViewModel(IUpdateService service)
    {
        _service = service;
        // Service events may come from other threads, so the property changes are posted to the UI
        // thread.
        service.DownloadProgressChanged += (_, p) => Dispatcher.UIThread.Post(() => Progress = p);
        service.StateChanged += (_, _) => Dispatcher.UIThread.Post(ShowState);
    }

    private void ShowState()
    {
        // This is true for Available or Downloaded.
        IsUpdateAvailable = _service.State is UpdateState.Available or UpdateState.Downloaded;
        // The Error state shows the service's LastError. Any state not listed gives a null status.
        StatusText = _service.State switch
        {
            UpdateState.Checking => "Checking for updates...".Translate(),
            UpdateState.UpToDate => "ZentaVia is up to date.".Translate(),
            UpdateState.Available => "Version {0} is available.".TranslateFormat(_service.AvailableUpdate?.Version ?? ""),
            UpdateState.Downloading => "Downloading the update...".Translate(),
            UpdateState.Downloaded => "Installing the update...".Translate(),
            UpdateState.Error => _service.LastError,
            _ => null
        };
    }

    [RelayCommand]
    public Task CheckForUpdates() => _service.CheckForUpdateAsync();

    /// <summary>Downloads the offered update (unless done already) and installs it, restarting the program.</summary>
    [RelayCommand]
    public async Task InstallUpdate()
    {
        IsOpen = true;
        IsFinishingFailed = false;
        try
        {
            // The download is skipped when the update is already downloaded, as on a retry after
            // saving the work failed.
            if (_service.State != UpdateState.Downloaded)
            {
                Progress = 0;
                IsDownloading = true;
                await _service.DownloadUpdateAsync();
            }
            IsDownloading = false;
            _service.ApplyUpdateAndRestart();
            // Still running: a handler of ApplyingUpdate cancelled because unsaved work could not be saved.
            Fail("Your unsaved work could not be saved, so the update was not installed.".Translate());
        }
        catch (Exception ex)
        {
            // The service's LastError is preferred over the exception's own message.
            Fail(_service.LastError ?? ex.Message);
        }
    }

    private void Fail(string message)
    {
        IsDownloading = false;
        ErrorMessage = message;
        IsFinishingFailed = true;
    }

    [RelayCommand]
    private void ContinueForNow() => IsOpen = false;

    /// <summary>
    /// Reruns the whole install sequence, which reopens the modal and clears the failure first.
    /// </summary>
    [RelayCommand]
    private Task TryAgain() => InstallUpdate();
}
