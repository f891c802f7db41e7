using System.ComponentModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Controls.DravonexTable;
using ZentaVia.Helpers;
using ZentaVia.Localization;
using ZentaVia.Services;
using ZentaVia.Utilities;

namespace ZentaVia.ViewModels;

/// <summary>
/// The default shown columns of a page's table; the user's choices are kept in the per-user settings.
/// </summary>
public class ColumnVisibilityDefaults(string page, Dictionary<string, bool> defaults)
{
    public IReadOnlyDictionary<string, bool> Defaults => defaults;

    /// <summary>
    /// Values are stored as "True"/"False"; with nothing stored, the default applies. The indexer
    /// throws for a column missing from the defaults.
    /// </summary>
    public bool Load(string column) => UserSettings.Get($"Columns.{page}.{column}") is { } value ? value == "True" : defaults[column];

    /// <summary>
    /// A choice equal to the default stores null instead of the value.
    /// </summary>
    public void Save(string column, bool visible) => UserSettings.Set($"Columns.{page}.{column}", visible == defaults[column] ? null : visible.ToString());
}

/// <summary>
/// A page with a table: sorting by column, paging, debounced search, column show/hide, and refresh on undo.
/// </summary>
public abstract partial class SortablePageViewModelBase : ViewModelBase
{
    private DispatcherTimer? _searchTimer;
    private EventHandler<string?>? _undoHandler;

    protected abstract ColumnVisibilityDefaults ColumnVisibility { get; }

    /// <summary>Rebuilds the shown rows after the sort or the page changed.</summary>
    protected virtual void OnSortOrPageChanged()
    {
    }

    [ObservableProperty] private string? _sortColumn;
    [ObservableProperty] private SortDirection _sortDirection;
    [ObservableProperty] private int _currentPage = 1;
    [ObservableProperty] private int _pageSize = 10;
    [ObservableProperty] private int _totalPages = 1;
    [ObservableProperty] private string _paginationText = "";
    [ObservableProperty] private bool _isColumnMenuOpen;

    partial void OnCurrentPageChanged(int value) => OnSortOrPageChanged();

    partial void OnPageSizeChanged(int value)
    {
        // If CurrentPage was already 1 there is no change event, hence the explicit call;
        // otherwise the rows rebuild twice.
        CurrentPage = 1;
        OnSortOrPageChanged();
    }

    /// <summary>A click on a column: ascending, then descending, then back to the default order.</summary>
    [RelayCommand]
    private void Sort(string? column)
    {
        (SortColumn, SortDirection) = NextSort(column, SortColumn, SortDirection);
        OnSortOrPageChanged();
    }

    /// <summary>The sort after a click on <paramref name="column"/>, from the current one.</summary>
    protected static (string?, SortDirection) NextSort(string? column, string? current, SortDirection direction) =>
        column != current || direction == SortDirection.None
            ? (column, SortDirection.Ascending)
            : direction == SortDirection.Ascending ? (column, SortDirection.Descending) : (null, SortDirection.None);

    [RelayCommand]
    private void GoToPage(PageNumberItem? page)
    {
        if (page != null)
            CurrentPage = page.Number;
    }

    [RelayCommand]
    private void GoToPreviousPage() => CurrentPage = Math.Max(1, CurrentPage - 1);

    [RelayCommand]
    private void GoToNextPage() => CurrentPage = Math.Min(TotalPages, CurrentPage + 1);

    [RelayCommand]
    private void ToggleColumnMenu() => IsColumnMenuOpen = !IsColumnMenuOpen;

    [RelayCommand]
    private void CloseColumnMenu() => IsColumnMenuOpen = false;

    [RelayCommand]
    private void ResetColumnVisibility()
    {
        foreach (var (column, visible) in ColumnVisibility.Defaults)
            GetType().GetProperty($"Show{column}Column")?.SetValue(this, visible);
    }

    /// <summary>The rows of the current page; sets the page count and the "Showing x-y of z" text.</summary>
    protected IEnumerable<T> Paginate<T>(List<T> items, string itemNoun)
    {
        // Ceiling division with at least one page. For example, 25 items at size 10 give 3 pages,
        // and 0 items give 1.
        TotalPages = Math.Max(1, (items.Count + PageSize - 1) / PageSize);
        // Clamps when the list has shrunk. The change also calls OnSortOrPageChanged again.
        if (CurrentPage > TotalPages)
            CurrentPage = TotalPages;
        var start = (CurrentPage - 1) * PageSize;
        PaginationText = items.Count == 0
            ? "No {0}s".TranslateFormat(itemNoun)
            : "Showing {0}-{1} of {2} {3}s".TranslateFormat(start + 1, Math.Min(start + PageSize, items.Count), items.Count, itemNoun);
        return items.Skip(start).Take(PageSize);
    }

    /// <summary>
    /// The items ranked by the search, then ordered by the clicked column. The search ranking wins while searching
    /// with no explicit sort; a sort click overrides it.
    /// </summary>
    protected static List<T> SearchAndSort<T>(List<T> items, string? search, Func<T, string[]> searchFields, string? column,
        SortDirection direction, Dictionary<string, Func<T, object?>> sortKeys, Func<T, object?> defaultKey)
    {
        if (!string.IsNullOrWhiteSpace(search))
            items = LevenshteinDistance.RankBySearch(items, search, searchFields).ToList();
        // Without a search, the sort applies, including the default order. With a search and no
        // sort, the ranking order is kept.
        return string.IsNullOrWhiteSpace(search) || direction != SortDirection.None
            ? SortHelper.ApplySort(items, column, direction, sortKeys, defaultKey)
            : items;
    }

    /// <summary>Runs the search once the user stops typing.</summary>
    protected void DebounceSearch(Action search)
    {
        _searchTimer?.Stop();
        // Each keystroke stops the previous timer, so only the last one fires, 300 ms after typing
        // stops.
        _searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _searchTimer.Tick += (_, _) =>
        {
            // Stopped first so it fires once.
            _searchTimer?.Stop();
            search();
        };
        _searchTimer.Start();
    }

    /// <summary>After an undo or redo of an action made on a matching page, refreshes once the undo is done.</summary>
    protected void EnableDeferredUndoRefresh(Func<string, bool> isThisPage, Action refresh)
    {
        _undoHandler = (_, page) =>
        {
            if (page != null && isThisPage(page))
                Dispatcher.UIThread.Post(refresh);
        };
        App.UndoRedoManager.UndoRedoPerformed += _undoHandler;
    }

    public virtual void Cleanup()
    {
        _searchTimer?.Stop();
        if (_undoHandler != null)
            App.UndoRedoManager.UndoRedoPerformed -= _undoHandler;
    }

    /// <summary>Keeps each Show{Column}Column (or Is{Column}ColumnVisible) choice in the per-user settings.</summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        var name = e.PropertyName ?? "";
        // For example, "ShowAmountColumn" gives "Amount", and "IsAmountColumnVisible" gives
        // "Amount".
        var column = name.StartsWith("Show") && name.EndsWith("Column") ? name[4..^6]
            : name.StartsWith("Is") && name.EndsWith("ColumnVisible") ? name[2..^13] : "";
        // Only columns listed in the defaults are saved; other properties pass through.
        if (ColumnVisibility.Defaults.ContainsKey(column) && GetType().GetProperty(name)?.GetValue(this) is bool visible)
            ColumnVisibility.Save(column, visible);
    }
}
