/*
 * Builds the stock levels page in code: a tab strip, a row of stat cards, a paginated inventory
 * table with sortable, resizable headers, a column visibility menu and a filter modal, layered in
 * one root panel. Every control binds by path to its DataContext (SelectedTabIndex,
 * PaginatedItems, ColumnWidths and others), so the view model must expose those names. Text goes
 * through SetLocalized, and language changes are debounced before the view model refreshes its
 * localized strings.
 */
using System;
using ZentaVia.Controls;
using ZentaVia.Controls.DravonexTable;
using ZentaVia.Localization;
using ZentaVia.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace ZentaVia.Views;

/// <summary>
/// Stock levels page code-behind with localization support and DravonexTable.
/// </summary>
public partial class StockLevelsPage : UserControl
{
    public StockLevelsPage()
    {
        InitializeComponent();
        LocalizationManager.Instance.LanguageChanged += OnLanguageChangedDebounced;
        // Unsubscribing on unload stops the singleton manager from keeping a reference to this
        // page.
        Unloaded += (_, _) => LocalizationManager.Instance.LanguageChanged -= OnLanguageChangedDebounced;
    }

    /// <summary>
    /// The debounce key includes this instance's hash code, so separate page instances do not share
    /// one key.
    /// </summary>
    private void OnLanguageChangedDebounced(object? sender, EventArgs e) =>
        LocalizationManager.Instance.Debounce(
            $"stock-lang-{GetHashCode()}",
            TimeSpan.FromMilliseconds(100),
            () =>
            {
                // Nothing is refreshed if the DataContext is not a StockLevelsViewModel.
                if (DataContext is StockLevelsViewModel vm)
                    vm.RefreshLocalizedStrings();
            });

    /// <summary>
    /// The main grid puts the tabs above the content, and the content grid puts the stat cards
    /// above the table; both grids use Auto,* rows.
    /// </summary>
    private void InitializeComponent()
    {
        // Tabs
        var tabControl = new TabControl { Margin = new Thickness(0) };
        tabControl.Classes.Add("page-tabs");
        tabControl.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("SelectedTabIndex"));
        foreach (var key in new[] { "All Items", "Low Stock", "Out of Stock", "Overstock" })
        {
            var tab = new TabItem();
            SetLocalized(tab, TabItem.HeaderProperty, key);
            tabControl.Items.Add(tab);
        }

