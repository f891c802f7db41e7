/*
 * Builds each employee table row in code rather than markup: the constructor installs a data
 * template that calls BuildEmployeeRow once per EmployeeDisplayItem. Text cells and icons bind to
 * the row item. Column widths, column visibility and commands bind to the DataContext of the
 * nearest ItemsControl ancestor. Each action button passes its row item as the command parameter,
 * so one shared command serves every row.
 */
using ZentaVia.Controls.DravonexTable;
using ZentaVia.Localization;
using ZentaVia.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

namespace ZentaVia.Views;

/// <summary>
/// Employees page for managing employee records.
/// </summary>
public partial class EmployeesPage : UserControl
{
    public EmployeesPage()
    {
        InitializeComponent();
        // InitializeComponent must run first so that Rows exists. The template ignores its
        // arguments; each row picks up its item through the inherited DataContext.
        Rows.ItemTemplate = new FuncDataTemplate<EmployeeDisplayItem>((_, _) => BuildEmployeeRow());
    }

    /// <summary>
    /// Builds the layout of one employee row in the employees table.
    /// </summary>
    private Control BuildEmployeeRow()
    {
        // This lookup runs once for each row built. If the resource is missing or is not an
        // IValueConverter, the result is null and the translated cells show raw values.
        var translateConverter = this.FindResource("TranslateConverter") as IValueConverter;

        var border = new Border
        {
            Padding = new Thickness(24, 0, 0, 0),
        };
        // Binding to the resource observable lets the brush update when the resource changes,
        // unlike a one-time lookup.
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("BorderBrush"));
        border.BorderThickness = new Thickness(0, 0, 0, 1);
        border.MinHeight = 52;

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        border.Child = row;

        row.Children.Add(CreateTextCell("Name", null, "ColumnWidths.NameColumn", "ShowNameColumn"));
        row.Children.Add(CreateTextCell("Position", null, "ColumnWidths.PositionColumn", "ShowPositionColumn"));
        // Only EmploymentType and Status pass through the converter; Name, Position and PayRate
        // are shown as they are.
        row.Children.Add(CreateTextCell("EmploymentType", translateConverter, "ColumnWidths.EmploymentTypeColumn", "ShowEmploymentTypeColumn"));
        row.Children.Add(CreateTextCell("PayRate", null, "ColumnWidths.PayRateColumn", "ShowPayRateColumn"));
        row.Children.Add(CreateTextCell("Status", translateConverter, "ColumnWidths.StatusColumn", "ShowStatusColumn"));

        // Actions column
        var actionsCell = new DravonexTableCell();
        // Unlike the text cells, the actions cell has no visibility binding and no text binding.
        actionsCell.Bind(DravonexTableCell.ColumnWidthProperty, ViewModelBinding("ColumnWidths.ActionsColumn"));
        actionsCell.ShowSeparator = false;

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 4,
        };
        actionsCell.CellContent = actions;

        var editButton = CreateActionButton("OpenEditModalCommand", new PathIcon
        {
            Data = Geometry.Parse("M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z"),
            Width = 16,
            Height = 16,
        });
        // ProvideValue is called without a service provider, and its result is handed to SetTip,
        // which accepts either a binding or a plain value.
        SetTip(editButton, new LocExtension("Edit").ProvideValue(null!));
        actions.Children.Add(editButton);

        var recordOfEmploymentButton = CreateActionButton("OpenRecordOfEmploymentCommand", new PathIcon
        {
            Data = Geometry.Parse("M14 2H6c-1.1 0-1.99.9-1.99 2L4 20c0 1.1.89 2 1.99 2H18c1.1 0 2-.9 2-2V8l-6-6zm2 16H8v-2h8v2zm0-4H8v-2h8v2zm-3-5V3.5L18.5 9H13z"),
            Width = 16,
            Height = 16,
        });
        SetTip(recordOfEmploymentButton, new LocExtension("Record of Employment").ProvideValue(null!));
        actions.Children.Add(recordOfEmploymentButton);

        var statusIcon = new PathIcon();
        statusIcon.Bind(PathIcon.DataProperty, new Binding("StatusToggleIcon"));
        statusIcon.Width = 16;
        statusIcon.Height = 16;

        var statusButton = CreateActionButton("ToggleStatusCommand", statusIcon);
        // The icon and the tooltip both bind to the row item, so they follow the item's current
        // status.
        statusButton.Bind(ToolTip.TipProperty, new Binding("StatusToggleTooltip") { Converter = translateConverter });
        actions.Children.Add(statusButton);

        row.Children.Add(actionsCell);

        return border;
    }

    private static DravonexTableCell CreateTextCell(string textPath, IValueConverter? converter, string widthPath, string visibilityPath)
    {
        var cell = new DravonexTableCell();
        // This binding has no source, so it resolves against the row item.
        cell.Bind(DravonexTableCell.TextProperty, new Binding(textPath) { Converter = converter });
        cell.Bind(DravonexTableCell.ColumnWidthProperty, ViewModelBinding(widthPath));
        cell.Bind(DravonexTableCell.IsColumnVisibleProperty, ViewModelBinding(visibilityPath));
        return cell;
    }

    private static Button CreateActionButton(string commandPath, PathIcon icon)
    {
        var button = new Button();
        button.Classes.Add("icon-button");
        button.Bind(Button.CommandProperty, ViewModelBinding(commandPath));
        // A path-less binding yields the DataContext itself, which here is the row item.
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.Content = icon;
        return button;
    }

    private static void SetTip(Control control, object? tip)
    {
        // A binding has to be attached with Bind, while any other value is stored directly as the
        // tip.
        if (tip is BindingBase binding)
            control.Bind(ToolTip.TipProperty, binding);
        else
            ToolTip.SetTip(control, tip);
    }

    /// <summary>
    /// Binds to a path on the page view model, reached through the hosting ItemsControl.
    /// </summary>
    private static Binding ViewModelBinding(string path) => new()
    {
        Path = $"DataContext.{path}",
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
        {
            AncestorType = typeof(ItemsControl),
        },
    };
}
