/*
 * Lets the user pick a receipt image or PDF in a file dialog and stores its local path on the
 * expense form's view model.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ZentaVia.Localization;
using ZentaVia.ViewModels;

namespace ZentaVia.Modals;

public partial class ExpenseModals : UserControl
{
    /// <summary>Picks a receipt file (image or PDF) for the expense in the form.</summary>
    private async void OnAttachReceipt(object? sender, RoutedEventArgs e)
    {
        var files = await TopLevel.GetTopLevel(this)!.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Attach receipt".Translate(),
            FileTypeFilter = [new FilePickerFileType("Receipts".Translate()) { Patterns = ["*.png", "*.jpg", "*.jpeg", "*.pdf"] }]
        });
        // Only the first file is used. A cancelled dialog, a file with no local path, or another
        // DataContext leaves ReceiptPath unchanged.
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path && DataContext is ExpenseModalsViewModel viewModel)
            viewModel.ReceiptPath = path;
    }
}
