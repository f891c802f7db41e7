/*
 * Builds the visual tree for one recurring-invoice row in code. The row is a bordered horizontal
 * strip of text cells followed by an actions cell of icon buttons. Cell text and button visibility
 * bind to the row's own data context. Column widths and commands bind through CreatePageBinding to
 * the DataContext of the nearest ItemsControl ancestor, so those bindings resolve only once the
 * row sits inside one. Tooltips and accessibility names come from LocExtension via SetLocalized.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using ZentaVia.Controls.DravonexTable;
using ZentaVia.Localization;

namespace ZentaVia.Views;

public partial class InvoicesPage : UserControl
{
    private static object BuildRecurringInvoiceRow(IServiceProvider serviceProvider)
    {
        var row = new Border
        {
            Padding = new Thickness(24.0, 0.0, 0.0, 0.0),
            BorderThickness = new Thickness(0.0, 0.0, 0.0, 1.0),
            MinHeight = 56.0
        };
        // The brush follows the "BorderBrush" resource as an observable, so it updates if that
        // resource changes after the row is built.
        row.Bind(Border.BorderBrushProperty, row.GetResourceObservable("BorderBrush"));

        var cells = new StackPanel { Orientation = Orientation.Horizontal };
        row.Child = cells;

        var headerCell = CreateTextCell("Header", "HeaderWidth");
        headerCell.FontWeight = FontWeight.Medium;
        cells.Children.Add(headerCell);
        cells.Children.Add(CreateTextCell("Date", "DateWidth"));
        cells.Children.Add(CreateTextCell("CustomerName", "CustomerWidth"));
        cells.Children.Add(CreateTextCell("InvoiceNumber", "InvoiceWidth"));
        cells.Children.Add(CreateTextCell("Total", "AmountWidth"));

        // The actions cell is built directly rather than through CreateTextCell because it holds
        // controls, not bound text.
        var actionsCell = new DravonexTableCell { ShowSeparator = false };
        actionsCell.Bind(DravonexTableCell.ColumnWidthProperty, CreatePageBinding("InvoiceColumnState.ActionsWidth"));
        cells.Children.Add(actionsCell);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 4.0
        };
        actionsCell.CellContent = actions;

        var viewButton = CreateIconButton(serviceProvider, "View Invoice", true, "ShowInvoicePreviewCommand",
            "M12 4.5C7 4.5 2.73 7.61 1 12c1.73 4.39 6 7.5 11 7.5s9.27-3.11 11-7.5c-1.73-4.39-6-7.5-11-7.5zM12 17c-2.76 0-5-2.24-5-5s2.24-5 5-5 5 2.24 5 5-2.24 5-5 5zm0-8c-1.66 0-3 1.34-3 3s1.34 3 3 3 3-1.34 3-3-1.34-3-3-3z");
        // The view button appears only when the row item's ShowInvoicePreview is true.
        viewButton.Bind(Visual.IsVisibleProperty, new Binding("ShowInvoicePreview"));
        actions.Children.Add(viewButton);

        var pauseButton = CreateIconButton(serviceProvider, "Pause", false, "TogglePauseCommand",
            "M6 19h4V5H6v14zm8-14v14h4V5h-4z");
        // Pause and Resume share TogglePauseCommand; the "!" negation here and the plain binding
        // below mean exactly one of the two shows for any IsPaused value.
        pauseButton.Bind(Visual.IsVisibleProperty, new Binding("!IsPaused"));
        actions.Children.Add(pauseButton);

        var resumeButton = CreateIconButton(serviceProvider, "Resume", false, "TogglePauseCommand",
            "M8 5v14l11-7z");
        resumeButton.Bind(Visual.IsVisibleProperty, new Binding("IsPaused"));
        actions.Children.Add(resumeButton);

        // With no visibility binding, the delete button shows on every row.
        var deleteButton = CreateIconButton(serviceProvider, "Delete", true, "DeleteInvoiceCommand",
            "M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z");
        actions.Children.Add(deleteButton);

        return row;
    }

    private static DravonexTableCell CreateTextCell(string textPath, string widthProperty)
    {
        var cell = new DravonexTableCell();
        cell.Bind(DravonexTableCell.TextProperty, new Binding(textPath));
        cell.Bind(DravonexTableCell.ColumnWidthProperty, CreatePageBinding("InvoiceColumnState." + widthProperty));
        return cell;
    }

    private static Button CreateIconButton(IServiceProvider serviceProvider, string textKey, bool setAutomationName, string commandPath, string iconData)
    {
        var button = new Button();
        button.Classes.Add("icon-button");
        // Every button gets a localized tooltip, but only those created with setAutomationName
        // true also get an automation name, so Pause and Resume have a tooltip only.
        SetLocalized(button, ToolTip.TipProperty, textKey, serviceProvider);
        if (setAutomationName)
            SetLocalized(button, AutomationProperties.NameProperty, textKey, serviceProvider);
        button.Bind(Button.CommandProperty, CreatePageBinding(commandPath));
        // An empty Binding resolves to the current data context, so each command receives this
        // row's item as its parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.Content = new PathIcon
        {
            Data = Geometry.Parse(iconData),
            Width = 16.0,
            Height = 16.0
        };
        return button;
    }

    private static Binding CreatePageBinding(string path)
    {
        // The source is the ItemsControl itself, so the path is prefixed to reach its view model.
        // For example, "InvoiceColumnState.DateWidth" becomes
        // "DataContext.InvoiceColumnState.DateWidth".
        return new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        };
    }

    private static void SetLocalized(Control control, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
    {
        var value = new LocExtension(key).ProvideValue(serviceProvider);
        // ProvideValue may return either a binding or a plain value, so the property is bound in
        // the first case and set once in the second.
        if (value is BindingBase binding)
            control.Bind(property, binding);
        else
            control.SetValue(property, value);
    }
}
