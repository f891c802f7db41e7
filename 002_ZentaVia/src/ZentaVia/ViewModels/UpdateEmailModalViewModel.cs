using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Core.Models.Telemetry;
using ZentaVia.Localization;
using ZentaVia.Services;

namespace ZentaVia.ViewModels;

/// <summary>The product-update e-mail sign-up: the address is checked here, then sent to the mailing list.</summary>
public partial class UpdateEmailModalViewModel : ViewModelBase
{
    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private bool _isSubmitting;
    [ObservableProperty] private bool _isSubscribed = UserSettings.Get("Updates.Email") != null;

    public void Open()
    {
        StatusMessage = IsSubscribed ? "You are signed up with {0}.".TranslateFormat(UserSettings.Get("Updates.Email")!) : null;
        IsOpen = true;
    }

    [RelayCommand]
    private void Close() => IsOpen = false;

    [RelayCommand]
    private async Task SignUp()
    {
        if (!EmailAddress.IsValid(Email))
        {
            StatusMessage = "Enter a valid email address.".Translate();
            return;
        }
        IsSubmitting = true;
        StatusMessage = "Signing up...".Translate();
        try
        {
            var answer = await MailingListService.SubscribeAsync(Email.Trim());
            UserSettings.Set("Updates.Email", Email.Trim());
            (IsSubscribed, StatusMessage) = (true, answer.Message);
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException)
        {
            App.ErrorLogger.LogError(ex, ErrorCategory.Network, "UpdateEmailModalViewModel.SignUp");
            StatusMessage = "Could not sign up: {0}".TranslateFormat(ex.Message);
        }
        IsSubmitting = false;
    }
}
