/*
 * Backs the Add Widget dialog for one dashboard row. Open takes the layout and row and turns every
 * definition into a CatalogItem flagged as already placed or not fitting. The kind filters and the
 * chart search then split those items into sections. Choosing an allowed item adds it through the
 * layout and closes the dialog.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ZentaVia.ViewModels.Dashboard;

/// <summary>A catalog entry as the catalog shows it for the row a widget is being added to.</summary>
public class CatalogItem(WidgetDefinition definition, bool isAlreadyAdded, bool cannotFit)
{
    public WidgetDefinition Definition { get; } = definition;

    /// <summary>
    /// True when the widget is already anywhere on the dashboard, not only in this row.
    /// </summary>
    public bool IsAlreadyAdded { get; } = isAlreadyAdded;

    public bool CannotFit { get; } = cannotFit;

    /// <summary>
    /// The hint is kept off for placed widgets, which show their own state instead.
    /// </summary>
    public bool ShowCannotFitHint => CannotFit && !IsAlreadyAdded;
}

/// <summary>The "Add Widget" catalog: stat cards, charts (with search), tables and others, for one row of the dashboard.</summary>
public partial class WidgetCatalogViewModel : ObservableObject
{
    /// <summary>
    /// Both are set by Open and stay null until it is called, and AddWidget refuses to act until
    /// then.
    /// </summary>
    private DashboardLayoutViewModel? _layout;
    private DashboardRowViewModel? _row;

    [ObservableProperty]
    private bool _isOpen;

    [ObservableProperty]
    private bool _isRowFull;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FilteredChartItems), nameof(HasNoChartResults))]
    private string? _chartSearchText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatCardItems), nameof(FilteredChartItems), nameof(HasNoChartResults), nameof(TableItems), nameof(OtherItems))]
    private IReadOnlyList<CatalogItem> _items = [];

    public IEnumerable<CatalogItem> StatCardItems => Of(WidgetKind.StatCard);

    /// <summary>
    /// The search is trimmed and matched case-insensitively against either the name or the
    /// description; blank text shows every chart.
    /// </summary>
    public IEnumerable<CatalogItem> FilteredChartItems => Of(WidgetKind.Chart).Where(i => string.IsNullOrWhiteSpace(ChartSearchText)
        || i.Definition.Name.Contains(ChartSearchText.Trim(), StringComparison.OrdinalIgnoreCase)
        || i.Definition.Description.Contains(ChartSearchText.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();

    public bool HasNoChartResults => !FilteredChartItems.Any();

    public IEnumerable<CatalogItem> TableItems => Of(WidgetKind.Table);

    public IEnumerable<CatalogItem> OtherItems => Of(WidgetKind.Other);

    /// <summary>
    /// The result is materialised, so each section is a fixed list for the current Items.
    /// </summary>
    private IEnumerable<CatalogItem> Of(WidgetKind kind) => Items.Where(i => i.Definition.Kind == kind).ToList();

    public void Open(DashboardLayoutViewModel layout, DashboardRowViewModel row)
    {
        _layout = layout;
        _row = row;
        // Clearing the search on each open keeps an old filter from hiding charts.
        ChartSearchText = null;
        IsRowFull = row.FreeColumns == 0;
        var added = layout.Widgets.Select(w => w.Definition.Id).ToHashSet();
        // The row's fit is one value for all items: items are blocked only when the row has no
        // free column, and a one-column gap still takes a two-column widget shrunk to fit.
        Items = DashboardWidgets.All.Select(d => new CatalogItem(d, added.Contains(d.Id), row.FreeColumns == 0)).ToList();
        IsOpen = true;
    }

    [RelayCommand]
    private void AddWidget(CatalogItem item)
    {
        // This repeats the checks the view shows, so a disabled item can never be added.
        if (item.IsAlreadyAdded || item.CannotFit || _layout == null || _row == null)
            return;
        _layout.AddWidget(_row, item.Definition);
        IsOpen = false;
    }

    [RelayCommand]
    private void ClearChartSearch() => ChartSearchText = null;

    [RelayCommand]
    private void Close() => IsOpen = false;
}
