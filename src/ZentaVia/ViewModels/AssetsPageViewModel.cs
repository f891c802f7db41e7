/*
 * Turns the company's fixed assets into display rows, works out summary totals in the app's
 * current currency, and builds the visible grid page from search, sort and paging state.
 * LoadAssets rebuilds the cached _allAssets list, then calls UpdateStatistics and FilterAssets.
 * FilterAssets reads only that cache plus the current search, sort and page, so searching, sorting
 * and paging never reload company data. A full reload happens on construction, on undo/redo for
 * the Assets page, and whenever the shared asset modals raise AssetsChanged. Cleanup removes that
 * event handler.
 */
using ZentaVia.Controls.ColumnWidths;
using ZentaVia.Helpers;
using ZentaVia.Services;
using ZentaVia.Utilities;
using ZentaVia.Core.Models.Assets;
using ZentaVia.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Core.Models.Common;

namespace ZentaVia.ViewModels;

/// <summary>
/// ViewModel for the Assets page.
/// The Add/Edit/Dispose modals are owned by <see cref="AssetModalsViewModel"/>; this page reloads on its
/// <see cref="AssetModalsViewModel.AssetsChanged"/> event.
/// </summary>
public partial class AssetsPageViewModel : SortablePageViewModelBase
{
    /// <summary>Column widths for the Assets grid.</summary>
    public AssetsTableColumnWidths ColumnWidths => App.AssetsColumnWidths;

    protected override ColumnVisibilityDefaults ColumnVisibility => ColumnDefaults;

    /// <summary>
    /// The base class calls this after sort or page changes, so only the cached rows are filtered
    /// again and company data is not reloaded.
    /// </summary>
    protected override void OnSortOrPageChanged() => FilterAssets();

    /// <summary>
    /// These keys must match the names passed to Load for each column flag below. In this file they
    /// also match the sort keys in FilterAssets. Every column defaults to visible.
    /// </summary>
    private static readonly ColumnVisibilityDefaults ColumnDefaults = new("Assets",
    new Dictionary<string, bool>
    {
        ["Asset"] = true,
        ["Type"] = true,
        ["Purchased"] = true,
        ["Cost"] = true,
        ["ThisYear"] = true,
        ["BookValue"] = true,
        ["SoldFor"] = true,
        ["Status"] = true,
    });

    #region Observable Properties - Statistics

    [ObservableProperty]
    private int _assetsInUse;

    [ObservableProperty]
    private string _totalCost = "$0";

    [ObservableProperty]
    private string _totalBookValue = "$0";

    [ObservableProperty]
    private string _depreciationThisYear = "$0";

    #endregion

    #region Observable Properties - Column Visibility

    [ObservableProperty]
    private bool _showAssetColumn = ColumnDefaults.Load("Asset");

    [ObservableProperty]
    private bool _showTypeColumn = ColumnDefaults.Load("Type");

    [ObservableProperty]
    private bool _showPurchasedColumn = ColumnDefaults.Load("Purchased");

    [ObservableProperty]
    private bool _showCostColumn = ColumnDefaults.Load("Cost");

    [ObservableProperty]
    private bool _showThisYearColumn = ColumnDefaults.Load("ThisYear");

    [ObservableProperty]
    private bool _showBookValueColumn = ColumnDefaults.Load("BookValue");

    [ObservableProperty]
    private bool _showSoldForColumn = ColumnDefaults.Load("SoldFor");

    [ObservableProperty]
    private bool _showStatusColumn = ColumnDefaults.Load("Status");

    #endregion

    #region Observable Properties - Data

    /// <summary>
    /// Gets the filtered assets for display.
    /// </summary>
    public BatchObservableCollection<AssetDisplayItem> Assets { get; } = new();

    /// <summary>
    /// All assets before filtering.
    /// </summary>
    private readonly List<AssetDisplayItem> _allAssets = [];

    #endregion

