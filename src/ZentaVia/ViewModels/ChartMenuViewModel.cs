using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Localization;
using ZentaVia.Services;
using ZentaVia.ViewModels.Dashboard;

namespace ZentaVia.ViewModels;

/// <summary>
/// A page whose charts have the right-click menu (ChartContextMenu): save as image (PNG), export to Excel or to
/// Google Sheets, reset zoom, close.
/// </summary>
public abstract partial class ChartMenuViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isChartContextMenuOpen;

    [ObservableProperty]
    private double _chartContextMenuX;

    [ObservableProperty]
    private double _chartContextMenuY;

    /// <summary>Asks the user where to save a file (title, suggested name, extension); set by the view.</summary>
    public Func<string, string, string, Task<string?>>? PickSavePath { get; set; }

    /// <summary>The chart the menu was opened on: its name, its figures, and whether it is drawn as lines.</summary>
    protected abstract (string Name, WidgetContent Content, bool Line)? MenuChart { get; }

    protected void OpenChartContextMenu(double x, double y)
    {
        (ChartContextMenuX, ChartContextMenuY) = (x, y);
        IsChartContextMenuOpen = true;
    }

    [RelayCommand]
    private void CloseChartContextMenu() => IsChartContextMenuOpen = false;

    /// <summary>The chart control stand-in neither zooms nor pans, so there is no zoom to undo: the menu closes.</summary>
    [RelayCommand]
    private void ResetChartZoom() => IsChartContextMenuOpen = false;

    [RelayCommand]
    private async Task SaveChartAsImage()
    {
        // The menu closes first, whether or not a chart is set or a path is picked, so it never
        // stays open behind the file dialog.
        IsChartContextMenuOpen = false;
        if (MenuChart is { } chart && await Pick("Save chart as image", chart.Name, "png") is { } path)
            ChartExport.SavePng(ChartExport.Chart(chart.Content, chart.Line), path);
    }

    [RelayCommand]
    private async Task ExportToExcel()
    {
        IsChartContextMenuOpen = false;
        if (MenuChart is { } chart && await Pick("Export to Excel", chart.Name, "xlsx") is { } path)
            ChartExport.SaveXlsx(chart.Name, chart.Content, path);
    }

    [RelayCommand]
    private async Task ExportToGoogleSheets()
    {
        IsChartContextMenuOpen = false;
        // Without a chart the menu simply closes; nothing is exported.
        if (MenuChart is not { } chart)
            return;
        // Only HTTP failures and timeouts or cancellations are caught and logged as a warning; any
        // other exception leaves the command.
        try
        {
            SystemOpener.Open(await GoogleSheets.ExportAsync(chart.Name, ChartExport.Rows(chart.Content)));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            App.ErrorLogger.LogWarning($"Export to Google Sheets failed: {ex.Message}", "Charts");
        }
    }

    /// <summary>
    /// Without a PickSavePath from the view this yields null, so save and export do nothing; only
    /// the title is translated.
    /// </summary>
    private Task<string?> Pick(string title, string name, string extension) =>
        PickSavePath?.Invoke(title.Translate(), name, extension) ?? Task.FromResult<string?>(null);
}
