using CommunityToolkit.Mvvm.ComponentModel;
using ZentaVia.Localization;

namespace ZentaVia.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
    /// <summary>Asks whether to delete; true when the user confirms.</summary>
    protected static Task<bool> ConfirmDeleteAsync(string title, string message) =>
        App.ConfirmModalViewModel.ShowAsync(title, message, "Delete".Translate());

    /// <summary>Asks whether to close a form whose edits are not saved.</summary>
    protected static Task<bool> ConfirmDiscardEditsAsync() =>
        App.ConfirmModalViewModel.ShowAsync("Discard changes?".Translate(), "Your changes have not been saved. Close without saving them?".Translate(), "Discard".Translate());

    /// <summary>Asks whether to close a new item's form that has something typed in it.</summary>
    protected static Task<bool> ConfirmDiscardNewAsync() =>
        App.ConfirmModalViewModel.ShowAsync("Discard this item?".Translate(), "What you entered has not been saved. Close without saving it?".Translate(), "Discard".Translate());
}

/// <summary>The one confirm modal of the main window: a question with Cancel and a confirm button.</summary>
public partial class ConfirmModalViewModel : ObservableObject
{
    private TaskCompletionSource<bool>? _answer;

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _message = "";
    [ObservableProperty] private string _confirmText = "";

    public Task<bool> ShowAsync(string title, string message, string confirmText)
    {
        _answer?.TrySetResult(false);
        (Title, Message, ConfirmText) = (title, message, confirmText);
        _answer = new TaskCompletionSource<bool>();
        IsOpen = true;
        return _answer.Task;
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void Confirm() => Answer(true);

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void Cancel() => Answer(false);

    private void Answer(bool result)
    {
        IsOpen = false;
        _answer?.TrySetResult(result);
        _answer = null;
    }
}
