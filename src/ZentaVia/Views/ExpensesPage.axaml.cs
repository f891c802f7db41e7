using ZentaVia.Core.Models.AI;
using ZentaVia.Core.Services;
using ZentaVia.Dialogs;
using ZentaVia.Services;
using ZentaVia.ViewModels;
using ZentaVia.ViewModels.Models;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace ZentaVia.Views;

public partial class ExpensesPage : UserControl
{
    public ExpensesPage()
    {
        InitializeComponent();
        // A choice in the Add or Reconcile menu closes the menu.
        foreach (var split in this.GetLogicalDescendants().OfType<SplitButton>())
            if (split.Flyout is Flyout { Content: Control menu } flyout)
                menu.AddHandler(Button.ClickEvent, (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(flyout.Hide));
        DataContextChanged += (_, _) =>
        {
            if (DataContext is ExpensesPageViewModel viewModel)
                viewModel.PickSaveFile = PickSaveFileAsync;
        };
    }

    private async Task<string?> PickSaveFileAsync(string title, string suggestedName)
    {
        var file = await TopLevel.GetTopLevel(this)!.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedName,
            DefaultExtension = Path.GetExtension(suggestedName).TrimStart('.'),
        });
        // Null when the picker is cancelled or the file has no local path.
        return file?.TryGetLocalPath();
    }

    /// <summary>A row's checkbox changed: the page counts the selection again.</summary>
    private void OnRowCheckBoxClick(object? sender, RoutedEventArgs e) => (DataContext as ExpensesPageViewModel)?.UpdateSelection();

    /// <summary>
    /// Returns true whether or not a view model is attached.
    /// </summary>
    public async Task<bool> RequestSaveAsync()
    {
        if (DataContext is ExpensesPageViewModel viewModel)
        {
            // Save all work in parallel every navigation - Save() bails out if nothing changed
            await Task.WhenAll(
                Task.Run(viewModel.SaveRecurringSchedule),
                Task.Run(viewModel.ReceiptAttachmentService.SaveAttachments),
                Task.Run(viewModel.SaveExpenseSortSettings));

            // Save is a no-op when not dirty/running, so always call it regardless
            ReceiptSearchTaskService.Instance.Save();
            await AutomationRuleService.Instance.FlushAsync();

            // Persist a pending email account the user just verified
            var step = StoriesService.Instance.ProfileSetupStep;
            // The step moves to Complete afterwards, so a later save does not add the same account
            // again.
            if (step == ProfileSetupStep.VerificationSuccess && !AuthService.Instance.IsLoggedIn)
            {
                await EmailAccountService.Instance.AddVerifiedAccountAsync();
                StoriesService.Instance.SetProfileSetupStep(ProfileSetupStep.Complete);
            }
        }
        return true;
    }
}
