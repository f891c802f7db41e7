/*
 * Builds the availability modal's items in code: a card per rental, a seven-column calendar panel,
 * and a day cell. A card's Edit and Return buttons take their commands from the enclosing
 * ItemsControl's data context and pass their own rental as the parameter. A day cell's background
 * and border come from DayBrush, which builds a brush name from the day's Tone and the part asked
 * for. Today's border is thicker.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using ZentaVia.Converters;

namespace ZentaVia.Modals;

/// <summary>The availability modal's list rows and calendar cells.</summary>
public partial class RentalAvailabilityModal
{
    /// <summary>A rental that is out or reserved: customer, units, dates, status, and its Edit and Return buttons.</summary>
    private static Control BuildActiveRentalItem()
    {
        var card = new Border { Padding = new Thickness(12, 10), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1) };
        Resource(card, Border.BorderBrushProperty, "BorderBrush");
        var lines = new StackPanel { Spacing = 2 };
        // Star then Auto: the customer name takes the remaining width, and the status sits at its
        // own width on the right.
        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        top.Children.Add(BoundText("CustomerName", 13, "TextPrimaryBrush", FontWeight.SemiBold));
        var status = BoundText("Status", 11, "TextSecondaryBrush", FontWeight.Medium);
        Grid.SetColumn(status, 1);
        top.Children.Add(status);
        lines.Children.Add(top);
        lines.Children.Add(BoundText("QuantityText", 12, "TextSecondaryBrush"));
        lines.Children.Add(BoundText("DatesText", 12, "TextTertiaryBrush"));
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 6, 0, 0) };
        buttons.Children.Add(RentalButton("Edit", "EditRentalCommand"));
        buttons.Children.Add(RentalButton("Return", "ReturnRentalCommand"));
        lines.Children.Add(buttons);
        card.Child = lines;
        // The outer border adds the 8-unit gap below each card and leaves the card's own border
        // and padding alone.
        return new Border { Margin = new Thickness(0, 0, 0, 8), Child = card };
    }

    private static Button RentalButton(string textKey, string commandPath)
    {
        var button = Localized(new Button { FontSize = 12, Padding = new Thickness(10, 3) }, ContentControl.ContentProperty, textKey);
        button.Classes.Add("secondary-button");
        // The row's data context is the rental, so the command path starts from the nearest
        // ItemsControl's DataContext, for example DataContext.EditRentalCommand.
        button.Bind(Button.CommandProperty, new Binding($"DataContext.{commandPath}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        // An empty binding passes the row's whole data context, the rental itself, so the command
        // knows which rental to act on.
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }

    /// <summary>
    /// UniformGrid starts a new row after every seventh cell, so the days fall into week rows.
    /// </summary>
    private static Panel BuildCalendarPanel() => new UniformGrid { Columns = 7 };

    /// <summary>A day of the month: its number and free units, coloured by whether the quantity asked is free; today outlined.</summary>
    private static Control BuildDayCell()
    {
        var cell = new Border { Margin = new Thickness(2), MinHeight = 58, Padding = new Thickness(6, 4), CornerRadius = new CornerRadius(6) };
        // No path is given, so the converter gets the whole day. The parameter picks the part: a
        // Tone of "X" gives resource "XLightBrush" for the background and "XBrush" for the border.
        // Today's border is PrimaryBrush, and days outside the month are transparent.
        cell.Bind(Border.BackgroundProperty, new Binding { Converter = DayBrush, ConverterParameter = "LightBrush" });
        cell.Bind(Border.BorderBrushProperty, new Binding { Converter = DayBrush, ConverterParameter = "Brush" });
        // Today gets a 2-unit border and every other day 1, so today stands out even when its
        // colour is unchanged.
        cell.Bind(Border.BorderThicknessProperty, new Binding("IsToday") { Converter = new Avalonia.Data.Converters.FuncValueConverter<bool, Thickness>(t => new Thickness(t ? 2 : 1)) });
        var lines = new StackPanel { Spacing = 2 };
        lines.Children.Add(BoundText("DayText", 12, "TextPrimaryBrush", FontWeight.SemiBold));
        lines.Children.Add(BoundText("FreeText", 11, "TextSecondaryBrush"));
        cell.Child = lines;
        return cell;
    }

    /// <summary>A day's colour: today's border is the primary colour, a day outside the month has none.</summary>
    private static readonly Avalonia.Data.Converters.IValueConverter DayBrush = new Avalonia.Data.Converters.FuncValueConverter<ViewModels.AvailabilityDayDisplay?, string?, IBrush?>(
        (day, part) => day is not { IsInMonth: true } ? Brushes.Transparent
            : StatusConverters.Brush(day.IsToday && part == "Brush" ? "PrimaryBrush" : day.Tone + part));
}