        var tabsBorder = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = tabControl
        };
        tabsBorder.Bind(Border.BackgroundProperty, tabsBorder.GetResourceObservable("SurfaceBrush"));
        tabsBorder.Bind(Border.BorderBrushProperty, tabsBorder.GetResourceObservable("BorderBrush"));
        Grid.SetRow(tabsBorder, 0);

        // Stat cards
        var statCards = new StatCardsRow { Margin = new Thickness(0, 0, 0, 24) };
        Grid.SetRow(statCards, 0);
        statCards.Children.Add(CreateStatCard("Total Units", "TotalUnits",
            "M21 16.5c0 .38-.21.71-.53.88l-7.9 4.44c-.16.12-.36.18-.57.18-.21 0-.41-.06-.57-.18l-7.9-4.44A.991.991 0 0 1 3 16.5v-9c0-.38.21-.71.53-.88l7.9-4.44c.16-.12.36-.18.57-.18.21 0 .41.06.57.18l7.9 4.44c.32.17.53.5.53.88v9zM12 4.15L6.04 7.5 12 10.85l5.96-3.35L12 4.15zM5 15.91l6 3.38v-6.71L5 9.21v6.7zm14 0v-6.7l-6 3.37v6.71l6-3.38z",
            StatCardColor.Primary));
        statCards.Children.Add(CreateStatCard("In stock", "InStockCount",
            "M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z",
            StatCardColor.Success));
        statCards.Children.Add(CreateStatCard("Low Stock", "LowStockCount",
            "M1 21h22L12 2 1 21zm12-3h-2v-2h2v2zm0-4h-2v-4h2v4z",
            StatCardColor.Warning));
        statCards.Children.Add(CreateStatCard("Out of Stock", "OutOfStockCount",
            "M12 2C6.47 2 2 6.47 2 12s4.47 10 10 10 10-4.47 10-10S17.53 2 12 2zm5 13.59L15.59 17 12 13.41 8.41 17 7 15.59 10.59 12 7 8.41 8.41 7 12 10.59 15.59 7 17 8.41 13.41 12 17 15.59z",
            StatCardColor.Danger));
        statCards.Children.Add(CreateStatCard("Overstock", "OverstockCount",
            "M20 2H4c-1 0-2 1-2 2v3.01c0 .72.43 1.34 1 1.69V20c0 1.1 1.1 2 2 2h14c.9 0 2-.9 2-2V8.7c.57-.35 1-.97 1-1.69V5c0-1-1-2-2-2zm-5 12H9v-2h6v2zm5-7H4V5h16v2z",
            StatCardColor.Info));

        // Inventory table
        var table = new DravonexTable();
        Grid.SetRow(table, 1);
        SetLocalized(table, DravonexTable.TitleProperty, "Inventory");
        table.Bind(DravonexTable.ItemsSourceProperty, new Binding("PaginatedItems"));
        table.Bind(DravonexTable.SearchQueryProperty, new Binding("SearchQuery") { Mode = BindingMode.TwoWay });
        SetLocalized(table, DravonexTable.SearchPlaceholderProperty, "Search inventory...");
        table.Bind(DravonexTable.FilterCommandProperty, new Binding("OpenFilterModalCommand"));
        table.Bind(DravonexTable.FilterCountProperty, new Binding("ActiveFilterCount"));
        table.Bind(DravonexTable.ClearFiltersCommandProperty, new Binding("ClearFiltersCommand"));
        table.Bind(DravonexTable.AddCommandProperty, new Binding("OpenAddModalCommand"));
        SetLocalized(table, DravonexTable.AddButtonTextProperty, "Add Item");
        SetLocalized(table, DravonexTable.AddButtonTooltipProperty, "Add Item");
        table.Bind(DravonexTable.ColumnWidthsManagerProperty, new Binding("ColumnWidths"));
        table.Bind(DravonexTable.CurrentPageProperty, new Binding("CurrentPage") { Mode = BindingMode.TwoWay });
        table.Bind(DravonexTable.TotalPagesProperty, new Binding("TotalPages"));
        table.Bind(DravonexTable.PageSizeProperty, new Binding("PageSize") { Mode = BindingMode.TwoWay });
        table.Bind(DravonexTable.PaginationTextProperty, new Binding("PaginationText"));
        table.Bind(DravonexTable.GoToPageCommandProperty, new Binding("GoToPageCommand"));
        table.Bind(DravonexTable.GoToPreviousPageCommandProperty, new Binding("GoToPreviousPageCommand"));
        table.Bind(DravonexTable.GoToNextPageCommandProperty, new Binding("GoToNextPageCommand"));
        table.Bind(DravonexTable.ToggleColumnMenuCommandProperty, new Binding("ToggleColumnMenuCommand"));
        table.EmptyIcon = "M22 18V3H2v15H0v2h24v-2h-2zm-2-1H4V5h16v12zM6 15h2v-5H6v5zm4 0h2V8h-2v7zm4 0h2v-3h-2v3z";
        table.Bind(DravonexTable.EmptyTitleProperty, new Binding("EmptyStateTitle"));
        table.Bind(DravonexTable.EmptyMessageProperty, new Binding("EmptyStateMessage"));
        table.Bind(DravonexTable.ShowEmptyAddButtonProperty, new Binding("ShowEmptyAddButton"));

        // Table headers
        var headers = new StackPanel { Orientation = Orientation.Horizontal };
        headers.Children.Add(CreateHeader("Product", "Product", "ColumnWidths.ProductColumn", "ShowProductColumn"));
        headers.Children.Add(CreateHeader("SKU", "Sku", "ColumnWidths.SkuColumn", "ShowSkuColumn"));
        headers.Children.Add(CreateHeader("Category", "Category", "ColumnWidths.CategoryColumn", "ShowCategoryColumn"));
        headers.Children.Add(CreateHeader("Location", "Location", "ColumnWidths.LocationColumn", "ShowLocationColumn"));
        headers.Children.Add(CreateHeader("In stock", "InStock", "ColumnWidths.InStockColumn", "ShowInStockColumn"));
        headers.Children.Add(CreateHeader("Reserved", "Reserved", "ColumnWidths.ReservedColumn", "ShowReservedColumn"));
        headers.Children.Add(CreateHeader("Available", "Available", "ColumnWidths.AvailableColumn", "ShowAvailableColumn"));
        headers.Children.Add(CreateHeader("Reorder Point", "ReorderPoint", "ColumnWidths.ReorderPointColumn", "ShowReorderPointColumn"));
        headers.Children.Add(CreateHeader("Status", "Status", "ColumnWidths.StatusColumn", "ShowStatusColumn"));

        var actionsHeader = new DravonexTableHeader
        {
            ColumnName = "Actions",
            IsSortable = false,
            IsResizable = false,
            ShowSeparator = false
        };
        SetLocalized(actionsHeader, DravonexTableHeader.HeaderProperty, "Actions");
        actionsHeader.Bind(DravonexTableHeader.ColumnWidthProperty, new Binding("ColumnWidths.ActionsColumn"));
        headers.Children.Add(actionsHeader);
        table.HeaderContent = headers;

        // Table rows
        var rows = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<StockLevelDisplayItem>((_, _) => CreateLocationRow())
        };
        rows.Classes.Add("table-rows");
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("PaginatedItems"));
        table.RowsContent = rows;

        var contentGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Margin = new Thickness(24)
        };
        Grid.SetRow(contentGrid, 1);
        contentGrid.Children.Add(statCards);
        contentGrid.Children.Add(table);

        var mainGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        mainGrid.Children.Add(tabsBorder);
        mainGrid.Children.Add(contentGrid);

        // Column visibility menu
        var columnMenu = new ColumnVisibilityMenu();
        columnMenu.Bind(ColumnVisibilityMenu.IsOpenProperty, new Binding("IsColumnMenuOpen"));
        columnMenu.Bind(ColumnVisibilityMenu.MenuXProperty, new Binding("ColumnWidths.ColumnMenuX"));
        columnMenu.Bind(ColumnVisibilityMenu.MenuYProperty, new Binding("ColumnWidths.ColumnMenuY"));
        columnMenu.Bind(ColumnVisibilityMenu.CloseCommandProperty, new Binding("CloseColumnMenuCommand"));
        columnMenu.Bind(ColumnVisibilityMenu.ResetCommandProperty, new Binding("ResetColumnVisibilityCommand"));

        var columnToggles = new StackPanel { Spacing = 4 };
        columnToggles.Children.Add(CreateColumnToggle("Product", "ShowProductColumn"));
        columnToggles.Children.Add(CreateColumnToggle("SKU", "ShowSkuColumn"));
        columnToggles.Children.Add(CreateColumnToggle("Category", "ShowCategoryColumn"));
        columnToggles.Children.Add(CreateColumnToggle("Location", "ShowLocationColumn"));
        columnToggles.Children.Add(CreateColumnToggle("In stock", "ShowInStockColumn"));
        columnToggles.Children.Add(CreateColumnToggle("Reserved", "ShowReservedColumn"));
        columnToggles.Children.Add(CreateColumnToggle("Available", "ShowAvailableColumn"));
        columnToggles.Children.Add(CreateColumnToggle("Reorder Point", "ShowReorderPointColumn"));
        columnToggles.Children.Add(CreateColumnToggle("Status", "ShowStatusColumn"));
        columnMenu.ColumnsContent = columnToggles;

        var root = new Panel();
        root.Children.Add(mainGrid);
        root.Children.Add(columnMenu);
        root.Children.Add(new Modals.StockLevelsFilterModal());
        Content = root;
    }

    private static StatCard CreateStatCard(string labelKey, string valuePath, string iconPath, StatCardColor color)
    {
        var card = new StatCard
        {
            Icon = Geometry.Parse(iconPath),
            IconColor = color
        };
        SetLocalized(card, StatCard.LabelProperty, labelKey);
        card.Bind(StatCard.ValueProperty, new Binding(valuePath));
        return card;
    }

    private static DravonexTableHeader CreateHeader(string headerKey, string columnName, string widthPath, string visibilityPath)
    {
        // The column name doubles as the sort key, so sorting by "Sku" sends "Sku" through
        // SortCommand.
        var header = new DravonexTableHeader
        {
            ColumnName = columnName,
            SortProperty = columnName
        };
        SetLocalized(header, DravonexTableHeader.HeaderProperty, headerKey);
        header.Bind(DravonexTableHeader.ColumnWidthProperty, new Binding(widthPath));
        header.Bind(DravonexTableHeader.IsColumnVisibleProperty, new Binding(visibilityPath));
        header.Bind(DravonexTableHeader.SortColumnProperty, new Binding("SortColumn"));
        header.Bind(DravonexTableHeader.SortDirectionProperty, new Binding("SortDirection"));
        header.Bind(DravonexTableHeader.SortCommandProperty, new Binding("SortCommand"));
        header.Bind(DravonexTableHeader.ColumnWidthsProperty, new Binding("ColumnWidths"));
        return header;
    }

    private static CheckBox CreateColumnToggle(string contentKey, string visibilityPath)
    {
        var checkBox = new CheckBox();
        checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding(visibilityPath));
        SetLocalized(checkBox, ContentControl.ContentProperty, contentKey);
        checkBox.Classes.Add("column-toggle");
        return checkBox;
    }

    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // The extension is evaluated with a null service provider; a binding result stays bound so
        // it can update, while any other value is set once.
        var value = new LocExtension(key).ProvideValue(null!);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
