/*
 * Builds the bank matching page in code as an Avalonia control tree, and every binding resolves by
 * property name against the inherited data context. A root panel holds an empty state, shown while
 * HasStatement is false, and a main grid, shown while it is true. The grid stacks a title, four
 * stat cards, a tab strip with headers only, and two sections that share its last row, each shown
 * through its own tab flag. Each section pairs a description with a table. A calendar-view flag
 * and a pair of toggle buttons switch that table between a sortable, paged row list and a month
 * calendar. User-facing strings go through SetLocalized, and theme brushes are bound by key
 * through BindResource.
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
using ZentaVia.Core.Models;
using ZentaVia.Core.Models.BankMatching;
using ZentaVia.Core.Services;
using ZentaVia.Localization;
using ZentaVia.Services;
using ZentaVia.ViewModels;

namespace ZentaVia.Views;

/// <summary>
/// The bank reconciliation page: match each bank statement line against the
/// company's recorded expenses and revenue, work out the difference, and surface
/// anything missing or duplicated.
/// </summary>
public partial class BankMatchingPage : UserControl
{
    /// <summary>
    /// Path geometry strings, parsed with Geometry.Parse each time an icon is built. BankIconData
    /// is shared by the empty state, the unmatched-bank-lines stat card and the bank lines table's
    /// empty icon.
    /// </summary>
    private const string BankIconData = "M4 10h3v7H4zm6.5 0h3v7h-3zM2 19h20v3H2zm15-9h3v7h-3zm-5-9L2 6v2h20V6z";
    private const string CheckIconData = "M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z";
    private const string ListIconData = "M3 13h2v-2H3v2zm0 4h2v-2H3v2zm0-8h2V7H3v2zm4 4h14v-2H7v2zm0 4h14v-2H7v2zM7 7v2h14V7H7z";
    private const string CalendarIconData = "M19 3h-1V1h-2v2H8V1H6v2H5c-1.11 0-1.99.9-1.99 2L3 19c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm0 16H5V8h14v11zM9 10H7v2h2v-2zm4 0h-2v2h2v-2zm4 0h-2v2h2v-2z";

    public BankMatchingPage()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Both children sit in the same panel cell. Their HasStatement bindings are exact opposites,
    /// so at most one is visible at a time, and the add order only decides which one would draw on
    /// top.
    /// </summary>
    private void InitializeComponent()
    {
        var root = new Panel();
        root.Children.Add(CreateEmptyState());
        root.Children.Add(CreateMainGrid());
        Content = root;
    }

    /// <summary>
    /// The template callbacks further down ignore the item and build a fresh row control without
    /// passing one in. Any bindings inside the row then resolve against the data context it
    /// inherits from its item container, which the ItemsControl sets to that row's item.
    /// </summary>
    private static Control BuildBankLineRow() => (Control)RowTemplates.BuildBankLineRow(null!);

    private static Control BuildBookRecordRow() => (Control)RowTemplates.BuildBookRecordRow(null!);

    private static StackPanel CreateEmptyState()
    {
        // MaxWidth caps the panel at 460, which gives the wrapped description a fixed limit to
        // wrap against instead of stretching across the page.
        var emptyState = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 16,
            MaxWidth = 460
        };
        // The leading ! in the path negates the bound value, so this panel shows only while no
        // statement is loaded.
        emptyState.Bind(Visual.IsVisibleProperty, new Binding("!HasStatement"));

        var icon = new PathIcon
        {
            Data = Geometry.Parse(BankIconData),
            Width = 48,
            Height = 48,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // The brush comes from a resource observable rather than a one-time lookup, so the icon
        // colour follows later changes to the resource.
        BindResource(icon, TemplatedControl.ForegroundProperty, "TextTertiaryBrush");
        emptyState.Children.Add(icon);

        var title = new TextBlock
        {
            FontSize = 20,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        SetLocalized(title, TextBlock.TextProperty, "Match your books against your bank");
        BindResource(title, TextBlock.ForegroundProperty, "TextPrimaryBrush");
        emptyState.Children.Add(title);

        var description = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center
        };
        SetLocalized(description, TextBlock.TextProperty, "Import a bank statement (CSV, Excel or PDF) and we will match each line to your recorded expenses and revenue, so you can catch anything missing or duplicated.");
        BindResource(description, TextBlock.ForegroundProperty, "TextSecondaryBrush");
        emptyState.Children.Add(description);

        var importButton = new Button { HorizontalAlignment = HorizontalAlignment.Center };
        importButton.Classes.Add("primary-button");
        // This is the same ImportStatementCommand that both tables' add buttons bind to further
        // down, so importing works the same from every entry point.
        importButton.Bind(Button.CommandProperty, new Binding("ImportStatementCommand"));
        SetLocalized(importButton, ContentControl.ContentProperty, "Import bank statement");
        emptyState.Children.Add(importButton);

        return emptyState;
    }

    private Grid CreateMainGrid()
    {
        // The three Auto rows hold the title, the stat cards and the tabs. Both content sections
        // take the remaining star row and fill whatever height is left.
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*"),
            Margin = new Thickness(24)
        };
        // This is the exact opposite of the empty state's binding.
        grid.Bind(Visual.IsVisibleProperty, new Binding("HasStatement"));

        var title = new TextBlock
        {
            FontSize = 20,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 0, 0, 16)
        };
        Grid.SetRow(title, 0);
        SetLocalized(title, TextBlock.TextProperty, "Bank Matching");
        BindResource(title, TextBlock.ForegroundProperty, "TextPrimaryBrush");
        grid.Children.Add(title);

        // The order the children are added does not affect layout, because each helper assigns its
        // own grid row.
        grid.Children.Add(CreateStatCards());
        grid.Children.Add(CreateTabs());
        grid.Children.Add(CreateBankLinesSection());
        // This section and the bank lines section both set row 3. Only their IsMissingTab and
        // IsBankLinesTab bindings keep them from overlapping in the same cell.
        grid.Children.Add(CreateMissingSection());

        return grid;
    }

    private static StatCardsRow CreateStatCards()
    {
        var row = new StatCardsRow { Margin = new Thickness(0, 0, 0, 20) };
        Grid.SetRow(row, 1);

        // Each card binds its value to a text property on the data context. The label string is
        // also the localization key.
        row.Children.Add(CreateStatCard("Matched", "MatchedCountText",
            "M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15l-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z",
            StatCardColor.Success));

        var difference = CreateStatCard("Difference", "DifferenceText",
            "M9.5 3H4C2.9 3 2 3.9 2 5v14c0 1.1.9 2 2 2h5.5V3zm5 0v18H20c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2h-5.5z",
            StatCardColor.Warning);
        // Only the difference card carries explanatory info text. The other three cards show just
        // a label and a value.
        SetLocalized(difference, StatCard.InfoTextProperty, "The total difference between matched bank transactions and the records they’re matched to. Exact matches add nothing. If amounts differ, the difference is added. $0.00 means everything matches your bank.");
        row.Children.Add(difference);

        row.Children.Add(CreateStatCard("Unmatched bank lines", "UnmatchedBankCountText",
            BankIconData,
            StatCardColor.Danger));

        row.Children.Add(CreateStatCard("Unmatched book records", "UnmatchedBookCountText",
            "M21 5c-1.11-.35-2.33-.5-3.5-.5-1.95 0-4.05.4-5.5 1.5-1.45-1.1-3.55-1.5-5.5-1.5S2.45 4.65 1 5.5v14.65c0 .25.25.5.5.5.1 0 .15-.05.25-.05C3.1 20.15 5.05 19.5 6.5 19.5c1.95 0 4.05.4 5.5 1.5 1.35-.85 3.8-1.5 5.5-1.5 1.65 0 3.35.3 4.75 1.05.1.05.15.05.25.05.25 0 .5-.25.5-.5V5.5c-.55-.3-1.1-.5-1.5-.5zM21 18.5c-1.1-.35-2.3-.5-3.5-.5-1.7 0-4.15.65-5.5 1.5V8c1.35-.85 3.8-1.5 5.5-1.5 1.2 0 2.4.15 3.5.5v11.5z",
            StatCardColor.Primary));

        return row;
    }

    /// <summary>
    /// Builds one stat card. The icon geometry and colour enum are set directly, while the label is
    /// localized and the value is bound to valuePath.
    /// </summary>
    private static StatCard CreateStatCard(string label, string valuePath, string iconData, StatCardColor color)
    {
        var card = new StatCard
        {
            Icon = Geometry.Parse(iconData),
            IconColor = color
        };
        SetLocalized(card, StatCard.LabelProperty, label);
        card.Bind(StatCard.ValueProperty, new Binding(valuePath));
        return card;
    }

    /// <summary>
    /// The tab items carry only headers and no content. Selecting one changes SelectedTabIndex, and
    /// the sections built below are shown through their own flags. The add order fixes index 0 as
    /// bank lines and index 1 as missing records.
    /// </summary>
    private static TabControl CreateTabs()
    {
        var tabs = new TabControl { Margin = new Thickness(0, 0, 0, 16) };
        Grid.SetRow(tabs, 2);
        tabs.Classes.Add("page-tabs");
        tabs.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("SelectedTabIndex"));
        tabs.Items.Add(CreateTab("Bank lines"));
        tabs.Items.Add(CreateTab("Missing from statement"));
        return tabs;
    }

    private static TabItem CreateTab(string header)
    {
        var tab = new TabItem();
        SetLocalized(tab, HeaderedContentControl.HeaderProperty, header);
        return tab;
    }

    private Grid CreateBankLinesSection()
    {
        var section = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        Grid.SetRow(section, 3);
        // The section keeps its place in row 3 and is hidden, not removed, while another tab is
        // active.
        section.Bind(Visual.IsVisibleProperty, new Binding("IsBankLinesTab"));

        // Both descriptions sit in row 0 and are bound to opposite values of the same flag, so
        // exactly one wording is visible for list or calendar view.
        section.Children.Add(CreateSectionDescription("!IsBankLinesCalendarView",
            "Lines from your imported bank statement(s). Match each one to a recorded transaction, or ignore lines you do not need to track."));
        section.Children.Add(CreateSectionDescription("IsBankLinesCalendarView",
            "A month-by-month view of how matched your bank statement is. Green months are fully matched, amber partially matched, red not matched, and grey have no imported lines."));
        section.Children.Add(CreateBankLinesTable());

        return section;
    }

    private DravonexTable CreateBankLinesTable()
    {
        // ShowAddButton turns the table's add button into a second import entry point, wired to
        // ImportStatementCommand below.
        var table = new DravonexTable
        {
            ShowAddButton = true,
            EmptyIcon = BankIconData
        };
        Grid.SetRow(table, 1);
        SetLocalized(table, DravonexTable.TitleProperty, "Bank lines");
        table.Bind(DravonexTable.ItemsSourceProperty, new Binding("BankLines"));
        table.Bind(DravonexTable.AddCommandProperty, new Binding("ImportStatementCommand"));
        SetLocalized(table, DravonexTable.AddButtonTextProperty, "Import statement");
        SetLocalized(table, DravonexTable.AddButtonTooltipProperty, "Import statement");
        // Search, filters, pagination, column headers and the header panel are all bound to the
        // negated calendar flag, so they disappear together when the calendar replaces the list.
        table.Bind(DravonexTable.ShowSearchProperty, new Binding("!IsBankLinesCalendarView"));
        // The search query is two-way, so text typed into the table's search box is written back
        // to BankLinesSearchQuery.
        table.Bind(DravonexTable.SearchQueryProperty, new Binding("BankLinesSearchQuery") { Mode = BindingMode.TwoWay });
        SetLocalized(table, DravonexTable.SearchPlaceholderProperty, "Search bank lines...");
        table.Bind(DravonexTable.ShowFilterButtonProperty, new Binding("!IsBankLinesCalendarView"));
        table.Bind(DravonexTable.FilterCommandProperty, new Binding("OpenBankLinesFilterCommand"));
        table.Bind(DravonexTable.FilterCountProperty, new Binding("BankLinesFilterCount"));
        table.Bind(DravonexTable.ClearFiltersCommandProperty, new Binding("ClearBankLinesFiltersCommand"));
        table.Bind(DravonexTable.ShowPaginationProperty, new Binding("!IsBankLinesCalendarView"));
        table.Bind(DravonexTable.ShowColumnHeadersProperty, new Binding("!IsBankLinesCalendarView"));
        table.Bind(DravonexTable.ColumnWidthsManagerProperty, new Binding("BankLinesColumnWidths"));
        // The bank lines table uses the unprefixed paging properties and commands. The missing
        // table binds Missing-prefixed ones, so the two tables page independently. CurrentPage and
        // PageSize are two-way so changes made in the table flow back.
        table.Bind(DravonexTable.CurrentPageProperty, new Binding("CurrentPage") { Mode = BindingMode.TwoWay });
        table.Bind(DravonexTable.TotalPagesProperty, new Binding("TotalPages"));
        table.Bind(DravonexTable.PageSizeProperty, new Binding("PageSize") { Mode = BindingMode.TwoWay });
        table.Bind(DravonexTable.PaginationTextProperty, new Binding("PaginationText"));
        table.Bind(DravonexTable.GoToPageCommandProperty, new Binding("GoToPageCommand"));
        table.Bind(DravonexTable.GoToPreviousPageCommandProperty, new Binding("GoToPreviousPageCommand"));
        table.Bind(DravonexTable.GoToNextPageCommandProperty, new Binding("GoToNextPageCommand"));
        SetLocalized(table, DravonexTable.EmptyTitleProperty, "No bank lines to show");
        SetLocalized(table, DravonexTable.EmptyMessageProperty, "No lines match your search or filters. Clear them, or import another statement.");

        // The toggle reads and switches IsBankLinesCalendarView through the list and calendar
        // commands.
        table.ExtraButtonsContent = CreateViewToggle("IsBankLinesCalendarView", "ShowBankLinesListCommand", "ShowBankLinesCalendarCommand");

        var headers = new StackPanel { Orientation = Orientation.Horizontal };
        headers.Bind(Visual.IsVisibleProperty, new Binding("!IsBankLinesCalendarView"));
        // These four headers share the BankLinesColumnWidths object, the SortColumn and
        // SortDirection state, and SortByCommand. A sort on one header therefore updates how all
        // of them show the current sort.
        headers.Children.Add(CreateSortableHeader("Date", "BankLinesColumnWidths", "SortColumn", "SortDirection", "SortByCommand"));
        headers.Children.Add(CreateSortableHeader("Description", "BankLinesColumnWidths", "SortColumn", "SortDirection", "SortByCommand"));
        headers.Children.Add(CreateSortableHeader("Amount", "BankLinesColumnWidths", "SortColumn", "SortDirection", "SortByCommand"));
        headers.Children.Add(CreateSortableHeader("Status", "BankLinesColumnWidths", "SortColumn", "SortDirection", "SortByCommand"));

        // This header's label differs from its column name, so it is built through
        // CreateColumnHeader rather than CreateSortableHeader, and its width path is spelled out.
        // It is not sortable but still receives the shared widths object.
        var matchedHeader = CreateColumnHeader("Matched book entry", "Matched", "BankLinesColumnWidths.MatchedColumnWidth");
        matchedHeader.IsSortable = false;
        matchedHeader.Bind(DravonexTableHeader.ColumnWidthsProperty, new Binding("BankLinesColumnWidths"));
        headers.Children.Add(matchedHeader);

        // The actions column has a fixed width: it is neither sortable nor resizable and shows no
        // separator as the last header. It is the only header here without a ColumnWidths binding.
        var actionsHeader = CreateColumnHeader("Actions", "Actions", "BankLinesColumnWidths.ActionsColumnWidth");
        actionsHeader.IsSortable = false;
        actionsHeader.IsResizable = false;
        actionsHeader.ShowSeparator = false;
        headers.Children.Add(actionsHeader);

        table.HeaderContent = headers;

        // The list shows BankLines through BuildBankLineRow, and the calendar view binds to
        // BankLinesCalendar.
        table.RowsContent = CreateRowsContent("IsBankLinesCalendarView", "BankLinesCalendar", "BankLines",
            new FuncDataTemplate<BankLineRow>((_, _) => BuildBankLineRow()));

        return table;
    }

    private Grid CreateMissingSection()
    {
        var section = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        Grid.SetRow(section, 3);
        // This section shares row 3 with the bank lines section. It shows only while IsMissingTab
        // is true.
        section.Bind(Visual.IsVisibleProperty, new Binding("IsMissingTab"));

        section.Children.Add(CreateSectionDescription("!IsMissingCalendarView",
            "Your recorded revenue and expenses that have not been matched to a bank statement line yet."));
        section.Children.Add(CreateSectionDescription("IsMissingCalendarView",
            "A month-by-month view of how much of your recorded books is backed by the bank statement. Green months are fully matched, amber partially matched, red not matched, and grey have no records."));
        section.Children.Add(CreateMissingTable());

        return section;
    }

    private DravonexTable CreateMissingTable()
    {
        // The empty state here uses the check icon rather than the bank icon.
        var table = new DravonexTable
        {
            ShowAddButton = true,
            EmptyIcon = CheckIconData
        };
        Grid.SetRow(table, 1);
        SetLocalized(table, DravonexTable.TitleProperty, "Missing from statement");
        table.Bind(DravonexTable.ItemsSourceProperty, new Binding("MissingRecords"));
        table.Bind(DravonexTable.AddCommandProperty, new Binding("ImportStatementCommand"));
        SetLocalized(table, DravonexTable.AddButtonTextProperty, "Import statement");
        SetLocalized(table, DravonexTable.AddButtonTooltipProperty, "Import statement");
        table.Bind(DravonexTable.ShowSearchProperty, new Binding("!IsMissingCalendarView"));
        table.Bind(DravonexTable.SearchQueryProperty, new Binding("MissingSearchQuery") { Mode = BindingMode.TwoWay });
        SetLocalized(table, DravonexTable.SearchPlaceholderProperty, "Search records...");
        table.Bind(DravonexTable.ShowFilterButtonProperty, new Binding("!IsMissingCalendarView"));
        table.Bind(DravonexTable.FilterCommandProperty, new Binding("OpenMissingFilterCommand"));
        table.Bind(DravonexTable.FilterCountProperty, new Binding("MissingFilterCount"));
        table.Bind(DravonexTable.ClearFiltersCommandProperty, new Binding("ClearMissingFiltersCommand"));
        table.Bind(DravonexTable.ShowPaginationProperty, new Binding("!IsMissingCalendarView"));
        table.Bind(DravonexTable.ShowColumnHeadersProperty, new Binding("!IsMissingCalendarView"));
        table.Bind(DravonexTable.ColumnWidthsManagerProperty, new Binding("MissingColumnWidths"));
        // These paging and sort bindings mirror the bank lines table under Missing-prefixed names.
        table.Bind(DravonexTable.CurrentPageProperty, new Binding("MissingCurrentPage") { Mode = BindingMode.TwoWay });
        table.Bind(DravonexTable.TotalPagesProperty, new Binding("MissingTotalPages"));
        table.Bind(DravonexTable.PageSizeProperty, new Binding("MissingPageSize") { Mode = BindingMode.TwoWay });
        table.Bind(DravonexTable.PaginationTextProperty, new Binding("MissingPaginationText"));
        table.Bind(DravonexTable.GoToPageCommandProperty, new Binding("GoToMissingPageCommand"));
        table.Bind(DravonexTable.GoToPreviousPageCommandProperty, new Binding("GoToPreviousMissingPageCommand"));
        table.Bind(DravonexTable.GoToNextPageCommandProperty, new Binding("GoToNextMissingPageCommand"));
        SetLocalized(table, DravonexTable.EmptyTitleProperty, "No records to show");
        SetLocalized(table, DravonexTable.EmptyMessageProperty, "Nothing here. Records appear when you have revenue, expenses or payments not matched to a bank line.");

        table.ExtraButtonsContent = CreateViewToggle("IsMissingCalendarView", "ShowMissingListCommand", "ShowMissingCalendarCommand");

        var headers = new StackPanel { Orientation = Orientation.Horizontal };
        headers.Bind(Visual.IsVisibleProperty, new Binding("!IsMissingCalendarView"));
        headers.Children.Add(CreateSortableHeader("Date", "MissingColumnWidths", "MissingSortColumn", "MissingSortDirection", "SortMissingByCommand"));
        headers.Children.Add(CreateSortableHeader("Description", "MissingColumnWidths", "MissingSortColumn", "MissingSortDirection", "SortMissingByCommand"));

        // Amount is the last of the three headers, so its separator is turned off.
        var amountHeader = CreateSortableHeader("Amount", "MissingColumnWidths", "MissingSortColumn", "MissingSortDirection", "SortMissingByCommand");
        amountHeader.ShowSeparator = false;
        headers.Children.Add(amountHeader);

        table.HeaderContent = headers;

        // The missing list is typed for BookRecordRef items, and its calendar binds to
        // MissingCalendar.
        table.RowsContent = CreateRowsContent("IsMissingCalendarView", "MissingCalendar", "MissingRecords",
            new FuncDataTemplate<BookRecordRef>((_, _) => BuildBookRecordRow()));

        return table;
    }

    /// <summary>
    /// Every description goes into row 0 of its section grid. Visibility is bound to the given
    /// path, which may carry a leading ! to show the description in the other view.
    /// </summary>
    private static TextBlock CreateSectionDescription(string visibilityPath, string text)
    {
        var description = new TextBlock
        {
            Margin = new Thickness(2, 0, 0, 10),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetRow(description, 0);
        description.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        BindResource(description, TextBlock.ForegroundProperty, "TextSecondaryBrush");
        SetLocalized(description, TextBlock.TextProperty, text);
        return description;
    }

    /// <summary>
    /// Each toggle is driven by one flag. For "IsMissingCalendarView", the list button is marked
    /// selected through "!IsMissingCalendarView" and the calendar button through the flag itself,
    /// so exactly one button is highlighted.
    /// </summary>
    private static StackPanel CreateViewToggle(string calendarFlagPath, string listCommandPath, string calendarCommandPath)
    {
        var toggle = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4
        };
        toggle.Children.Add(CreateViewToggleButton("!" + calendarFlagPath, listCommandPath, "List view", ListIconData));
        toggle.Children.Add(CreateViewToggleButton(calendarFlagPath, calendarCommandPath, "Calendar view", CalendarIconData));
        return toggle;
    }

    private static Button CreateViewToggleButton(string selectedPath, string commandPath, string tooltip, string iconData)
    {
        var button = new Button();
        button.Classes.Add("view-toggle-button");
        // BindClass adds the "selected" style class while the bound value is true and removes it
        // when the value turns false.
        button.BindClass("selected", new Binding(selectedPath), null);
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        SetLocalized(button, ToolTip.TipProperty, tooltip);
        button.Content = new PathIcon
        {
            Data = Geometry.Parse(iconData),
            Width = 16,
            Height = 16
        };
        return button;
    }

    /// <summary>
    /// The header text is localized, while columnName stays the raw identifier. The width is bound
    /// to the given path on the data context.
    /// </summary>
    private static DravonexTableHeader CreateColumnHeader(string header, string columnName, string widthPath)
    {
        var columnHeader = new DravonexTableHeader { ColumnName = columnName };
        SetLocalized(columnHeader, DravonexTableHeader.HeaderProperty, header);
        columnHeader.Bind(DravonexTableHeader.ColumnWidthProperty, new Binding(widthPath));
        return columnHeader;
    }

    private static DravonexTableHeader CreateSortableHeader(string column, string widthsPath,
        string sortColumnPath, string sortDirectionPath, string sortCommandPath)
    {
        // The column string is reused as the header text key, column name, sort key and width
        // property name. For example, column "Date" with widthsPath "MissingColumnWidths" binds
        // its width to "MissingColumnWidths.DateColumnWidth". A new sortable column therefore
        // needs a matching {Column}ColumnWidth property on the widths object.
        var columnHeader = CreateColumnHeader(column, column, $"{widthsPath}.{column}ColumnWidth");
        columnHeader.SortProperty = column;
        columnHeader.Bind(DravonexTableHeader.ColumnWidthsProperty, new Binding(widthsPath));
        columnHeader.Bind(DravonexTableHeader.SortColumnProperty, new Binding(sortColumnPath));
        columnHeader.Bind(DravonexTableHeader.SortDirectionProperty, new Binding(sortDirectionPath));
        columnHeader.Bind(DravonexTableHeader.SortCommandProperty, new Binding(sortCommandPath));
        return columnHeader;
    }

    /// <summary>
    /// Layers a calendar and a row list in one panel cell, with opposite visibility bound to the
    /// same flag, so switching views only flips visibility and neither control is rebuilt.
    /// </summary>
    private static Panel CreateRowsContent(string calendarFlagPath, string calendarPath, string itemsPath, IDataTemplate itemTemplate)
    {
        var rows = new Panel();

        var calendarHost = new ContentControl();
        calendarHost.Bind(Visual.IsVisibleProperty, new Binding(calendarFlagPath));
        var calendar = new MonthCalendarView { Margin = new Thickness(24, 16, 24, 16) };
        // The calendar's data context is bound to calendarPath relative to the inherited context.
        // Its own bindings therefore see the calendar object rather than the page's data context.
        calendar.Bind(StyledElement.DataContextProperty, new Binding(calendarPath));
        calendarHost.Content = calendar;
        rows.Children.Add(calendarHost);

        // The rows are rendered by this ItemsControl from itemsPath. That path is the same
        // collection already given to the table's ItemsSource.
        var list = new ItemsControl { ItemTemplate = itemTemplate };
        list.Classes.Add("table-rows");
        list.Bind(Visual.IsVisibleProperty, new Binding("!" + calendarFlagPath));
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        rows.Children.Add(list);

        return rows;
    }

    /// <summary>
    /// The localization extension is called directly, outside markup. When it yields a binding, the
    /// property is bound to it so the text can follow the binding's updates. Any other result is
    /// set once as a fixed value.
    /// </summary>
    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string text)
    {
        var value = new LocExtension(text).ProvideValue(null!);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    /// <summary>
    /// The observable looks up the key through the control's resource tree and pushes a new value
    /// whenever the lookup result changes.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        target.Bind(property, target.GetResourceObservable(key));
    }
}
