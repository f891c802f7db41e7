/*
 * Builds the stock adjustments page in code rather than markup. A tab bar and a body are stacked
 * in a two-row grid, and a column visibility menu is overlaid on that grid in one panel. Nearly
 * every control property is bound by path to the page's data context, or set through a
 * localization key. Column headers and menu checkboxes share the same Show…Column paths, so
 * toggling a checkbox changes the matching header's visibility. All column widths and the menu
 * position are read from one object under StockAdjustmentColumnWidths.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using ZentaVia.Controls;
using ZentaVia.Controls.DravonexTable;
using ZentaVia.Localization;
using ZentaVia.ViewModels;

namespace ZentaVia.Views;

public partial class StockAdjustmentsPage : UserControl
{
    /// <summary>
    /// SVG-style path data, parsed with Geometry.Parse for the first stat card and also used as the
    /// table's empty-state icon.
    /// </summary>
    private const string AdjustmentsIcon = "M3 17v2h6v-2H3zM3 5v2h10V5H3zm10 16v-2h8v-2h-8v-2h-2v6h2zM7 9v2H3v2h4v2h2V9H7zm14 4v-2H11v2h10zm-6-4h2V7h4V5h-4V3h-2v6z";
    /// <summary>
    /// Binding path of the object holding column widths; sub-paths such as ".Date" and
    /// ".ColumnMenuX" are appended to it.
    /// </summary>
    private const string ColumnWidthsPath = "StockAdjustmentColumnWidths";

    /// <summary>
    /// Both children go into a plain Panel, which overlays them. The menu is added after the grid,
    /// so it draws above the tabs and table instead of taking a grid row.
    /// </summary>
    private void InitializeComponent()
    {
        var root = new Panel();

        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        layout.Children.Add(CreateTabBar());
        layout.Children.Add(CreateBody());
        root.Children.Add(layout);

        root.Children.Add(CreateColumnMenu());

        Content = root;
    }

    /// <summary>
    /// The tab order fixes the index mapping: SelectedStatusIndex 0 is All, 1 Added, 2 Removed and
    /// 3 Set. Reordering the keys changes what each index means.
    /// </summary>
    private static Border CreateTabBar()
    {
        var tabs = new TabControl();
        // Uses the property's default binding mode, because no mode is passed.
        BindTo(tabs, SelectingItemsControl.SelectedIndexProperty, "SelectedStatusIndex");
        tabs.Margin = new Thickness(0);
        tabs.Classes.Add("page-tabs");
        foreach (var key in new[] { "All", "Added", "Removed", "Set" })
        {
            var tab = new TabItem();
            SetLocalized(tab, HeaderedContentControl.HeaderProperty, key);
            tabs.Items.Add(tab);
        }

        var border = new Border();
        Grid.SetRow(border, 0);
        // Brushes are bound to resource observables rather than looked up once, so they update if
        // the resource values change.
        border.Bind(Border.BackgroundProperty, border.GetResourceObservable("SurfaceBrush"));
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("BorderBrush"));
        // Only the bottom edge gets a line, which separates the tabs from the body.
        border.BorderThickness = new Thickness(0, 0, 0, 1);
        border.Child = tabs;
        return border;
    }

    /// <summary>
    /// Placed in row 1 of the outer grid, under the tab bar. Its own Auto row holds the stat cards
    /// and its star row holds the table.
    /// </summary>
    private Grid CreateBody()
    {
        var body = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Margin = new Thickness(24)
        };
        Grid.SetRow(body, 1);

        var statCards = new StatCardsRow { Margin = new Thickness(0, 0, 0, 24) };
        Grid.SetRow(statCards, 0);
        // The first argument is a localization key for the label and the second is the binding
        // path of the value. For example, the card for added items shows the value bound to
        // StatTotalAdded.
        statCards.Children.Add(CreateStatCard("Total Adjustments", "StatTotalAdjustments", AdjustmentsIcon, StatCardColor.Primary));
        statCards.Children.Add(CreateStatCard("Items Added", "StatTotalAdded", "M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z", StatCardColor.Success));
        statCards.Children.Add(CreateStatCard("Items Removed", "StatTotalRemoved", "M19 13H5v-2h14v2z", StatCardColor.Danger));
        statCards.Children.Add(CreateStatCard("Net Change", "StatNetChange", "M16 6l2.29 2.29-4.88 4.88-4-4L2 16.59 3.41 18l6-6 4 4 6.3-6.29L22 12V6z", StatCardColor.Warning));
        body.Children.Add(statCards);

        body.Children.Add(CreateTable());
        return body;
    }

    /// <summary>
    /// Search text, current page and page size are bound TwoWay, so edits in the table flow back to
    /// the data context. The other bindings only feed the table.
    /// </summary>
    private DravonexTable CreateTable()
    {
        var table = new DravonexTable();
        Grid.SetRow(table, 1);
        SetLocalized(table, DravonexTable.TitleProperty, "Stock Adjustments");
        BindTo(table, DravonexTable.ItemsSourceProperty, "Adjustments");
        BindTo(table, DravonexTable.SearchQueryProperty, "TableSearch", BindingMode.TwoWay);
        SetLocalized(table, DravonexTable.SearchPlaceholderProperty, "Search adjustments...");
        BindTo(table, DravonexTable.FilterCommandProperty, "FilterStockAdjustmentsCommand");
        BindTo(table, DravonexTable.FilterCountProperty, "TableActiveFilterCount");
        BindTo(table, DravonexTable.ClearFiltersCommandProperty, "ClearAllStockAdjustmentFiltersCommand");
        BindTo(table, DravonexTable.AddCommandProperty, "AddStockAdjustmentCommand");
        SetLocalized(table, DravonexTable.AddButtonTextProperty, "New Adjustment");
        SetLocalized(table, DravonexTable.AddButtonTooltipProperty, "New Adjustment");
        // Passes the whole widths object; the headers below bind their own entries inside it.
        BindTo(table, DravonexTable.ColumnWidthsManagerProperty, ColumnWidthsPath);
        BindTo(table, DravonexTable.CurrentPageProperty, "CurrentPage", BindingMode.TwoWay);
        BindTo(table, DravonexTable.TotalPagesProperty, "TotalPages");
        BindTo(table, DravonexTable.PageSizeProperty, "PageSize", BindingMode.TwoWay);
        BindTo(table, DravonexTable.PaginationTextProperty, "PaginationText");
        BindTo(table, DravonexTable.GoToPageCommandProperty, "GoToPageCommand");
        BindTo(table, DravonexTable.GoToPreviousPageCommandProperty, "GoToPreviousPageCommand");
        BindTo(table, DravonexTable.GoToNextPageCommandProperty, "GoToNextPageCommand");
        BindTo(table, DravonexTable.ToggleColumnMenuCommandProperty, "ToggleColumnMenuCommand");
        table.EmptyIcon = AdjustmentsIcon;
        SetLocalized(table, DravonexTable.EmptyTitleProperty, "No adjustments found");
        SetLocalized(table, DravonexTable.EmptyMessageProperty, "Stock adjustments will appear here when you add, remove, or set inventory quantities.");

        var headers = new StackPanel { Orientation = Orientation.Horizontal };
        // The arguments are the header text key, the column and sort name, the width entry and the
        // visibility path. For example, "Before" shows that label, sorts by "Previous", takes its
        // width from StockAdjustmentColumnWidths.Previous and shows while ShowPreviousColumn is
        // true.
        headers.Children.Add(CreateColumnHeader("Date", "Date", "Date", "ShowDateColumn"));
        headers.Children.Add(CreateColumnHeader("Reference", "Reference", "Reference", "ShowReferenceColumn"));
        headers.Children.Add(CreateColumnHeader("Product", "Product", "Product", "ShowProductColumn"));
        headers.Children.Add(CreateColumnHeader("Location", "Location", "Location", "ShowLocationColumn"));
        headers.Children.Add(CreateColumnHeader("Adjustment", "Quantity", "Adjustment", "ShowAdjustmentColumn"));
        headers.Children.Add(CreateColumnHeader("Before", "Previous", "Previous", "ShowPreviousColumn"));
        headers.Children.Add(CreateColumnHeader("After", "New", "New", "ShowNewColumn"));
        headers.Children.Add(CreateColumnHeader("Reason", "Reason", "Reason", "ShowReasonColumn"));

        // The actions column is built separately. It has no visibility binding and cannot be
        // sorted or resized, so it stays at the width in the widths object's Actions entry.
        var actionsHeader = new DravonexTableHeader();
        SetLocalized(actionsHeader, DravonexTableHeader.HeaderProperty, "Actions");
        actionsHeader.ColumnName = "Actions";
        BindTo(actionsHeader, DravonexTableHeader.ColumnWidthProperty, ColumnWidthsPath + ".Actions");
        actionsHeader.IsSortable = false;
        actionsHeader.IsResizable = false;
        actionsHeader.ShowSeparator = false;
        headers.Children.Add(actionsHeader);

        table.HeaderContent = headers;

        var rows = new ItemsControl();
        rows.Classes.Add("table-rows");
        // Rows bind the same Adjustments path as the table's ItemsSource, so both follow the same
        // collection.
        BindTo(rows, ItemsControl.ItemsSourceProperty, "Adjustments");
        // The template ignores both callback arguments and calls BuildAdjustmentRow for each item.
        rows.ItemTemplate = new FuncDataTemplate<StockAdjustmentDisplayItem>((_, _) => BuildAdjustmentRow(null!));
        table.RowsContent = rows;

        return table;
    }

    private static ColumnVisibilityMenu CreateColumnMenu()
    {
        var menu = new ColumnVisibilityMenu();
        BindTo(menu, ColumnVisibilityMenu.IsOpenProperty, "IsColumnMenuOpen");
        // The menu's position comes from the widths object, not from the page's data context
        // directly.
        BindTo(menu, ColumnVisibilityMenu.MenuXProperty, ColumnWidthsPath + ".ColumnMenuX");
        BindTo(menu, ColumnVisibilityMenu.MenuYProperty, ColumnWidthsPath + ".ColumnMenuY");
        BindTo(menu, ColumnVisibilityMenu.CloseCommandProperty, "CloseColumnMenuCommand");
        BindTo(menu, ColumnVisibilityMenu.ResetCommandProperty, "ResetColumnVisibilityCommand");

        var toggles = new StackPanel { Spacing = 4 };
        // Each toggle binds the same path as the matching header in CreateTable. If a new column
        // is added in one place, it needs the same path in the other.
        toggles.Children.Add(CreateColumnToggle("Date", "ShowDateColumn"));
        toggles.Children.Add(CreateColumnToggle("Reference", "ShowReferenceColumn"));
        toggles.Children.Add(CreateColumnToggle("Product", "ShowProductColumn"));
        toggles.Children.Add(CreateColumnToggle("Location", "ShowLocationColumn"));
        toggles.Children.Add(CreateColumnToggle("Adjustment", "ShowAdjustmentColumn"));
        toggles.Children.Add(CreateColumnToggle("Before", "ShowPreviousColumn"));
        toggles.Children.Add(CreateColumnToggle("After", "ShowNewColumn"));
        toggles.Children.Add(CreateColumnToggle("Reason", "ShowReasonColumn"));
        menu.ColumnsContent = toggles;

        return menu;
    }

    private static StatCard CreateStatCard(string labelKey, string valuePath, string icon, StatCardColor color)
    {
        var card = new StatCard();
        SetLocalized(card, StatCard.LabelProperty, labelKey);
        BindTo(card, StatCard.ValueProperty, valuePath);
        // The icon string is parsed again on every call.
        card.Icon = Geometry.Parse(icon);
        card.IconColor = color;
        return card;
    }

    /// <summary>
    /// The column name also serves as the sort key. Each header receives the current sort column
    /// and direction, and the shared SortCommand, so it can show and change the sort state.
    /// </summary>
    private static DravonexTableHeader CreateColumnHeader(string headerKey, string columnName, string widthProperty, string visibilityPath)
    {
        var header = new DravonexTableHeader();
        SetLocalized(header, DravonexTableHeader.HeaderProperty, headerKey);
        header.ColumnName = columnName;
        header.SortProperty = columnName;
        BindTo(header, DravonexTableHeader.ColumnWidthProperty, ColumnWidthsPath + "." + widthProperty);
        BindTo(header, DravonexTableHeader.IsColumnVisibleProperty, visibilityPath);
        BindTo(header, DravonexTableHeader.SortColumnProperty, "SortColumn");
        BindTo(header, DravonexTableHeader.SortDirectionProperty, "SortDirection");
        BindTo(header, DravonexTableHeader.SortCommandProperty, "SortCommand");
        BindTo(header, DravonexTableHeader.ColumnWidthsProperty, ColumnWidthsPath);
        return header;
    }

    private static CheckBox CreateColumnToggle(string labelKey, string visibilityPath)
    {
        var toggle = new CheckBox();
        BindTo(toggle, ToggleButton.IsCheckedProperty, visibilityPath);
        SetLocalized(toggle, ContentControl.ContentProperty, labelKey);
        toggle.Classes.Add("column-toggle");
        return toggle;
    }

    /// <summary>
    /// With no source set, the path resolves against the control's data context.
    /// BindingMode.Default leaves the mode to the property's own default.
    /// </summary>
    private static void BindTo(AvaloniaObject target, AvaloniaProperty property, string path, BindingMode mode = BindingMode.Default)
    {
        target.Bind(property, new Binding(path) { Mode = mode });
    }

    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // ProvideValue is called with a null service provider.
        var value = new LocExtension(key).ProvideValue(null!);
        // When the key yields a binding, the property follows it. Any other value is set once and
        // does not change later.
        if (value is BindingBase binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }
}
