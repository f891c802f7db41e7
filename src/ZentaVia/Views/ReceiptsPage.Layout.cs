/*
 * Builds the receipts page's whole visual tree in code: page-scoped styles first, then a root
 * Panel that layers a content grid (stat cards, selection bar, receipts table) under a column
 * visibility menu and a drag-and-drop overlay. Almost every control is bound through
 * ReflectionBinding string paths that resolve at runtime against the inherited DataContext, so a
 * misspelled path is not caught at compile time. CreateDynamicResource and SetLocalized run markup
 * extensions from code by handing them a MarkupContext, which acts as both the service provider
 * and the provide-value target. BuildLayout assigns Content, so nothing appears on the page until
 * it has run.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using ZentaVia.Controls;
using ZentaVia.Controls.DravonexTable;
using ZentaVia.Localization;

namespace ZentaVia.Views;

/// <summary>
/// Receipts archive page with selection mode and drag-drop AI scanning.
/// Uses the full-height table layout so the receipts table fills the window.
/// </summary>
public partial class ReceiptsPage : UserControl
{
    /// <summary>
    /// Icon strings are path markup. Each use parses them afresh with Geometry.Parse, through
    /// CreateIcon or CreateStatCard. ReceiptIconData is also handed to the table's EmptyIcon as a
    /// raw string.
    /// </summary>
    private const string ReceiptIconData = "M18 17H6v-2h12v2zm0-4H6v-2h12v2zm0-4H6V7h12v2zM3 22l1.5-1.5L6 22l1.5-1.5L9 22l1.5-1.5L12 22l1.5-1.5L15 22l1.5-1.5L18 22l1.5-1.5L21 22V2l-1.5 1.5L18 2l-1.5 1.5L15 2l-1.5 1.5L12 2l-1.5 1.5L9 2 7.5 3.5 6 2 4.5 3.5 3 2v20z";
    private const string ExpenseIconData = "M20 12l-1.41-1.41L13 16.17V4h-2v12.17l-5.58-5.59L4 12l8 8 8-8z";
    private const string RevenueIconData = "M4 12l1.41 1.41L11 7.83V20h2V7.83l5.58 5.59L20 12l-8-8-8 8z";
    private const string ScannedIconData = "M14 2H6c-1.1 0-2 .9-2 2v16c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V8l-6-6zm4 18H6V4h7v5h5v11zm-9.18-6.95L7.4 14.46 10.94 18l5.66-5.66-1.41-1.41-4.24 4.24-2.13-2.12z";
    private const string CloseIconData = "M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z";
    private const string CheckIconData = "M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z";
    private const string ExportIconData = "M19 9h-4V3H9v6H5l7 7 7-7zM5 18v2h14v-2H5z";
    private const string DeleteIconData = "M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z";
    private const string GridViewIconData = "M4 11h5V5H4v6zm0 7h5v-6H4v6zm6 0h5v-6h-5v6zm6 0h5v-6h-5v6zm-6-7h5V5h-5v6zm6-6v6h5V5h-5z";
    private const string ListViewIconData = "M3 13h2v-2H3v2zm0 4h2v-2H3v2zm0-8h2V7H3v2zm4 4h14v-2H7v2zm0 4h14v-2H7v2zM7 7v2h14V7H7z";
    private const string UploadIconData = "M19.35 10.04C18.67 6.59 15.64 4 12 4 9.11 4 6.6 5.64 5.35 8.04 2.34 8.36 0 10.91 0 14c0 3.31 2.69 6 6 6h13c2.76 0 5-2.24 5-5 0-2.64-2.05-4.78-4.65-4.96zM14 13v4h-4v-4H7l5-5 5 5h-3z";

    private void BuildLayout()
    {
        // Avalonia routes drag-and-drop events only to controls with AllowDrop set, so this is
        // what lets the page receive receipts dropped anywhere on it.
        DragDrop.SetAllowDrop(this, true);

        // Styles go into this page's own Styles collection, so they match only inside this page's
        // tree. Resource-backed setters keep the colours following theme changes.
        var selectedCardStyle = new Style(x => x.OfType<Border>().Class("receipt-card").Class("selected"));
        selectedCardStyle.Add(CreateResourceSetter(Border.BorderBrushProperty, "PrimaryBrush"));
        Styles.Add(selectedCardStyle);

        // The base row background is Transparent rather than unset. This makes the whole row area
        // hit-testable and gives the selected style something to override.
        Styles.Add(new Style(x => x.OfType<Border>().Class("receipt-row")) { Setters = { new Setter(Border.BackgroundProperty, Brushes.Transparent) } });
        // Added after the base row style, so when a row carries both classes this later style's
        // background takes effect.
        var selectedRowStyle = new Style(x => x.OfType<Border>().Class("receipt-row").Class("selected"));
        selectedRowStyle.Add(CreateResourceSetter(Border.BackgroundProperty, "PrimaryLightBrush"));
        Styles.Add(selectedRowStyle);

        var selectionBarStyle = new Style(x => x.OfType<Border>().Class("selection-mode"));
        selectionBarStyle.Add(CreateResourceSetter(Border.BackgroundProperty, "SurfaceAltBrush"));
        selectionBarStyle.Add(CreateResourceSetter(Border.BorderBrushProperty, "PrimaryBrush"));
        // Only the left edge gets thickness: a 3px accent stripe in PrimaryBrush, with no border
        // on the other sides.
        selectionBarStyle.Add(new Setter(Border.BorderThicknessProperty, new Thickness(3, 0, 0, 0)));
        Styles.Add(selectionBarStyle);

        // Recolours PathIcons inside icon-button buttons within the selection bar to
        // TextPrimaryBrush against the bar's SurfaceAltBrush. In the bar built here, the exit
        // button is the only icon-button.
        var selectionIconStyle = new Style(x => x.OfType<Border>().Class("selection-mode")
            .Descendant().OfType<Button>().Class("icon-button")
            .Descendant().OfType<PathIcon>());
        selectionIconStyle.Add(CreateResourceSetter(TemplatedControl.ForegroundProperty, "TextPrimaryBrush"));
        Styles.Add(selectionIconStyle);

        // Template() crosses into the button's control template to reach the presenter named
        // PART_ContentPresenter while the :pointerover pseudo-class is active. If the button
        // template names its presenter differently, this hover style matches nothing.
        var selectionIconHoverStyle = new Style(x => x.OfType<Border>().Class("selection-mode")
            .Descendant().OfType<Button>().Class("icon-button").Class(":pointerover")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"));
        selectionIconHoverStyle.Add(CreateResourceSetter(ContentPresenter.BackgroundProperty, "PrimaryHoverLightBrush"));
        Styles.Add(selectionIconHoverStyle);

        // A Panel stacks its children in the same space, and later children draw on top. Adding
        // order therefore puts the column menu and the drop overlay above the content.
        var root = new Panel();

        var mainGrid = new Grid { RowDefinitions = new RowDefinitions("*") };

        // Auto,Auto,* gives the stat cards and the selection bar their natural height and the
        // table all remaining height. While the bar is hidden, its Auto row collapses to zero.
        var contentGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*"),
            Margin = new Thickness(24)
        };
        // Each factory places its own result in a content-grid row (cards 0, bar 1, table 2), so
        // the order of these Add calls does not decide the rows.
        Grid.SetRow(contentGrid, 0);
        contentGrid.Children.Add(CreateStatCards());
        contentGrid.Children.Add(CreateSelectionBar());
        contentGrid.Children.Add(CreateReceiptsTable());
        mainGrid.Children.Add(contentGrid);

        root.Children.Add(mainGrid);
        root.Children.Add(CreateColumnMenu());
        root.Children.Add(CreateDropOverlay());

        Content = root;
    }

    private static StatCardsRow CreateStatCards()
    {
        var row = new StatCardsRow { Margin = new Thickness(0, 0, 0, 24) };
        Grid.SetRow(row, 0);
        // The first argument is a localization key for the label. The second is the DataContext
        // property whose value the card shows.
        row.Children.Add(CreateStatCard("Total Receipts", "TotalReceipts", ReceiptIconData, StatCardColor.Primary));
        row.Children.Add(CreateStatCard("Expense Receipts", "ExpenseReceipts", ExpenseIconData, StatCardColor.Danger));
        row.Children.Add(CreateStatCard("Revenue Receipts", "RevenueReceipts", RevenueIconData, StatCardColor.Success));
        row.Children.Add(CreateStatCard("AI Scanned", "AiScannedReceipts", ScannedIconData, StatCardColor.Info));
        return row;
    }

    /// <summary>
    /// The label goes through SetLocalized, so it may update on language change. The value is a
    /// plain reflection binding, and the icon is parsed once per card.
    /// </summary>
    private static StatCard CreateStatCard(string label, string valuePath, string iconData, StatCardColor color)
    {
        var card = new StatCard();
        SetLocalized(card, StatCard.LabelProperty, new LocExtension(label));
        card.Bind(StatCard.ValueProperty, new ReflectionBinding(valuePath));
        card.Icon = Geometry.Parse(iconData);
        card.IconColor = color;
        return card;
    }

    /// <summary>
    /// The bar is shown only while IsSelectionMode is true. Its selection-mode class picks up the
    /// background, left-accent and icon styles registered in BuildLayout.
    /// </summary>
    private static Border CreateSelectionBar()
    {
        var bar = new Border();
        Grid.SetRow(bar, 1);
        bar.Classes.Add("selection-mode");
        bar.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsSelectionMode"));
        bar.CornerRadius = new CornerRadius(8);
        bar.Padding = new Thickness(16, 10);
        bar.Margin = new Thickness(0, 0, 0, 12);

        // Auto,*,Auto puts the exit/count group at the left and the action buttons at the right,
        // with the star column taking the space between them.
        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

        var left = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(left, 0);

        var exitButton = new Button();
        exitButton.Classes.Add("icon-button");
        exitButton.Bind(Button.CommandProperty, new ReflectionBinding("ExitSelectionModeCommand"));
        SetLocalized(exitButton, ToolTip.TipProperty, new LocExtension("Exit Selection"));
        exitButton.Content = CreateIcon(CloseIconData, 14);
        left.Children.Add(exitButton);

        var countText = new TextBlock();
        // StringFormat wraps the count, so SelectedCount 3 displays as "3 selected".
        countText.Bind(TextBlock.TextProperty, new ReflectionBinding("SelectedCount") { StringFormat = "{0} selected" });
        countText.FontSize = 14;
        countText.FontWeight = FontWeight.SemiBold;
        // The resource binding is applied with Bind, so the count's colour follows later changes
        // to PrimaryBrush.
        countText.Bind(TextBlock.ForegroundProperty, CreateDynamicResource(countText, TextBlock.ForegroundProperty, "PrimaryBrush"));
        countText.VerticalAlignment = VerticalAlignment.Center;
        left.Children.Add(countText);

        layout.Children.Add(left);

        var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        Grid.SetColumn(right, 2);
        // Select All passes null for enabledPath, so only its command governs it. Export and
        // Delete bind IsEnabled to HasSelection and are disabled while nothing is selected.
        right.Children.Add(CreateSelectionButton("secondary-button", "SelectAllCommand", null, "Select All", CheckIconData, "Select All"));
        right.Children.Add(CreateSelectionButton("secondary-button", "ExportSelectedCommand", "HasSelection", "Export Selected", ExportIconData, "Export"));
        right.Children.Add(CreateSelectionButton("danger-button", "DeleteSelectedCommand", "HasSelection", "Delete Selected", DeleteIconData, "Delete"));
        layout.Children.Add(right);

        bar.Child = layout;
        return bar;
    }

    /// <summary>
    /// The tooltip and the button text are separate localization keys. styleClass chooses the
    /// button look, and enabledPath is optional.
    /// </summary>
    private static Button CreateSelectionButton(string styleClass, string commandPath, string? enabledPath, string tooltip, string iconData, string text)
    {
        var button = new Button();
        button.Classes.Add(styleClass);
        button.Bind(Button.CommandProperty, new ReflectionBinding(commandPath));
        // With a null path, IsEnabled is left unbound and keeps whatever the button and its
        // command give it.
        if (enabledPath != null)
        {
            button.Bind(InputElement.IsEnabledProperty, new ReflectionBinding(enabledPath));
        }
        SetLocalized(button, ToolTip.TipProperty, new LocExtension(tooltip));

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        content.Children.Add(CreateIcon(iconData, 14));
        var label = new TextBlock();
        SetLocalized(label, TextBlock.TextProperty, new LocExtension(text));
        content.Children.Add(label);

        button.Content = content;
        return button;
    }

    /// <summary>
    /// This is an instance method, not static, because it subscribes this page's OnTableSizeChanged
    /// handler and calls the instance CreateTableRows.
    /// </summary>
    private DravonexTable CreateReceiptsTable()
    {
        var table = new DravonexTable();
        Grid.SetRow(table, 2);
        SetLocalized(table, DravonexTable.TitleProperty, new LocExtension("Receipt Archive"));
        table.Bind(DravonexTable.ItemsSourceProperty, new ReflectionBinding("Receipts"));
        // TwoWay lets text typed in the table's search box flow back into SearchQuery. The
        // default-mode bindings here only carry DataContext values to the table.
        table.Bind(DravonexTable.SearchQueryProperty, new ReflectionBinding("SearchQuery") { Mode = BindingMode.TwoWay });
        SetLocalized(table, DravonexTable.SearchPlaceholderProperty, new LocExtension("Search receipts..."));
        table.Bind(DravonexTable.FilterCommandProperty, new ReflectionBinding("OpenFilterModalCommand"));
        table.Bind(DravonexTable.FilterCountProperty, new ReflectionBinding("FilterCount"));
        table.Bind(DravonexTable.ClearFiltersCommandProperty, new ReflectionBinding("ClearFiltersCommand"));
        table.Bind(DravonexTable.AddCommandProperty, new ReflectionBinding("ScanReceiptCommand"));
        SetLocalized(table, DravonexTable.AddButtonTextProperty, new LocExtension("Scan Receipt"));
        SetLocalized(table, DravonexTable.AddButtonTooltipProperty, new LocExtension("Scan Receipt"));
        // Set directly rather than bound, so the Scan Receipt button is never disabled through
        // this property.
        table.IsAddButtonEnabled = true;
        // Column headers are shown only in list view. Grid view shows cards without a header
        // strip.
        table.Bind(DravonexTable.ShowColumnHeadersProperty, new ReflectionBinding("IsListView"));
        table.Bind(DravonexTable.ColumnWidthsManagerProperty, new ReflectionBinding("ColumnWidths"));
        // CurrentPage and PageSize are TwoWay so the table's pager can change them. TotalPages and
        // PaginationText are read only.
        table.Bind(DravonexTable.CurrentPageProperty, new ReflectionBinding("CurrentPage") { Mode = BindingMode.TwoWay });
        table.Bind(DravonexTable.TotalPagesProperty, new ReflectionBinding("TotalPages"));
        table.Bind(DravonexTable.PageSizeProperty, new ReflectionBinding("PageSize") { Mode = BindingMode.TwoWay });
        table.Bind(DravonexTable.PaginationTextProperty, new ReflectionBinding("PaginationText"));
        table.Bind(DravonexTable.GoToPageCommandProperty, new ReflectionBinding("GoToPageCommand"));
        table.Bind(DravonexTable.GoToPreviousPageCommandProperty, new ReflectionBinding("GoToPreviousPageCommand"));
        table.Bind(DravonexTable.GoToNextPageCommandProperty, new ReflectionBinding("GoToNextPageCommand"));
        table.Bind(DravonexTable.ToggleColumnMenuCommandProperty, new ReflectionBinding("ToggleColumnMenuCommand"));
        table.EmptyIcon = ReceiptIconData;
        SetLocalized(table, DravonexTable.EmptyTitleProperty, new LocExtension("No receipts found"));
        SetLocalized(table, DravonexTable.EmptyMessageProperty, new LocExtension("Receipts from transactions will appear here. You can also scan receipts using AI."));
        // Size changes of the table's grid are routed to OnTableSizeChanged on this page.
        table.TableGridSizeChanged += OnTableSizeChanged;

        // These fill the table's four content slots: usage text beside the header, the view
        // toggles among its buttons, the column headers, and the rows area.
        table.HeaderInfoContent = CreateScanUsageText();
        table.ExtraButtonsContent = CreateViewToggleButtons();
        table.HeaderContent = CreateColumnHeaders();
        table.RowsContent = CreateTableRows();
        return table;
    }

    private static TextBlock CreateScanUsageText()
    {
        var usageText = new TextBlock();
        usageText.Bind(TextBlock.TextProperty, new ReflectionBinding("ScanUsageText"));
        usageText.FontSize = 12;
        usageText.VerticalAlignment = VerticalAlignment.Center;
        usageText.TextAlignment = TextAlignment.Right;
        usageText.Bind(TextBlock.ForegroundProperty, CreateDynamicResource(usageText, TextBlock.ForegroundProperty, "TextSecondaryBrush"));
        SetLocalized(usageText, ToolTip.TipProperty, new LocExtension("AI receipt scans used against this month", "s allowance."));
        // The text is hidden whenever ScanUsageText is null or empty.
        // StringConverters.IsNotNullOrEmpty turns the same path into a bool.
        usageText.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ScanUsageText") { Converter = StringConverters.IsNotNullOrEmpty });
        return usageText;
    }

    private static StackPanel CreateViewToggleButtons()
    {
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        buttons.Children.Add(CreateViewToggleButton("IsGridView", "SwitchToGridViewCommand", "Grid View", GridViewIconData));
        buttons.Children.Add(CreateViewToggleButton("IsListView", "SwitchToListViewCommand", "List view", ListViewIconData));
        return buttons;
    }

    /// <summary>
    /// BindClass adds the selected class while the bound flag is true and removes it when false.
    /// The active view's toggle therefore stays highlighted.
    /// </summary>
    private static Button CreateViewToggleButton(string selectedPath, string commandPath, string tooltip, string iconData)
    {
        var button = new Button();
        button.Classes.Add("view-toggle-button");
        button.BindClass("selected", new ReflectionBinding(selectedPath), null);
        button.Bind(Button.CommandProperty, new ReflectionBinding(commandPath));
        SetLocalized(button, ToolTip.TipProperty, new LocExtension(tooltip));
        button.Content = CreateIcon(iconData, 16);
        return button;
    }

    /// <summary>
    /// The header strip is shown only in list view. A fixed 48-wide select-all slot comes first and
    /// appears only in selection mode.
    /// </summary>
    private static StackPanel CreateColumnHeaders()
    {
        var headers = new StackPanel { Orientation = Orientation.Horizontal };
        headers.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsListView"));

        var selectAllPanel = new Panel { Width = 48 };
        selectAllPanel.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsSelectionMode"));
        var selectAllBox = new CheckBox();
        selectAllBox.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("IsAllSelected"));
        selectAllBox.HorizontalAlignment = HorizontalAlignment.Center;
        selectAllBox.VerticalAlignment = VerticalAlignment.Center;
        selectAllPanel.Children.Add(selectAllBox);
        headers.Children.Add(selectAllPanel);

        // Each header's visibility binds the same Show*Column flag as the matching checkbox in the
        // column menu, so unticking a column there hides its header.
        headers.Children.Add(CreateSortableHeader("Receipt", "Id", "ColumnWidths.IdColumn", "ShowIdColumn"));
        headers.Children.Add(CreateSortableHeader("Supplier", "Supplier", "ColumnWidths.SupplierColumn", "ShowSupplierColumn"));
        headers.Children.Add(CreateSortableHeader("Date", "Date", "ColumnWidths.DateColumn", "ShowDateColumn"));
        headers.Children.Add(CreateSortableHeader("Type", "Type", "ColumnWidths.TypeColumn", "ShowTypeColumn"));
        headers.Children.Add(CreateSortableHeader("Amount", "Amount", "ColumnWidths.AmountColumn", "ShowAmountColumn"));

        // The Actions header cannot be sorted or resized, draws no separator, and has no
        // visibility binding. It always shows while the header strip is visible.
        var actionsHeader = new DravonexTableHeader();
        SetLocalized(actionsHeader, DravonexTableHeader.HeaderProperty, new LocExtension("Actions"));
        actionsHeader.ColumnName = "Actions";
        actionsHeader.Bind(DravonexTableHeader.ColumnWidthProperty, new ReflectionBinding("ColumnWidths.ActionsColumn"));
        actionsHeader.IsSortable = false;
        actionsHeader.IsResizable = false;
        actionsHeader.ShowSeparator = false;
        headers.Children.Add(actionsHeader);

        return headers;
    }

    private static DravonexTableHeader CreateSortableHeader(string header, string columnName, string widthPath, string visibilityPath)
    {
        var columnHeader = new DravonexTableHeader();
        SetLocalized(columnHeader, DravonexTableHeader.HeaderProperty, new LocExtension(header));
        columnHeader.ColumnName = columnName;
        // The sort key is the same string as the column name, for example "Supplier" for the
        // Supplier column.
        columnHeader.SortProperty = columnName;
        columnHeader.Bind(DravonexTableHeader.ColumnWidthProperty, new ReflectionBinding(widthPath));
        columnHeader.Bind(DravonexTableHeader.IsColumnVisibleProperty, new ReflectionBinding(visibilityPath));
        columnHeader.Bind(DravonexTableHeader.ColumnWidthsProperty, new ReflectionBinding("ColumnWidths"));
        // Every sortable header binds the same SortColumn, SortDirection and SortByCommand, so one
        // DataContext sort state drives all of them.
        columnHeader.Bind(DravonexTableHeader.SortColumnProperty, new ReflectionBinding("SortColumn"));
        columnHeader.Bind(DravonexTableHeader.SortDirectionProperty, new ReflectionBinding("SortDirection"));
        columnHeader.Bind(DravonexTableHeader.SortCommandProperty, new ReflectionBinding("SortByCommand"));
        return columnHeader;
    }

    /// <summary>
    /// One Panel holds both the card grid and the list rows on top of each other. IsGridView and
    /// IsListView decide which one shows, and both read the same Receipts collection.
    /// </summary>
    private Panel CreateTableRows()
    {
        var rows = new Panel { Background = Brushes.Transparent };
        // The Transparent background makes empty space hit-testable. Direct plus Bubble routing
        // delivers presses on the panel itself and presses bubbling up from rows or cards.
        rows.AddHandler(PointerPressedEvent, OnTableBackgroundPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var cardsViewer = new ScrollViewer();
        cardsViewer.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsGridView"));
        cardsViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        // Disabling horizontal scrolling limits the cards to the viewer's width, so the items
        // panel must lay them out within it instead of extending sideways.
        cardsViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;

        var cards = new ItemsControl();
        cards.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Receipts"));
        cards.Margin = new Thickness(24);
        cards.ItemsPanel = CreateReceiptCardsPanel();
        cards.ItemTemplate = CreateReceiptCardTemplate();
        cardsViewer.Content = cards;
        rows.Children.Add(cardsViewer);

        // The list view has no ScrollViewer of its own here, unlike the grid view.
        var listRows = new ItemsControl();
        listRows.Classes.Add("table-rows");
        listRows.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Receipts"));
        listRows.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsListView"));
        listRows.ItemTemplate = CreateReceiptRowTemplate();
        rows.Children.Add(listRows);

        return rows;
    }

    /// <summary>
    /// The menu sits on the root above the content. Its position comes from
    /// ColumnWidths.ColumnMenuX and ColumnMenuY, and opening and closing follow IsColumnMenuOpen.
    /// </summary>
    private static ColumnVisibilityMenu CreateColumnMenu()
    {
        var menu = new ColumnVisibilityMenu();
        menu.Bind(ColumnVisibilityMenu.IsOpenProperty, new ReflectionBinding("IsColumnMenuOpen"));
        menu.Bind(ColumnVisibilityMenu.MenuXProperty, new ReflectionBinding("ColumnWidths.ColumnMenuX"));
        menu.Bind(ColumnVisibilityMenu.MenuYProperty, new ReflectionBinding("ColumnWidths.ColumnMenuY"));
        menu.Bind(ColumnVisibilityMenu.CloseCommandProperty, new ReflectionBinding("CloseColumnMenuCommand"));
        menu.Bind(ColumnVisibilityMenu.ResetCommandProperty, new ReflectionBinding("ResetColumnVisibilityCommand"));

        var columns = new StackPanel { Spacing = 4 };
        // There are five toggles, one per sortable column and none for Actions, which therefore
        // cannot be hidden from this menu.
        columns.Children.Add(CreateColumnToggle("ShowIdColumn", "Receipt"));
        columns.Children.Add(CreateColumnToggle("ShowSupplierColumn", "Supplier"));
        columns.Children.Add(CreateColumnToggle("ShowDateColumn", "Date"));
        columns.Children.Add(CreateColumnToggle("ShowTypeColumn", "Type"));
        columns.Children.Add(CreateColumnToggle("ShowAmountColumn", "Amount"));
        menu.ColumnsContent = columns;

        return menu;
    }

    private static CheckBox CreateColumnToggle(string visibilityPath, string label)
    {
        var toggle = new CheckBox();
        toggle.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding(visibilityPath));
        // The localized label goes into the CheckBox's Content, so it appears beside the box.
        SetLocalized(toggle, ContentControl.ContentProperty, new LocExtension(label));
        toggle.Classes.Add("column-toggle");
        return toggle;
    }

    /// <summary>
    /// The overlay covers the whole page while IsDragOver is true. IsHitTestVisible false keeps it
    /// from intercepting pointer and drag events, so drops still reach the page beneath it.
    /// </summary>
    private static Border CreateDropOverlay()
    {
        var overlay = new Border();
        overlay.Bind(Border.BackgroundProperty, CreateDynamicResource(overlay, Border.BackgroundProperty, "LoadingOverlayBrush"));
        overlay.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsDragOver"));
        overlay.IsHitTestVisible = false;

        var dropZone = new Border();
        dropZone.Bind(Border.BackgroundProperty, CreateDynamicResource(dropZone, Border.BackgroundProperty, "PrimaryLightBrush"));
        dropZone.Bind(Border.BorderBrushProperty, CreateDynamicResource(dropZone, Border.BorderBrushProperty, "PrimaryBrush"));
        dropZone.BorderThickness = new Thickness(3);
        dropZone.CornerRadius = new CornerRadius(16);
        dropZone.Margin = new Thickness(48);
        dropZone.Padding = new Thickness(48);

        var content = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 16
        };

        // A CornerRadius of 40 is half the 80-pixel size, which makes the border a circle. Its
        // White background is fixed and does not follow the theme.
        var iconCircle = new Border
        {
            Width = 80,
            Height = 80,
            CornerRadius = new CornerRadius(40),
            Background = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // The 40-pixel icon is centred inside the 80-pixel circle, leaving a 20-pixel ring around
        // it.
        var uploadIcon = CreateIcon(UploadIconData, 40);
        uploadIcon.Bind(TemplatedControl.ForegroundProperty, CreateDynamicResource(uploadIcon, TemplatedControl.ForegroundProperty, "PrimaryBrush"));
        iconCircle.Child = uploadIcon;
        content.Children.Add(iconCircle);

        var title = new TextBlock();
        SetLocalized(title, TextBlock.TextProperty, new LocExtension("Drop receipt to scan"));
        title.FontSize = 24;
        title.FontWeight = FontWeight.Bold;
        title.Bind(TextBlock.ForegroundProperty, CreateDynamicResource(title, TextBlock.ForegroundProperty, "PrimaryBrush"));
        title.HorizontalAlignment = HorizontalAlignment.Center;
        content.Children.Add(title);

        var hint = new TextBlock();
        SetLocalized(hint, TextBlock.TextProperty, new LocExtension("Release to analyze with AI"));
        hint.FontSize = 14;
        hint.Bind(TextBlock.ForegroundProperty, CreateDynamicResource(hint, TextBlock.ForegroundProperty, "TextSecondaryBrush"));
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        content.Children.Add(hint);

        dropZone.Child = content;
        overlay.Child = dropZone;
        return overlay;
    }

    /// <summary>
    /// The path is parsed on every call, so each icon gets its own Geometry. Width and Height are
    /// equal, so icons are always square.
    /// </summary>
    private static PathIcon CreateIcon(string data, double size)
    {
        return new PathIcon
        {
            Data = Geometry.Parse(data),
            Width = size,
            Height = size
        };
    }

    private static Setter CreateResourceSetter(AvaloniaProperty property, string resourceKey)
    {
        // The Setter is created before its value so it can serve as the target object in the
        // markup context. The dynamic-resource binding is then stored as the setter's value and
        // lets the style follow resource changes.
        var setter = new Setter { Property = property };
        setter.Value = CreateDynamicResource(setter, property, resourceKey);
        return setter;
    }

    private static BindingBase CreateDynamicResource(object target, AvaloniaProperty property, string resourceKey)
    {
        // Invokes DynamicResourceExtension the way XAML loading would, with MarkupContext
        // supplying the target object and property the extension asks for.
        return new DynamicResourceExtension(resourceKey).ProvideValue(new MarkupContext(target, property));
    }

    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, LocExtension text)
    {
        // LocExtension may return either a binding or a plain value. A binding is applied with
        // Bind so the text can update; any other value is set once with SetValue.
        var value = text.ProvideValue(new MarkupContext(target, property));
        if (value is BindingBase binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }

    /// <summary>
    /// One object is both the IServiceProvider and the IProvideValueTarget it hands out, carrying
    /// the target object and property to the markup extensions.
    /// </summary>
    private sealed class MarkupContext(object targetObject, object targetProperty) : IServiceProvider, IProvideValueTarget
    {
        public object TargetObject { get; } = targetObject;

        public object TargetProperty { get; } = targetProperty;

        /// <summary>
        /// Returns itself for any service type it implements, such as IProvideValueTarget or
        /// IServiceProvider, and null for everything else.
        /// </summary>
        public object? GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
    }
}
