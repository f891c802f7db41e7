/*
 * Sets up the receipts page, accepts files dragged onto it and passes pointer presses to the view
 * model's selection logic. The constructor builds the layout after InitializeComponent and adds a
 * filter modal to the root, which assumes Content is a Panel. Drag events toggle the view model's
 * IsDragOver flag, and a drop sends a local file path to the shared receipt modals view model for
 * scanning.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using ZentaVia.ViewModels;

namespace ZentaVia.Views;

/// <summary>
/// Receipts page for viewing and downloading receipts.
/// </summary>
public partial class ReceiptsPage : UserControl
{
    private WrapPanel? _cardsPanel;

    public ReceiptsPage()
    {
        InitializeComponent();
        BuildLayout();
        // DragEnter and DragOver share one handler, so the copy effect and highlight are set on
        // entry and kept current while moving.
        AddHandler(DragDrop.DragEnterEvent, OnDragOver);
        AddHandler(DragDrop.DragOverEvent, OnDragOver);
        AddHandler(DragDrop.DragLeaveEvent, (_, _) => SetDragOver(false));
        AddHandler(DragDrop.DropEvent, OnDrop);
        ((Panel)Content!).Children.Add(new Modals.ReceiptFilterModal());
    }

    /// <summary>
    /// Null when DataContext is another type, so the handlers below then do nothing.
    /// </summary>
    private ReceiptsPageViewModel? ViewModel => DataContext as ReceiptsPageViewModel;

    /// <summary>
    /// The field is reassigned whenever the template builds a panel, so only the newest panel gets
    /// resized.
    /// </summary>
    private ITemplate<Panel?> CreateReceiptCardsPanel() => new FuncTemplate<Panel?>(() => _cardsPanel = new WrapPanel());

    private IDataTemplate CreateReceiptCardTemplate() => new FuncDataTemplate<ReceiptDisplayRow>((_, _) => BuildReceiptCard());

    private IDataTemplate CreateReceiptRowTemplate() => (IDataTemplate)Resources["ReceiptRowTemplate"]!;

    /// <summary>The grid's cards wrap at the visible width of the table.</summary>
    private void OnTableSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // A 1000-wide table gives cards 952, and a 30-wide one is clamped to 0.
        if (_cardsPanel != null)
            _cardsPanel.MaxWidth = Math.Max(0, e.NewSize.Width - 48);
    }

    /// <summary>A click beside the receipts ends selection mode.</summary>
    private void OnTableBackgroundPressed(object? sender, PointerPressedEventArgs e)
    {
        if (ViewModel is { IsSelectionMode: true } vm)
            vm.ExitSelectionModeCommand.Execute(null);
    }

    private void OnReceiptRowPressed(object? sender, PointerPressedEventArgs e) => OnReceiptCardPressed(sender, e);

    private void OnReceiptCardPressed(object? sender, PointerPressedEventArgs e)
    {
        if ((sender as Control)?.DataContext is ReceiptDisplayRow row && ViewModel is { } vm)
        {
            vm.ToggleSelection(row);
            // Marking the press handled keeps it from reaching further handlers on its route.
            e.Handled = true;
        }
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // Any drag carrying files offers Copy; other data shows no effect and clears the
        // highlight.
        var hasFile = e.DataTransfer.Contains(DataFormat.File);
        e.DragEffects = hasFile ? DragDropEffects.Copy : DragDropEffects.None;
        SetDragOver(hasFile);
    }

    private void SetDragOver(bool value)
    {
        if (ViewModel is { } vm)
            vm.IsDragOver = value;
    }

    /// <summary>A dropped image, PDF or text receipt is scanned like one picked with Scan Receipt.</summary>
    private async void OnDrop(object? sender, DragEventArgs e)
    {
        SetDragOver(false);
        // Only the first file with a local path is scanned; if there is none, the drop does
        // nothing.
        if (e.DataTransfer.TryGetFiles()?.Select(f => f.TryGetLocalPath()).FirstOrDefault(p => p != null) is { } path)
            await App.ReceiptModalsViewModel.ScanAsync(path);
    }
}