    public AssetsPageViewModel()
    {
        // Assets are loaded before the reload hooks are registered, so the page starts populated
        // whether or not the modals view model exists.
        LoadAssets();
        // Undo/redo on the Assets page reloads the assets.
        EnableDeferredUndoRefresh(
            p => p == "Assets",
            LoadAssets);

        // Reload whenever the shared asset modals change the asset list.
        if (App.AssetModalsViewModel != null)
        {
            // The App-level modals object holds a reference to this page through the event until
            // Cleanup unsubscribes. Without that, a discarded page would keep reloading.
            App.AssetModalsViewModel.AssetsChanged += OnAssetsChanged;
        }
    }

    public override void Cleanup()
    {
        base.Cleanup();
        if (App.AssetModalsViewModel != null)
        {
            App.AssetModalsViewModel.AssetsChanged -= OnAssetsChanged;
        }
    }

    /// <summary>
    /// Reloads the assets after the shared asset modals changed them.
    /// </summary>
    private void OnAssetsChanged(object? sender, EventArgs e) => LoadAssets();

    #region Data Loading

    /// <summary>
    /// Loads assets from company data.
    /// </summary>
    private void LoadAssets()
    {
        // Clearing the cache first means the no-company branch leaves both lists empty. The
        // statistics are not reset on that path and keep their last values.
        _allAssets.Clear();
        var companyData = App.CompanyManager?.CompanyData;
        if (companyData == null)
        {
            Assets.Clear();
            return;
        }

        var today = DateTime.Today;
        // The "this year" depreciation window is the current calendar year, from January 1 through
        // December 31.
        var yearStart = new DateTime(today.Year, 1, 1);
        var yearEnd = new DateTime(today.Year, 12, 31);

        foreach (var asset in companyData.Assets)
        {
            // Row figures stay in each asset's own currency. An explicit Sold or Disposed kind
            // sets Status directly. Any other kind falls back to the IsDisposed flag, so a
            // disposed asset with no kind still shows "Disposed".
            _allAssets.Add(new AssetDisplayItem
            {
                Id = asset.Id,
                Name = asset.Name,
                Type = asset.Type.ToDisplayName(),
                IsLand = asset.Type == AssetType.Land,
                PurchaseDate = asset.PurchaseDate,
                Currency = asset.Currency,
                Cost = asset.Cost,
                ThisYear = AssetDepreciation.Between(asset, yearStart, yearEnd),
                BookValue = AssetDepreciation.BookValueAsOf(asset, today),
                SoldFor = asset.Proceeds,
                Status = asset.DisposalKind switch
                {
                    AssetDisposalKind.Sold => "Sold",
                    AssetDisposalKind.Disposed => "Disposed",
                    _ => asset.IsDisposed ? "Disposed" : "In use",
                },
            });
        }

        UpdateStatistics(companyData.Assets, today, yearStart, yearEnd);
        FilterAssets();
    }

    /// <summary>
    /// Updates summary statistics for assets.
    /// </summary>
    private void UpdateStatistics(List<FixedAsset> assets, DateTime today,
        DateTime yearStart, DateTime yearEnd)
    {
        // Totals are converted into the app's currency at the asset's purchase date. A conversion
        // that yields null counts as zero through GetValueOrDefault, so a missing rate lowers a
        // total instead of failing.
        var currency = CurrencyService.CurrentCurrencyCode;
        decimal Display(FixedAsset asset, decimal amount) =>
            DisplayCurrency.FromNative(amount, asset.Currency, currency, asset.PurchaseDate.Date).GetValueOrDefault();

        // Cost and book value totals cover only assets still held today. Depreciation this year
        // sums every asset, so one disposed mid-year still adds the depreciation it took before
        // disposal.
        var inUse = assets.Where(a => AssetDepreciation.IsHeldOn(a, today)).ToList();
        AssetsInUse = inUse.Count;
        TotalCost = CurrencyInfo.FormatAmount(inUse.Sum(a => Display(a, a.Cost)), currency);
        TotalBookValue = CurrencyInfo.FormatAmount(
            inUse.Sum(a => Display(a, AssetDepreciation.BookValueAsOf(a, today))), currency);
        DepreciationThisYear = CurrencyInfo.FormatAmount(
            assets.Sum(a => Display(a, AssetDepreciation.Between(a, yearStart, yearEnd))), currency);
    }

