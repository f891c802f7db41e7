/*
 * Builds, in code, the control tree for one row of the quotes table. Each row binds to two
 * sources. Plain relative bindings such as "Id" or "StatusBackground" read the row's own quote
 * item. ViewModelBinding reads the page view model through the nearest ItemsControl ancestor,
 * which supplies column widths, column visibility, send permission and the commands. Every action
 * button sends the row item as its command parameter, except the invoice button, which sends the
 * converted invoice id.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ZentaVia.Controls.DravonexTable;
using ZentaVia.Localization;
using ZentaVia.ViewModels;

namespace ZentaVia.Views;

public partial class QuotesPage : UserControl
{
    /// <summary>
    /// Builds one row of the quotes table for a quote item.
    /// </summary>
    private Control BuildQuoteRow()
    {
        // The `as` cast gives null when the resource is missing or is not a converter. The Status
        // and SendTooltip bindings then show their raw values untranslated.
        var translateConverter = this.FindResource("TranslateConverter") as IValueConverter;

        // The left padding of 24 and the one-pixel bottom border give the row its spacing and a
        // divider line under each row.
        var row = new Border
        {
            Padding = new Thickness(24, 0, 0, 0),
            BorderThickness = new Thickness(0, 0, 0, 1),
            MinHeight = 52
        };
        row.Bind(Border.BorderBrushProperty, row.GetResourceObservable("BorderBrush"));
        // Adds or removes the "highlighted-row" style class as the item's IsHighlighted value
        // changes.
        row.BindClass("highlighted-row", new Binding("IsHighlighted"), null!);

        // Cells are added left to right, so the order of the Add calls below sets the column
        // order.
        var cells = new StackPanel { Orientation = Orientation.Horizontal };
        row.Child = cells;

        var idCell = CreateTextCell("Id", "QuoteNumberColumnWidth", "ShowQuoteNumberColumn");
        idCell.FontWeight = FontWeight.Medium;
        cells.Children.Add(idCell);

        cells.Children.Add(CreateTextCell("DateFormatted", "DateColumnWidth", "ShowDateColumn"));
        cells.Children.Add(CreateTextCell("CustomerName", "CustomerColumnWidth", "ShowCustomerColumn"));
        cells.Children.Add(CreateTextCell("ExpiryDateFormatted", "ValidUntilColumnWidth", "ShowValidUntilColumn"));

        var totalCell = CreateTextCell("TotalFormatted", "TotalColumnWidth", "ShowTotalColumn");
        totalCell.FontWeight = FontWeight.Medium;
        cells.Children.Add(totalCell);

        // Status badge
        var statusCell = new DravonexTableCell();
        // The status cell is built by hand rather than with CreateTextCell because it holds a
        // badge control instead of text. It still takes the same width and visibility bindings.
        statusCell.Bind(DravonexTableCell.ColumnWidthProperty, ViewModelBinding("ColumnWidths.StatusColumnWidth"));
        statusCell.Bind(DravonexTableCell.IsColumnVisibleProperty, ViewModelBinding("ShowStatusColumn"));

        var badge = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 4, 8, 4),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        badge.Bind(Border.BackgroundProperty, new Binding("StatusBackground"));

        var statusText = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Medium
        };
        // Status is shown through the translate converter, while the badge colours come straight
        // from the item.
        statusText.Bind(TextBlock.TextProperty, new Binding("Status") { Converter = translateConverter });
        statusText.Bind(TextBlock.ForegroundProperty, new Binding("StatusForeground"));
        badge.Child = statusText;

        statusCell.CellContent = badge;
        cells.Children.Add(statusCell);

        // Actions
        var actionsCell = new DravonexTableCell { ShowSeparator = false };
        // The actions cell binds only its width, so it is never hidden by a column-visibility
        // setting. It also draws no separator.
        actionsCell.Bind(DravonexTableCell.ColumnWidthProperty, ViewModelBinding("ColumnWidths.ActionsColumnWidth"));

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 4
        };
        actionsCell.CellContent = actions;

        // The first argument is SVG path data, parsed into the button's 16×16 icon.
        var viewButton = CreateIconButton(
            "M12 4.5C7 4.5 2.73 7.61 1 12c1.73 4.39 6 7.5 11 7.5s9.27-3.11 11-7.5c-1.73-4.39-6-7.5-11-7.5zM12 17c-2.76 0-5-2.24-5-5s2.24-5 5-5 5 2.24 5 5-2.24 5-5 5zm0-8c-1.66 0-3 1.34-3 3s1.34 3 3 3 3-1.34 3-3-1.34-3-3-3z",
            "ViewQuoteCommand");
        // Localize is evaluated once, here, while the row is built.
        ToolTip.SetTip(viewButton, Localize("View Quote"));
        actions.Children.Add(viewButton);

        var editButton = CreateIconButton(
            "M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z",
            "EditQuoteCommand");
        ToolTip.SetTip(editButton, Localize("Edit Quote"));
        editButton.Bind(Visual.IsVisibleProperty, new Binding("CanEdit"));
        actions.Children.Add(editButton);

        var sendButton = CreateIconButton(
            "M2.01 21L23 12 2.01 3 2 10l15 2-15 2z",
            "SendQuoteCommand");
        sendButton.Bind(Visual.IsVisibleProperty, new Binding("CanSend"));
        // Visibility depends on the item's CanSend, but enabling depends on the page-wide
        // CanSendEmails. The button can therefore be shown yet disabled.
        sendButton.Bind(InputElement.IsEnabledProperty, ViewModelBinding("CanSendEmails"));
        // Unlike the other buttons, the send tooltip comes from the item and goes through the
        // translate converter.
        sendButton.Bind(ToolTip.TipProperty, new Binding("SendTooltip") { Converter = translateConverter });
        actions.Children.Add(sendButton);

        var acceptButton = CreateIconButton(
            "M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z",
            "MarkAsAcceptedCommand",
            "success");
        ToolTip.SetTip(acceptButton, Localize("Mark accepted"));
        acceptButton.Bind(Visual.IsVisibleProperty, new Binding("CanAccept"));
        actions.Children.Add(acceptButton);

        var declineButton = CreateIconButton(
            "M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z",
            "MarkAsDeclinedCommand",
            "danger");
        ToolTip.SetTip(declineButton, Localize("Mark declined"));
        declineButton.Bind(Visual.IsVisibleProperty, new Binding("CanDecline"));
        actions.Children.Add(declineButton);

        var convertButton = CreateIconButton(
            "M14 2H6c-1.1 0-2 .9-2 2v16c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V8l-6-6zm1 10h-4v1h3c.55 0 1 .45 1 1v3c0 .55-.45 1-1 1h-1v1h-2v-1H9v-2h4v-1h-3c-.55 0-1-.45-1-1v-3c0-.55.45-1 1-1h1V9h2v1h2v2zm-2-4V3.5L17.5 8H13z",
            "ConvertToInvoiceCommand",
            "info");
        ToolTip.SetTip(convertButton, Localize("Convert to invoice"));
        convertButton.Bind(Visual.IsVisibleProperty, new Binding("CanConvert"));
        actions.Children.Add(convertButton);

        var viewInvoiceButton = CreateIconButton(
            "M19 19H5V5h7V3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2v-7h-2v7zM14 3v2h3.59l-9.83 9.83 1.41 1.41L19 6.41V10h2V3h-7z",
            "ViewInvoiceCommand");
        ToolTip.SetTip(viewInvoiceButton, Localize("View Invoice"));
        viewInvoiceButton.Bind(Visual.IsVisibleProperty, new Binding("HasInvoice"));
        // This binding is set after the one made in CreateIconButton, so it replaces the item
        // binding. ViewInvoiceCommand receives the invoice id instead of the quote.
        viewInvoiceButton.Bind(Button.CommandParameterProperty, new Binding("ConvertedInvoiceId"));
        actions.Children.Add(viewInvoiceButton);

        // The delete button has no visibility binding, so it appears on every row.
        var deleteButton = CreateIconButton(
            "M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z",
            "DeleteQuoteCommand",
            "danger");
        ToolTip.SetTip(deleteButton, Localize("Delete"));
        actions.Children.Add(deleteButton);

        cells.Children.Add(actionsCell);

        return row;
    }

    /// <summary>
    /// For example, ("DateFormatted", "DateColumnWidth", "ShowDateColumn") binds the text to the
    /// item's DateFormatted. The width binds to the view model's ColumnWidths.DateColumnWidth and
    /// the visibility to its ShowDateColumn.
    /// </summary>
    private static DravonexTableCell CreateTextCell(string textPath, string widthName, string visibleName)
    {
        var cell = new DravonexTableCell();
        cell.Bind(DravonexTableCell.TextProperty, new Binding(textPath));
        cell.Bind(DravonexTableCell.ColumnWidthProperty, ViewModelBinding("ColumnWidths." + widthName));
        cell.Bind(DravonexTableCell.IsColumnVisibleProperty, ViewModelBinding(visibleName));
        return cell;
    }

    private static Button CreateIconButton(string geometry, string commandName, params string[] extraClasses)
    {
        var button = new Button();
        button.Classes.Add("icon-button");
        // With no extra classes the params array is empty, and the button keeps only
        // "icon-button".
        foreach (var extraClass in extraClasses)
            button.Classes.Add(extraClass);

        // The command is looked up by name on the page view model, not on the row item.
        button.Bind(Button.CommandProperty, ViewModelBinding(commandName));
        // A Binding with no path binds to the DataContext itself, which is the row's quote item.
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.Content = new PathIcon
        {
            Data = Geometry.Parse(geometry),
            Width = 16,
            Height = 16
        };
        return button;
    }

    private static Binding ViewModelBinding(string path)
    {
        // For example, "ColumnWidths.StatusColumnWidth" becomes
        // "DataContext.ColumnWidths.StatusColumnWidth" on the nearest ItemsControl ancestor. The
        // row must be hosted inside an ItemsControl whose DataContext has these members, or the
        // binding does not resolve.
        return new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        };
    }

    private static object? Localize(string text)
    {
        // The markup extension is run directly with no service provider, and whatever object it
        // returns is used as the tooltip.
        return new LocExtension(text).ProvideValue(null!);
    }
}
