/*
 * Runs the update e-mail sign-up modal. The setting "Updates.Email" records the subscribed
 * address, and its presence is what counts as being subscribed. Open shows the stored address, if
 * there is one. SignUp validates the address, sends it to MailingListService through
 * ServiceCall.RunAsync, and stores it only if an answer comes back.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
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
    /// <summary>
    /// The starting value comes from whether the setting holds an address.
    /// </summary>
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
        MailingListService.Answer? answer = null;
        // The lambda writes the answer. If answer is still null afterwards, the call failed and
        // error holds the text shown in the status.
        var error = await ServiceCall.RunAsync(async () => answer = await MailingListService.SubscribeAsync(Email.Trim()), "UpdateEmailModalViewModel.SignUp");
        if (answer != null)
            UserSettings.Set("Updates.Email", Email.Trim());
        (IsSubscribed, StatusMessage) = (answer != null, answer?.Message ?? "Could not sign up: {0}".TranslateFormat(error!));
        // This runs on both success and failure.
        IsSubmitting = false;
    }
}
