/*
 * Builds, in code, the row template for the revenue list; each row is a horizontal strip of table
 * cells for one revenue item. The constructor installs the template, and the template calls one
 * builder per column in display order. Two binding helpers drive everything. ItemBinding reads
 * from the row's own item. PageBinding climbs to the enclosing ItemsControl and reads from the
 * page view model, which supplies column widths, column visibility and every command. Brushes come
 * from resource observables rather than fixed values.
 */
using ZentaVia.Controls.DravonexTable;
using ZentaVia.Converters;
using ZentaVia.Localization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace ZentaVia.Views;

/// <summary>
/// The Revenue page. This part builds the row template of the revenue list: selection
/// checkbox, data cells and the row's action buttons.
/// </summary>
public partial class RevenuePage : UserControl
{
    public RevenuePage()
    {
        InitializeComponent();
        // Rows exists only after InitializeComponent has loaded the markup, so the template must
        // be set afterwards. The lambda ignores the item and the name scope and builds a fresh
        // tree per row; every per-item value reaches the tree through bindings against the row's
        // DataContext.
        Rows.ItemTemplate = new FuncDataTemplate<ViewModels.RevenueDisplayItem>((_, _) => BuildRevenueRow());
    }

    /// <summary>A row's check box changed: the page counts the selection again.</summary>
    private void OnRowCheckBoxClick(object? sender, RoutedEventArgs e) => (DataContext as ViewModels.RevenuePageViewModel)?.UpdateSelection();

    /// <summary>
    /// Builds one revenue row. Cell widths, column visibility and row commands come from
    /// the page view model found on the enclosing items control.
    /// </summary>
    private Control BuildRevenueRow()
    {
        var row = new Border
        {
            Padding = new Thickness(24, 0, 0, 0),
            BorderThickness = new Thickness(0, 0, 0, 1),
            MinHeight = 52
        };
        BindResource(row, Border.BorderBrushProperty, "BorderBrush");
        // Adds the "highlighted-row" style class while the item's IsHighlighted is true and
        // removes it when it turns false.
        row.BindClass("highlighted-row", ItemBinding("IsHighlighted"), null);

        var cells = new StackPanel { Orientation = Orientation.Horizontal };
        row.Child = cells;

        cells.Children.Add(BuildSelectionColumn());
        cells.Children.Add(BuildIdCell());
        cells.Children.Add(BuildCustomerCell());
        cells.Children.Add(BuildProductCell());
        cells.Children.Add(CreateTextCell("Date", "DateText"));
        cells.Children.Add(CreateTextCell("Quantity", "QuantityText"));
        cells.Children.Add(CreateTextCell("UnitPrice", "UnitPriceText"));
        cells.Children.Add(CreateTextCell("Shipping", "ShippingText"));
        cells.Children.Add(CreateTextCell("Tax", "TaxText"));
        cells.Children.Add(BuildDiscountCell());
        cells.Children.Add(BuildTotalCell());
        cells.Children.Add(BuildReceiptCell());
        cells.Children.Add(BuildStatusCell());
        cells.Children.Add(BuildInvoiceCell());
        cells.Children.Add(BuildActionsCell());

        return row;
    }

