/*
 * Builds the pay run's item rows. The selection row's checkbox is two-way bound to IsSelected. The
 * amount row's three text boxes write hours or pay, bonus and vacation pay back to the item,
 * beside a read-only gross text. AmountBox gives each box the same setup: form style, two-way
 * binding, decimal-only input and its grid column.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using ZentaVia.Behaviors;

namespace ZentaVia.Modals;

public partial class PayRunModals
{
    /// <summary>Step 1: an employee with a tick box, and their position, pay type and province.</summary>
    private static Control BuildEmployeeSelectionItem()
    {
        var detail = BoundText("Detail", 12, null, "TextTertiaryBrush");
        // The name and detail sit inside the checkbox's content, so clicking either one toggles
        // the selection.
        var check = new CheckBox { Content = new StackPanel { Children = { BoundText("Name", 14, FontWeight.Medium, "TextPrimaryBrush"), detail } } };
        check.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
        return new Border { Padding = new Thickness(4, 2), Child = check };
    }

    /// <summary>Step 2: the employee, then hours or pay, bonus and vacation pay to type, and the gross.</summary>
    private static Control BuildAmountRowItem()
    {
        var name = new StackPanel { Children = { BoundText("EmployeeName", 14, FontWeight.Medium, "TextPrimaryBrush"), BoundText("Hint", 12, null, "TextTertiaryBrush") } };
        var gross = BoundText("GrossText", 14, FontWeight.Medium, "TextPrimaryBrush");
        gross.HorizontalAlignment = HorizontalAlignment.Right;
        gross.VerticalAlignment = VerticalAlignment.Center;
        // The gross goes in column 4, the last of five; AmountBox fills columns 1 to 3 and the
        // name takes column 0.
        Grid.SetColumn(gross, 4);
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("2*,1.2*,1.2*,1.2*,1.2*"),
            Margin = new Thickness(0, 4),
            Children = { name, AmountBox(1, "HoursOrPay"), AmountBox(2, "Bonus"), AmountBox(3, "VacationPay"), gross }
        };
    }

    private static TextBox AmountBox(int column, string path)
    {
        // The 12-unit right margin separates the boxes, and the placeholder shows 0.00 while the
        // bound text is empty.
        var box = new TextBox { Margin = new Thickness(0, 0, 12, 0), PlaceholderText = "0.00" };
        box.Classes.Add("form-input");
        // TwoWay sends typed text back to the item's property, so the gross can follow the entered
        // amounts.
        box.Bind(TextBox.TextProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        NumericInputBehavior.SetIsDecimalOnly(box, true);
        Grid.SetColumn(box, column);
        return box;
    }
}