    /// <summary>
    /// Rebuilds the active DataTable page from current search and sort state.
    /// </summary>
    private void FilterAssets()
    {
        // Working on a copy keeps ranking and sorting from reordering the cached list.
        var results = _allAssets.ToList();

        if (!string.IsNullOrWhiteSpace(SearchQuery))
        {
            // Matching considers the name, the type display name and the id of each row.
            results = LevenshteinDistance.RankBySearch(
                results,
                SearchQuery,
                asset => new[] { asset.Name, asset.Type, asset.Id }).ToList();
        }

        // Levenshtein ranking wins while searching with no explicit sort; any sort click overrides it.
        var sortRelevant = string.IsNullOrWhiteSpace(SearchQuery) || SortDirection != SortDirection.None;
        if (sortRelevant)
        {
            // A disposed row's book value and an unsold row's sale price sort as -1. Ascending
            // order therefore puts those rows below every non-negative amount, and descending
            // order puts them last.
            results = SortHelper.ApplySort(
                results,
                SortColumn,
                SortDirection,
                new Dictionary<string, Func<AssetDisplayItem, object?>>
                {
                    ["Asset"] = a => a.Name,
                    ["Type"] = a => a.Type,
                    ["Purchased"] = a => a.PurchaseDate,
                    ["Cost"] = a => a.Cost,
                    ["ThisYear"] = a => a.ThisYear,
                    ["BookValue"] = a => a.IsDisposed ? -1m : a.BookValue,
                    ["SoldFor"] = a => a.IsSold ? a.SoldFor : -1m,
                    ["Status"] = a => a.Status,
                },
                a => a.Name);
        }

        // Only the current page is pushed to the bound collection, swapped in one ReplaceAll call.
        Assets.ReplaceAll(Paginate(results, "asset"));
    }

    #endregion

    #region Search Property

    [ObservableProperty]
    private string? _searchQuery;

    /// <summary>
    /// Called when the search query property changes - bridges to debounce logic.
    /// </summary>
    partial void OnSearchQueryChanged(string? value)
    {
        // Paging resets to the first page because the old page number may exceed what the new
        // results can fill. The reset happens inside the debounced action, so typing fast triggers
        // one refilter.
        DebounceSearch(() =>
        {
            CurrentPage = 1;
            FilterAssets();
        });
    }

    #endregion

    #region Modal Commands

    /// <summary>
    /// Opens the add asset modal.
    /// </summary>
    [RelayCommand]
    private void OpenAddModal() => App.AssetModalsViewModel?.OpenAddModal();

    /// <summary>
    /// Opens the edit asset modal with existing asset data.
    /// </summary>
    [RelayCommand]
    private void OpenEditModal(AssetDisplayItem? item)
    {
        // Each row command ignores a null item and does nothing when the shared modals view model
        // is absent. The modals own every change, and this page refreshes through AssetsChanged.
        if (item == null)
        {
            return;
        }

        App.AssetModalsViewModel?.OpenEditModal(item);
    }

    /// <summary>
    /// Opens the dispose asset modal.
    /// </summary>
    [RelayCommand]
    private void OpenDisposeModal(AssetDisplayItem? item)
    {
        if (item == null)
        {
            return;
        }

        App.AssetModalsViewModel?.OpenDisposeModal(item);
    }

    /// <summary>
    /// Reverses a disposal back to in use.
    /// </summary>
    [RelayCommand]
    private void ReverseDisposal(AssetDisplayItem? item)
    {
        if (item == null)
        {
            return;
        }

        App.AssetModalsViewModel?.ReverseDisposal(item);
    }

    /// <summary>
    /// Opens the delete asset modal.
    /// </summary>
    [RelayCommand]
    private void OpenDeleteConfirm(AssetDisplayItem? item)
    {
        if (item == null)
        {
            return;
        }

        App.AssetModalsViewModel?.OpenDeleteConfirm(item);
    }

    #endregion
}