    private Control BuildSelectionColumn()
    {
        var panel = new Panel();
        // Width and visibility apply to the whole selection column, so hiding checkboxes removes
        // the column's space, not just the box.
        panel.Bind(Layoutable.WidthProperty, PageBinding("ColumnWidths.Checkbox"));
        panel.Bind(Visual.IsVisibleProperty, PageBinding("Selection.ShowCheckboxes"));

        var checkBox = new CheckBox
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        checkBox.Bind(ToggleButton.IsCheckedProperty, ItemBinding("IsSelected"));
        // ToggleButton flips IsChecked before it raises Click, and IsChecked binds two-way by
        // default. So IsSelected already holds the new value when UpdateSelection recounts.
        checkBox.AddHandler(Button.ClickEvent, OnRowCheckBoxClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        panel.Children.Add(checkBox);

        return panel;
    }

    private static Control BuildIdCell()
    {
        // CreateCell("Id") binds the width to ColumnWidths.Id and the visibility to ShowIdColumn
        // on the page view model.
        var cell = CreateCell("Id");

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };

        var recurringIcon = CreateIcon("M12 4V1L8 5l4 4V6c3.31 0 6 2.69 6 6 0 1.01-.25 1.97-.7 2.8l1.46 1.46C19.54 15.03 20 13.57 20 12c0-4.42-3.58-8-8-8zm0 14c-3.31 0-6-2.69-6-6 0-1.01.25-1.97.7-2.8L5.24 7.74C4.46 8.97 4 10.43 4 12c0 4.42 3.58 8 8 8v3l4-4-4-4v3z", 12);
        // The repeat icon sits left of the id only for recurring items; when hidden it takes no
        // space, so the id shifts left.
        recurringIcon.Bind(Visual.IsVisibleProperty, ItemBinding("IsRecurring"));
        SetTip(recurringIcon, "Created by a recurring schedule");
        BindResource(recurringIcon, PathIcon.ForegroundProperty, "TextTertiaryBrush");
        content.Children.Add(recurringIcon);

        var idText = new TextBlock
        {
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        idText.Bind(TextBlock.TextProperty, ItemBinding("Id"));
        BindResource(idText, TextBlock.ForegroundProperty, "TextPrimaryBrush");
        content.Children.Add(idText);

        cell.CellContent = content;
        return cell;
    }

    private static Control BuildCustomerCell()
    {
        var cell = CreateCell("Customer");

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            VerticalAlignment = VerticalAlignment.Center
        };

        // A 32×32 border with corner radius 16, half its size, gives a round avatar; ClipToBounds
        // keeps the image within the border.
        var avatar = new Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(16),
            Margin = new Thickness(0, 0, 10, 0),
            ClipToBounds = true
        };
        Grid.SetColumn(avatar, 0);
        BindResource(avatar, Border.BackgroundProperty, "PrimaryBrush");

        var avatarContent = new Panel();

        var initials = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        initials.Bind(TextBlock.TextProperty, ItemBinding("CustomerInitials"));
        // The leading "!" negates the bound boolean. Initials and image bind to opposite values of
        // HasCustomerImage, so exactly one of them shows in the avatar.
        initials.Bind(Visual.IsVisibleProperty, ItemBinding("!HasCustomerImage"));
        avatarContent.Children.Add(initials);

        var image = new Image { Stretch = Stretch.UniformToFill };
        image.Bind(Image.SourceProperty, ItemBinding("CustomerImage"));
        image.Bind(Visual.IsVisibleProperty, ItemBinding("HasCustomerImage"));
        avatarContent.Children.Add(image);

        avatar.Child = avatarContent;
        grid.Children.Add(avatar);

        var name = new TextBlock
        {
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, ItemBinding("CustomerName"));
        BindResource(name, TextBlock.ForegroundProperty, "TextPrimaryBrush");
        grid.Children.Add(name);

