/*
 * Lists the company's products as row objects and shows a searched, sorted and paged slice of
 * them. LoadProducts builds _allProducts from the company data and then runs FilterProducts.
 * FilterProducts is the one path into the shown Products, and it also runs after a sort or page
 * change or a debounced search. Adds, edits and deletes go to the shared ProductModalsViewModel,
 * whose ProductsChanged makes this page reload until Cleanup detaches the handler.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Controls.ColumnWidths;
using ZentaVia.Helpers;
using ZentaVia.Services;
using ZentaVia.Utilities;

namespace ZentaVia.ViewModels;

/// <summary>One row of the Products table.</summary>
public partial class ProductViewModel : ObservableObject
{
    /// <summary>
    /// Selection is the one value that can change, so it is observable; the rest is fixed when
    /// LoadProducts builds the row.
    /// </summary>
    [ObservableProperty] private bool _isSelected;

    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Sku { get; init; } = "";
    public string ItemType { get; init; } = "";
    public string? CategoryName { get; init; }
    public string SupplierName { get; init; } = "";
    public bool IsHighlighted { get; init; }
}

/// <summary>
/// The Products page: the product table with search, sort, paging and column choice. The add/edit form and delete
/// are owned by <see cref="ProductModalsViewModel"/>; this page reloads on its changes.
/// </summary>
public partial class ProductsPageViewModel : SortablePageViewModelBase
{
    public ProductsTableColumnWidths ColumnWidths => App.ProductsColumnWidths;

    public SelectionState SelectionState { get; } = new();

    protected override ColumnVisibilityDefaults ColumnVisibility => ColumnDefaults;

    protected override void OnSortOrPageChanged() => FilterProducts();

    private static readonly ColumnVisibilityDefaults ColumnDefaults = new("Products", new Dictionary<string, bool>
    {
        ["Name"] = true,
        ["Type"] = true,
        ["Category"] = true,
        ["Supplier"] = true,
    });

    /// <summary>
    /// Each column's starting visibility is read through ColumnDefaults; as a static field it is
    /// set before these instance initializers run.
    /// </summary>
    [ObservableProperty] private bool _showNameColumn = ColumnDefaults.Load("Name");
    [ObservableProperty] private bool _showTypeColumn = ColumnDefaults.Load("Type");
    [ObservableProperty] private bool _showCategoryColumn = ColumnDefaults.Load("Category");
    [ObservableProperty] private bool _showSupplierColumn = ColumnDefaults.Load("Supplier");
    [ObservableProperty] private string? _searchQuery;

    public BatchObservableCollection<ProductViewModel> Products { get; } = new();

    /// <summary>
    /// Every product as a row; Products holds only the current page after search and sort.
    /// </summary>
    private readonly List<ProductViewModel> _allProducts = [];

    public ProductsPageViewModel()
    {
        LoadProducts();
        App.ProductModalsViewModel.ProductsChanged += OnProductsChanged;
    }

    public override void Cleanup()
    {
        base.Cleanup();
        // The modal view model is shared by the app, so without this the page would go on
        // reloading on product changes after it is gone.
        App.ProductModalsViewModel.ProductsChanged -= OnProductsChanged;
    }

    private void OnProductsChanged(object? sender, EventArgs e) => LoadProducts();

    private void LoadProducts()
    {
        _allProducts.Clear();
        var data = App.CompanyManager.CompanyData;
        foreach (var product in data?.Products ?? [])
        {
            _allProducts.Add(new ProductViewModel
            {
                Id = product.Id, Name = product.Name, Sku = product.Sku, ItemType = product.ItemType,
                CategoryName = data!.Categories.FirstOrDefault(c => c.Id == product.CategoryId)?.Name,
                SupplierName = data.Suppliers.FirstOrDefault(s => s.Id == product.SupplierId)?.Name ?? "-"
            });
        }
        FilterProducts();
    }

    private void FilterProducts()
    {
        var results = _allProducts.ToList();
        // Search matches name, SKU, category or supplier, the dictionary maps column names to sort
        // keys, and the name is passed last.
        results = SearchAndSort(results, SearchQuery, p => new[] { p.Name, p.Sku, p.CategoryName ?? "", p.SupplierName }, SortColumn, SortDirection, new Dictionary<string, Func<ProductViewModel, object?>>
            {
                ["Name"] = p => p.Name,
                ["Type"] = p => p.ItemType,
                ["Category"] = p => p.CategoryName,
                ["Supplier"] = p => p.SupplierName,
            }, p => p.Name);
        Products.ReplaceAll(Paginate(results, "product"));
    }

    partial void OnSearchQueryChanged(string? value) => DebounceSearch(() =>
    {
        // A new search restarts at page 1, so the current page is not past the end of fewer
        // results.
        CurrentPage = 1;
        FilterProducts();
    });

    [RelayCommand]
    private void OpenAddModal() => App.ProductModalsViewModel.OpenAddModal();

    [RelayCommand]
    private void OpenEditModal(ProductViewModel? item)
    {
        if (item != null)
            App.ProductModalsViewModel.OpenEditModal(item.Id);
    }

    [RelayCommand]
    private async Task OpenDeleteConfirm(ProductViewModel? item)
    {
        if (item != null)
            await App.ProductModalsViewModel.DeleteAsync(item.Id);
    }
}
