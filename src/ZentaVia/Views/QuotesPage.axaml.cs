/*
 * Builds the quotes page entirely in code: a tab strip, a row of four stat cards, a paged quotes
 * table and a column-visibility menu layered over them in one root panel. Nearly every value and
 * command is bound by a string path against the inherited DataContext, so each path must match a
 * member of that context or the binding stays empty. Text goes through SetLocalized, and controls
 * placed inside the table read its state through FromTable ancestor bindings. Column headers and
 * menu checkboxes bind the same Show...Column properties, which keeps what the table shows and
 * what the menu shows in step.
 */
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
using Avalonia.Threading;

namespace ZentaVia.Views;

/// <summary>
/// Quotes page for managing price proposals.
/// </summary>
public partial class QuotesPage : UserControl
{
    /// <summary>
    /// Shared by the Open Quotes stat card and the table's empty state, so both show the same
    /// shape.
    /// </summary>
    private const string QuoteIcon = "M21.41 11.58l-9-9C12.05 2.22 11.55 2 11 2H4c-1.1 0-2 .9-2 2v7c0 .55.22 1.05.59 1.42l9 9c.36.36.86.58 1.41.58.55 0 1.05-.22 1.41-.59l7-7c.37-.36.59-.86.59-1.41 0-.55-.23-1.06-.59-1.42zM5.5 7C4.67 7 4 6.33 4 5.5S4.67 4 5.5 4 7 4.67 7 5.5 6.33 7 5.5 7z";

    public QuotesPage()
    {
        // BuildLayout must run after this because it assigns Content, which replaces whatever the
        // loaded markup set.
        InitializeComponent();
        BuildLayout();
    }

    private void BuildLayout()
    {
        // A Panel stacks its children in one cell, so the column menu added last can draw above
        // the whole layout grid.
        var root = new Panel();
        Content = root;

        // Row 0 sizes to the tab strip and row 1 takes the remaining height.
        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        root.Children.Add(layout);

        // Status tabs
        var tabBorder = new Border { BorderThickness = new Thickness(0, 0, 0, 1) };
        Grid.SetRow(tabBorder, 0);
        // Resource observables keep the brushes updated if the resource values change at runtime.
        tabBorder.Bind(Border.BackgroundProperty, tabBorder.GetResourceObservable("SurfaceBrush"));
        tabBorder.Bind(Border.BorderBrushProperty, tabBorder.GetResourceObservable("BorderBrush"));
        layout.Children.Add(tabBorder);

        var tabs = new TabControl { Margin = new Thickness(0) };
        // With BindingMode.Default the mode comes from the property's registration, so selection
        // and SelectedTabIndex stay in sync.
        tabs.Bind(SelectingItemsControl.SelectedIndexProperty, Path("SelectedTabIndex"));
        tabs.Classes.Add("page-tabs");
        // The tabs carry headers only and share the table below, so their order fixes the index
        // the context receives: 0 All, 1 Draft, 2 Sent.
        tabs.Items.Add(CreateTab("All"));
        tabs.Items.Add(CreateTab("Draft"));
        tabs.Items.Add(CreateTab("Sent"));
        tabBorder.Child = tabs;

        // Main content
        var content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Margin = new Thickness(24)
        };
        Grid.SetRow(content, 1);
        layout.Children.Add(content);

        // The bottom margin separates the cards from the table in row 1.
        var statCards = new StatCardsRow { Margin = new Thickness(0, 0, 0, 24) };
        Grid.SetRow(statCards, 0);
        statCards.Children.Add(CreateStatCard("Open Quotes", "OpenQuotesCount", QuoteIcon, StatCardColor.Primary));
        statCards.Children.Add(CreateStatCard("Accepted", "AcceptedCount",
            "M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z", StatCardColor.Success));
        statCards.Children.Add(CreateStatCard("Declined", "DeclinedCount",
            "M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z", StatCardColor.Danger));
        statCards.Children.Add(CreateStatCard("Expiring Soon", "ExpiringSoonCount",
            "M11.99 2C6.47 2 2 6.48 2 12s4.47 10 9.99 10C17.52 22 22 17.52 22 12S17.52 2 11.99 2zM12 20c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8zm.5-13H11v6l5.25 3.15.75-1.23-4.5-2.67z", StatCardColor.Warning));
        content.Children.Add(statCards);

        content.Children.Add(CreateQuotesTable());