        cell.CellContent = grid;
        return cell;
    }

    private static Control BuildProductCell()
    {
        var cell = CreateCell("Product");

        // Name and suffix are two Runs in one TextBlock, so character trimming applies to the
        // combined text and the suffix is cut first when the column is narrow.
        var productName = new Run();
        productName.Bind(Run.TextProperty, ItemBinding("ProductName"));

        var productSuffix = new Run { FontStyle = FontStyle.Italic };
        productSuffix.Bind(Run.TextProperty, ItemBinding("ProductSuffix"));
        BindResource(productSuffix, TextElement.ForegroundProperty, "TextTertiaryBrush");

        cell.CellContent = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Inlines = new InlineCollection { productName, productSuffix }
        };
        return cell;
    }

    private static Control BuildDiscountCell()
    {
        var cell = CreateCell("Discount");

        var discount = new TextBlock
        {
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center
        };
        discount.Bind(TextBlock.TextProperty, ItemBinding("DiscountText"));
        // The discount text always uses ErrorBrush, whatever its value.
        BindResource(discount, TextBlock.ForegroundProperty, "ErrorBrush");

        cell.CellContent = discount;
        return cell;
    }

    private static Control BuildTotalCell()
    {
        var cell = CreateCell("Total");
        // Both TextBlocks share this Panel and show the same TotalText. IsPaid selects which one
        // is visible, so only the colour changes: SuccessBrush when paid, TextPrimaryBrush
        // otherwise.
        var panel = new Panel();

        var paidTotal = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center
        };
        paidTotal.Bind(TextBlock.TextProperty, ItemBinding("TotalText"));
        BindResource(paidTotal, TextBlock.ForegroundProperty, "SuccessBrush");
        paidTotal.Bind(Visual.IsVisibleProperty, ItemBinding("IsPaid"));
        panel.Children.Add(paidTotal);

        var total = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center
        };
        total.Bind(TextBlock.TextProperty, ItemBinding("TotalText"));
        BindResource(total, TextBlock.ForegroundProperty, "TextPrimaryBrush");
        total.Bind(Visual.IsVisibleProperty, ItemBinding("!IsPaid"));
        panel.Children.Add(total);

        cell.CellContent = panel;
        return cell;
    }

    private static Control BuildReceiptCell()
    {
        var cell = CreateCell("Receipt");

        // Three icons overlap in one Panel, each driven by its own flag. Which mark shows depends
        // entirely on HasReceipt, IsReceiptNotApplicable and IsReceiptMissing. If two are true
        // they draw on top of each other; if none is, the cell is empty.
        var panel = new Panel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        var hasReceipt = CreateIcon("M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z", 16);
        BindResource(hasReceipt, PathIcon.ForegroundProperty, "SuccessBrush");
        hasReceipt.Bind(Visual.IsVisibleProperty, ItemBinding("HasReceipt"));
        panel.Children.Add(hasReceipt);

        var notApplicable = CreateIcon("M19 13H5v-2h14v2z", 16);
        BindResource(notApplicable, PathIcon.ForegroundProperty, "TextTertiaryBrush");
        notApplicable.Bind(Visual.IsVisibleProperty, ItemBinding("IsReceiptNotApplicable"));
        panel.Children.Add(notApplicable);

        var missing = CreateIcon("M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z", 16);
        BindResource(missing, PathIcon.ForegroundProperty, "TextTertiaryBrush");
        missing.Bind(Visual.IsVisibleProperty, ItemBinding("IsReceiptMissing"));
        panel.Children.Add(missing);

        cell.CellContent = panel;
        return cell;
    }

    /// <summary>
    /// This builder is an instance method, unlike its neighbours, because it looks up
    /// TranslateConverter through this control's resources.
    /// </summary>
    private Control BuildStatusCell()
    {
        var cell = CreateCell("Status");

        var badge = new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(8, 4, 8, 4),
            CornerRadius = new CornerRadius(4),
            ClipToBounds = true
        };
        // Badge background and text colour both come from converters applied to Status, so the
        // badge colours follow the status value alone.
        badge.Bind(Border.BackgroundProperty, ItemBinding("Status", StatusConverters.TransactionStatusBackground));

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center
        };

        var statusText = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The resource is looked up once, when the row is built. If it is not found, the as-cast
        // yields null and the binding shows Status without a converter.
        statusText.Bind(TextBlock.TextProperty, ItemBinding("Status", this.FindResource("TranslateConverter") as IValueConverter));
        statusText.Bind(TextBlock.ForegroundProperty, ItemBinding("Status", StatusConverters.TransactionStatusForeground));
        content.Children.Add(statusText);

        var noteIcon = CreateIcon("M11 7h2v2h-2zm0 4h2v6h-2zm1-9C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.41 0-8-3.59-8-8s3.59-8 8-8 8 3.59 8 8-3.59 8-8 8z", 12);
        noteIcon.VerticalAlignment = VerticalAlignment.Center;
        // The note icon reuses the status foreground converter, so it matches the text colour. Its
        // tooltip shows StatusNote, and it appears only when HasStatusNote is true.
        noteIcon.Bind(PathIcon.ForegroundProperty, ItemBinding("Status", StatusConverters.TransactionStatusForeground));
        noteIcon.Bind(Visual.IsVisibleProperty, ItemBinding("HasStatusNote"));
        noteIcon.Bind(ToolTip.TipProperty, ItemBinding("StatusNote"));
        content.Children.Add(noteIcon);

        badge.Child = content;
        cell.CellContent = badge;
        return cell;
    }

    private static Control BuildInvoiceCell()
    {
        var cell = CreateCell("Invoice");

        var link = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        link.Classes.Add("link-button");
        link.Bind(ContentControl.ContentProperty, ItemBinding("InvoiceId"));
        // The command is read from the page view model, and the parameter is this row's InvoiceId
        // string, not the item. The link hides when HasInvoice is false.
        link.Bind(Button.CommandProperty, PageBinding("OpenInvoiceCommand"));
        link.Bind(Button.CommandParameterProperty, ItemBinding("InvoiceId"));
        link.Bind(Visual.IsVisibleProperty, ItemBinding("HasInvoice"));

        cell.CellContent = link;
        return cell;
    }

    private static Control BuildActionsCell()
    {
        // Actions has no Show…Column property to bind, so visibility is skipped and the column is
        // always present. It is also the last column, which is why its separator is off.
        var cell = CreateCell("Actions", bindVisibility: false);
        cell.ShowSeparator = false;

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 4
        };

        var acceptIcon = CreateIcon("M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z", 16);
        // Unlike the other action icons, the accept icon is coloured with WarningBrush; it only
        // appears while IsPendingAcceptance is true.
        BindResource(acceptIcon, PathIcon.ForegroundProperty, "WarningBrush");
        actions.Children.Add(CreateActionButton("Generated from a schedule. Click to accept.", "AcceptRecurringCommand", acceptIcon, "IsPendingAcceptance"));

        actions.Children.Add(CreateActionButton("View Receipt", "ViewReceiptCommand",
            CreateIcon("M18 17H6v-2h12v2zm0-4H6v-2h12v2zm0-4H6V7h12v2zM3 22l1.5-1.5L6 22l1.5-1.5L9 22l1.5-1.5L12 22l1.5-1.5L15 22l1.5-1.5L18 22l1.5-1.5L21 22V2l-1.5 1.5L18 2l-1.5 1.5L15 2l-1.5 1.5L12 2l-1.5 1.5L9 2 7.5 3.5 6 2 4.5 3.5 3 2v20z", 16),
            "HasReceipt"));

        actions.Children.Add(CreateActionButton("Edit", "EditCommand",
            CreateIcon("M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z", 16),
            "!IsLocked"));

        // A null visibility flag leaves IsVisible unbound, so Duplicate shows on every row.
        actions.Children.Add(CreateActionButton("Duplicate", "DuplicateCommand",
            CreateIcon("M16 1H4c-1.1 0-2 .9-2 2v14h2V3h12V1zm3 4H8c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h11c1.1 0 2-.9 2-2V7c0-1.1-.9-2-2-2zm0 16H8V7h11v14z", 16),
            null));

        actions.Children.Add(CreateActionButton("Mark as Lost / Damaged", "MarkAsLostDamagedCommand",
            CreateIcon("M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-2h2v2zm0-4h-2V7h2v6z", 16),
            "CanMarkAsLostDamaged", null, "warning"));

        actions.Children.Add(CreateActionButton("Undo Lost / Damaged", "UndoLostDamagedCommand",
            CreateIcon("M12.5 8c-2.65 0-5.05.99-6.9 2.6L2 7v9h9l-3.62-3.62c1.39-1.16 3.16-1.88 5.12-1.88 3.54 0 6.55 2.31 7.6 5.5l2.37-.78C21.08 11.03 17.15 8 12.5 8z", 16),
            "IsLostDamaged", null, "warning"));

        actions.Children.Add(CreateActionButton("Mark as Returned", "MarkAsReturnedCommand",
            CreateIcon("M12 5V1L7 6l5 5V7c3.31 0 6 2.69 6 6s-2.69 6-6 6-6-2.69-6-6H4c0 4.42 3.58 8 8 8s8-3.58 8-8-3.58-8-8-8z", 16),
            "CanMarkAsReturned"));

        actions.Children.Add(CreateActionButton("Undo Return", "UndoReturnCommand",
            CreateIcon("M12.5 8c-2.65 0-5.05.99-6.9 2.6L2 7v9h9l-3.62-3.62c1.39-1.16 3.16-1.88 5.12-1.88 3.54 0 6.55 2.31 7.6 5.5l2.37-.78C21.08 11.03 17.15 8 12.5 8z", 16),
            "IsReturned"));

        actions.Children.Add(CreateActionButton("Create Invoice", "CreateInvoiceCommand",
            CreateIcon("M14 2H6c-1.1 0-2 .9-2 2v16c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V8l-6-6zm1 10h-4v1h3c.55 0 1 .45 1 1v3c0 .55-.45 1-1 1h-1v1h-2v-1H9v-2h4v-1h-3c-.55 0-1-.45-1-1v-3c0-.55.45-1 1-1h1V9h2v1h2v2zm-2-4V3.5L17.5 8H13z", 16),
            "CanCreateInvoice"));

        // The only action with an explicit parameter, InvoiceId. The others receive the whole row
        // item through CreateActionButton's default binding.
        actions.Children.Add(CreateActionButton("View Invoice", "OpenInvoiceCommand",
            CreateIcon("M19 19H5V5h7V3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2v-7h-2v7zM14 3v2h3.59l-9.83 9.83 1.41 1.41L19 6.41V10h2V3h-7z", 16),
            "HasInvoice", ItemBinding("InvoiceId")));

        // Delete shows only when the item has no invoice, the opposite flag of View Invoice, so a
        // row never offers both.
        actions.Children.Add(CreateActionButton("Delete", "DeleteCommand",
            CreateIcon("M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z", 16),
            "!HasInvoice", null, "danger"));

        cell.CellContent = actions;
        return cell;
    }

    /// <summary>
    /// The column name builds both page paths. For example, "Tax" binds ColumnWidths.Tax and
    /// ShowTaxColumn, so a new column needs matching members on the page view model.
    /// </summary>
    private static DravonexTableCell CreateCell(string column, bool bindVisibility = true)
    {
        var cell = new DravonexTableCell();
        cell.Bind(DravonexTableCell.ColumnWidthProperty, PageBinding($"ColumnWidths.{column}"));
        if (bindVisibility)
            cell.Bind(DravonexTableCell.IsColumnVisibleProperty, PageBinding($"Show{column}Column"));
        return cell;
    }

    private static DravonexTableCell CreateTextCell(string column, string textPath)
    {
        var cell = CreateCell(column);
        // Plain text columns put their text on the cell's Text property instead of building child
        // content.
        cell.Bind(DravonexTableCell.TextProperty, ItemBinding(textPath));
        return cell;
    }

    /// <summary>
    /// The visibleWhen path is bound on the item and may start with "!" to negate. extraClasses
    /// adds style classes such as "warning" or "danger" next to "icon-button".
    /// </summary>
    private static Button CreateActionButton(string tip, string command, PathIcon icon, string? visibleWhen,
        Binding? parameter = null, params string[] extraClasses)
    {
        var button = new Button { Content = icon };
        button.Classes.Add("icon-button");
        button.Classes.AddRange(extraClasses);
        SetTip(button, tip);
        button.Bind(Button.CommandProperty, PageBinding(command));
        // A Binding with no path binds to the DataContext itself, so without an explicit parameter
        // the command receives this row's item.
        button.Bind(Button.CommandParameterProperty, parameter ?? new Binding());
        if (visibleWhen != null)
            button.Bind(Visual.IsVisibleProperty, ItemBinding(visibleWhen));
        return button;
    }

    /// <summary>
    /// Geometry.Parse runs on every call, so each icon gets its own geometry. Malformed path data
    /// throws while the row is being built.
    /// </summary>
    private static PathIcon CreateIcon(string data, double size) => new()
    {
        Data = Geometry.Parse(data),
        Width = size,
        Height = size
    };

    private static Binding ItemBinding(string path, IValueConverter? converter = null) => new(path)
    {
        Converter = converter
    };

    /// <summary>
    /// FindAncestor with AncestorType ItemsControl stops at the nearest ItemsControl above the row.
    /// "DataContext." is prepended so paths such as "OpenInvoiceCommand" resolve on that control's
    /// view model rather than on the row item.
    /// </summary>
    private static Binding PageBinding(string path) => new("DataContext." + path)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
        {
            AncestorType = typeof(ItemsControl)
        }
    };

    private static void BindResource(StyledElement target, AvaloniaProperty property, string key)
    {
        // GetResourceObservable pushes a new value whenever the resource for the key changes, so
        // brushes follow a theme switch without rebuilding rows.
        target.Bind(property, target.GetResourceObservable(key));
    }

    private static void SetTip(Control control, string text)
    {
        // The text passes through LocExtension; ProvideValue runs outside markup with a null
        // service provider, and its result becomes the tooltip content.
        ToolTip.SetTip(control, new LocExtension(text).ProvideValue(null!));
    }
}