        // Added after the layout so it renders on top of it.
        root.Children.Add(CreateColumnMenu());
    }

    private DravonexTable CreateQuotesTable()
    {
        var table = new DravonexTable();
        Grid.SetRow(table, 1);
        SetLocalized(table, DravonexTable.TitleProperty, "Quotes");
        // The same PagedQuotes collection also feeds the rows ItemsControl below.
        table.Bind(DravonexTable.ItemsSourceProperty, Path("PagedQuotes"));
        // TwoWay so text typed into the table's search box is written back to SearchQuery.
        table.Bind(DravonexTable.SearchQueryProperty, Path("SearchQuery", BindingMode.TwoWay));
        SetLocalized(table, DravonexTable.SearchPlaceholderProperty, "Search quotes...");
        table.Bind(DravonexTable.FilterCommandProperty, Path("OpenFilterModalCommand"));
        table.Bind(DravonexTable.FilterCountProperty, Path("FilterCount"));
        table.Bind(DravonexTable.ClearFiltersCommandProperty, Path("ClearFiltersCommand"));
        table.Bind(DravonexTable.AddCommandProperty, Path("OpenAddModalCommand"));
        SetLocalized(table, DravonexTable.AddButtonTextProperty, "New Quote");
        SetLocalized(table, DravonexTable.AddButtonTooltipProperty, "New Quote");
        // Headers bind nested width paths under this same ColumnWidths object.
        table.Bind(DravonexTable.ColumnWidthsManagerProperty, Path("ColumnWidths"));
        // CurrentPage and PageSize are TwoWay because the table's pager can change them as well as
        // display them.
        table.Bind(DravonexTable.CurrentPageProperty, Path("CurrentPage", BindingMode.TwoWay));
        table.Bind(DravonexTable.TotalPagesProperty, Path("TotalPages"));
        table.Bind(DravonexTable.PageSizeProperty, Path("PageSize", BindingMode.TwoWay));
        table.Bind(DravonexTable.PaginationTextProperty, Path("PaginationText"));
        table.Bind(DravonexTable.GoToPageCommandProperty, Path("GoToPageCommand"));
        table.Bind(DravonexTable.GoToPreviousPageCommandProperty, Path("GoToPreviousPageCommand"));
        table.Bind(DravonexTable.GoToNextPageCommandProperty, Path("GoToNextPageCommand"));
        table.Bind(DravonexTable.ToggleColumnMenuCommandProperty, Path("ToggleColumnMenuCommand"));
        table.EmptyIcon = QuoteIcon;
        SetLocalized(table, DravonexTable.EmptyTitleProperty, "No quotes found");
        SetLocalized(table, DravonexTable.EmptyMessageProperty,
            "Quotes let you price work before you invoice it. Nothing here counts as income until you convert it.");

        // Placed inside the table so its FromTable bindings find that table as an ancestor.
        table.ExtraButtonsContent = CreateTemplatesButton();

        // Column headers
        var headers = new StackPanel { Orientation = Orientation.Horizontal };
        // Each header's visibility path also backs the matching checkbox in CreateColumnMenu.
        headers.Children.Add(CreateHeader("Quote", "QuoteNumber", "QuoteNumberColumnWidth", "ShowQuoteNumberColumn"));
        headers.Children.Add(CreateHeader("Date", "Date", "DateColumnWidth", "ShowDateColumn"));
        headers.Children.Add(CreateHeader("Customer", "Customer", "CustomerColumnWidth", "ShowCustomerColumn"));
        headers.Children.Add(CreateHeader("Valid Until", "ValidUntil", "ValidUntilColumnWidth", "ShowValidUntilColumn"));
        headers.Children.Add(CreateHeader("Total", "Total", "TotalColumnWidth", "ShowTotalColumn"));
        headers.Children.Add(CreateHeader("Status", "Status", "StatusColumnWidth", "ShowStatusColumn"));

        // The Actions column has no visibility binding and no menu toggle, so it cannot be hidden,
        // sorted or resized.
        var actionsHeader = new DravonexTableHeader { ColumnName = "Actions" };
        SetLocalized(actionsHeader, DravonexTableHeader.HeaderProperty, "Actions");
        actionsHeader.Bind(DravonexTableHeader.ColumnWidthProperty, Path("ColumnWidths.ActionsColumnWidth"));
        actionsHeader.IsSortable = false;
        actionsHeader.IsResizable = false;
        actionsHeader.ShowSeparator = false;
        headers.Children.Add(actionsHeader);
        table.HeaderContent = headers;

        // Rows
        var rows = new ItemsControl();
        rows.Classes.Add("table-rows");
        // Rows bind PagedQuotes on their own instead of reading the table's ItemsSource.
        rows.Bind(ItemsControl.ItemsSourceProperty, Path("PagedQuotes"));
        // Both template parameters are ignored, so each row gets a fresh control tree that takes
        // its data from the container's DataContext.
        rows.ItemTemplate = new FuncDataTemplate<QuoteDisplayItem>((_, _) => BuildQuoteRow());
        table.RowsContent = rows;

        return table;
    }

    private Button CreateTemplatesButton()
    {
        var button = new Button();
        button.Classes.Add("secondary-button");
        // FromTable is needed because a plain path would look up IsCompactMode on the DataContext,
        // not on the enclosing table.
        button.BindClass("compact", FromTable("IsCompactMode"), null);
        button.BindClass("medium", FromTable("IsMediumMode"), null);
        button.Bind(Button.CommandProperty, Path("OpenTemplatesCommand"));
        SetLocalized(button, ToolTip.TipProperty, "Templates");

        var buttonContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        buttonContent.Children.Add(new PathIcon
        {
            Data = Geometry.Parse("M19 3H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm-7 14H5v-2h7v2zm5-4H5v-2h12v2zm0-4H5V7h12v2z"),
            Width = 16,
            Height = 16
        });

        var label = new TextBlock();
        SetLocalized(label, TextBlock.TextProperty, "Templates");
        // When the table reports ShowButtonText as false only the icon stays, and the tooltip
        // still names the button.
        label.Bind(Visual.IsVisibleProperty, FromTable("ShowButtonText"));
        buttonContent.Children.Add(label);

        button.Content = buttonContent;
        return button;
    }

    private ColumnVisibilityMenu CreateColumnMenu()
    {
        var menu = new ColumnVisibilityMenu();
        menu.Bind(ColumnVisibilityMenu.IsOpenProperty, Path("IsColumnMenuOpen"));
        // The menu's position comes from ColumnWidths, the same object that holds the column
        // widths.
        menu.Bind(ColumnVisibilityMenu.MenuXProperty, Path("ColumnWidths.ColumnMenuX"));
        menu.Bind(ColumnVisibilityMenu.MenuYProperty, Path("ColumnWidths.ColumnMenuY"));
        menu.Bind(ColumnVisibilityMenu.CloseCommandProperty, Path("CloseColumnMenuCommand"));
        menu.Bind(ColumnVisibilityMenu.ResetCommandProperty, Path("ResetColumnVisibilityCommand"));

        var columns = new StackPanel { Spacing = 4 };
        // The label key and visibility path match CreateHeader's arguments for the same column, so
        // a checkbox and its header always refer to one property.
        columns.Children.Add(CreateColumnToggle("Quote", "ShowQuoteNumberColumn"));
        columns.Children.Add(CreateColumnToggle("Date", "ShowDateColumn"));
        columns.Children.Add(CreateColumnToggle("Customer", "ShowCustomerColumn"));
        columns.Children.Add(CreateColumnToggle("Valid Until", "ShowValidUntilColumn"));
        columns.Children.Add(CreateColumnToggle("Total", "ShowTotalColumn"));
        columns.Children.Add(CreateColumnToggle("Status", "ShowStatusColumn"));
        menu.ColumnsContent = columns;

        return menu;
    }

    private TabItem CreateTab(string key)
    {
        var tab = new TabItem();
        // The same string is the localization key for the header.
        SetLocalized(tab, HeaderedContentControl.HeaderProperty, key);
        return tab;
    }

    private StatCard CreateStatCard(string key, string valueProperty, string icon, StatCardColor color)
    {
        var card = new StatCard();
        SetLocalized(card, StatCard.LabelProperty, key);
        card.Bind(StatCard.ValueProperty, Path(valueProperty));
        // The path string is parsed once, when the card is built.
        card.Icon = Geometry.Parse(icon);
        card.IconColor = color;
        return card;
    }

    private DravonexTableHeader CreateHeader(string key, string column, string widthProperty, string visibleProperty)
    {
        var header = new DravonexTableHeader();
        SetLocalized(header, DravonexTableHeader.HeaderProperty, key);
        header.ColumnName = column;
        // The column key doubles as the sort key, and every header binds the same SortColumn,
        // SortDirection and SortCommand.
        header.SortProperty = column;
        // For example "DateColumnWidth" becomes the path "ColumnWidths.DateColumnWidth".
        header.Bind(DravonexTableHeader.ColumnWidthProperty, Path($"ColumnWidths.{widthProperty}"));
        header.Bind(DravonexTableHeader.IsColumnVisibleProperty, Path(visibleProperty));
        header.Bind(DravonexTableHeader.SortColumnProperty, Path("SortColumn"));
        header.Bind(DravonexTableHeader.SortDirectionProperty, Path("SortDirection"));
        header.Bind(DravonexTableHeader.SortCommandProperty, Path("SortCommand"));
        header.Bind(DravonexTableHeader.ColumnWidthsProperty, Path("ColumnWidths"));
        return header;
    }

    private CheckBox CreateColumnToggle(string key, string visibleProperty)
    {
        var toggle = new CheckBox();
        toggle.Bind(ToggleButton.IsCheckedProperty, Path(visibleProperty));
        SetLocalized(toggle, ContentControl.ContentProperty, key);
        toggle.Classes.Add("column-toggle");
        return toggle;
    }

    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // ProvideValue gets a null service provider, so this relies on LocExtension not using it.
        // A binding result keeps the property following that binding, while any other result is
        // set once.
        var value = new LocExtension(key).ProvideValue(null!);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    private static Binding Path(string path, BindingMode mode = BindingMode.Default)
    {
        // Resolves against the DataContext, and Default mode uses whatever mode the target
        // property registered.
        return new Binding(path) { Mode = mode };
    }

    private static Binding FromTable(string path)
    {
        // Walks up to the nearest DravonexTable, so it resolves only once the control sits inside
        // a table.
        return new Binding(path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(DravonexTable) }
        };
    }
}
