/*
 * Builds the availability modal's whole visual tree in code. The constructor builds a fixed-size
 * dialog inside a ModalOverlay with three rows: a header, a body (side panel plus month calendar)
 * and a legend. Every changing value comes from bindings by path against the inherited
 * DataContext, so the control keeps no state of its own. Quantity steps, month navigation and
 * closing are left to commands found on that context. Theme brushes come from resource observables
 * and fixed labels from LocExtension. Three chainable helpers (Bound, Resource, Localized) do this
 * and return their target.
 */
using System;
using ZentaVia.Behaviors;
using ZentaVia.Controls;
using ZentaVia.Converters;
using ZentaVia.Localization;
using ZentaVia.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace ZentaVia.Modals;

/// <summary>
/// Availability modal for a rental item: how many are needed, when enough are
/// free, current free and on-rent counts, active and reserved rentals, and a
/// month calendar showing how booked each day is.
/// </summary>
public partial class RentalAvailabilityModal : UserControl
{
    /// <summary>
    /// These four constants are path markup for the icons. Icon parses them with Geometry.Parse
    /// each time an icon is built, so every button gets its own geometry.
    /// </summary>
    private const string CalendarIconPath = "M19 3h-1V1h-2v2H8V1H6v2H5c-1.11 0-1.99.9-1.99 2L3 19c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm0 16H5V8h14v11zM9 10H7v2h2v-2zm4 0h-2v2h2v-2zm4 0h-2v2h2v-2z";
    private const string CloseIconPath = "M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z";
    private const string PreviousIconPath = "M15.41 7.41L14 6l-6 6 6 6 1.41-1.41L10.83 12z";
    private const string NextIconPath = "M8.59 16.59L13.17 12 8.59 7.41 10 6l6 6-6 6-1.41-1.41z";

    public RentalAvailabilityModal()
    {
        // Builds the whole tree synchronously, so Content is set before the constructor returns
        // and bindings resolve as soon as a DataContext arrives.
        InitializeComponent();
    }

    /// <summary>
    /// Wraps the dialog in a ModalOverlay whose IsOpen and closing command bind to the same context
    /// as the header's close button, so both ways of closing run CloseCommand. The dialog asks for
    /// 1140 wide, but its MaxWidth follows the overlay's AvailableWidth through an ancestor lookup,
    /// which resolves only once the dialog sits under the overlay. Rows "Auto,*,Auto" let the
    /// header and legend size to content while the body takes what is left of the 780 maximum
    /// height. Each builder places its own part with Grid.SetRow.
    /// </summary>
    private void InitializeComponent()
    {
        var overlay = new ModalOverlay();
        Bound(overlay, ModalOverlay.IsOpenProperty, "IsOpen");
        Bound(overlay, ModalOverlay.ClosingCommandProperty, "CloseCommand");

        var dialog = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Width = 1140,
            MaxHeight = 780,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            BoxShadow = BoxShadows.Parse("0 8 32 0 #40000000")
        };
        Resource(dialog, Border.BackgroundProperty, "SurfaceBrush");
        Resource(dialog, Border.BorderBrushProperty, "BorderBrush");
        dialog.Bind(MaxWidthProperty, new Binding("AvailableWidth")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ModalOverlay) }
        });

        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        layout.Children.Add(BuildHeader());
        layout.Children.Add(BuildBody());
        layout.Children.Add(BuildLegend());

        dialog.Child = layout;
        overlay.ModalContent = dialog;
        Content = overlay;
    }

    /// <summary>
    /// Header for row 0, in three columns: icon tile, a star-width title block and the close button
    /// at the right edge.
    /// </summary>
    private static Border BuildHeader()
    {
        var header = new Border { Padding = new Thickness(24, 18), BorderThickness = new Thickness(0, 0, 0, 1) };
        Grid.SetRow(header, 0);
        Resource(header, Border.BorderBrushProperty, "BorderBrush");

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

        var iconBox = new Border
        {
            Width = 40,
            Height = 40,
            CornerRadius = new CornerRadius(6),
            Margin = new Thickness(0, 0, 14, 0),
            Child = Icon(CalendarIconPath, 20, "PrimaryBrush")
        };
        Grid.SetColumn(iconBox, 0);
        Resource(iconBox, Border.BackgroundProperty, "PrimaryLightBrush");
        grid.Children.Add(iconBox);

        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        Grid.SetColumn(titles, 1);

        // The title is three runs: the bound item name, a literal ": " and the localized word.
        // Only the last word changes with language, and the item name keeps its own weight and
        // colour.
        var title = new TextBlock { FontSize = 16 };
        var nameRun = new Run { FontWeight = FontWeight.SemiBold };
        Bound(nameRun, Run.TextProperty, "ItemName");
        Resource(nameRun, TextElement.ForegroundProperty, "TextPrimaryBrush");
        title.Inlines!.Add(nameRun);
        title.Inlines.Add(Resource(new Run(": "), TextElement.ForegroundProperty, "TextSecondaryBrush"));
        var availabilityRun = Localized(new Run(), Run.TextProperty, "Availability");
        title.Inlines.Add(Resource(availabilityRun, TextElement.ForegroundProperty, "TextSecondaryBrush"));
        titles.Children.Add(title);

        titles.Children.Add(BoundText("Subtitle", 12, "TextTertiaryBrush"));
        grid.Children.Add(titles);

        var closeButton = new Button
        {
            Width = 32,
            Height = 32,
            VerticalAlignment = VerticalAlignment.Center,
            Content = Icon(CloseIconPath, 16, "TextSecondaryBrush")
        };
        closeButton.Classes.Add("icon-button");
        Grid.SetColumn(closeButton, 2);
        // Binds the same CloseCommand the overlay uses, so the button and the overlay close the
        // modal the same way.
        Bound(closeButton, Button.CommandProperty, "CloseCommand");
        grid.Children.Add(closeButton);

        header.Child = grid;
        return header;
    }

    /// <summary>
    /// Fixed 280-wide side column with the calendar in the rest. Placed in row 1, so it gets the
    /// star height between header and legend.
    /// </summary>
    private Grid BuildBody()
    {
        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("280,*") };
        Grid.SetRow(body, 1);
        body.Children.Add(BuildSidePanel());
        body.Children.Add(BuildCalendar());
        return body;
    }

    /// <summary>
    /// Stacks the quantity stepper, the two status cards, the right-now counts and the rental list.
    /// They sit in a vertical ScrollViewer with horizontal scrolling disabled, so text wraps inside
    /// the 280 column instead of widening it.
    /// </summary>
    private Border BuildSidePanel()
    {
        var side = new Border { BorderThickness = new Thickness(0, 0, 1, 0) };
        Grid.SetColumn(side, 0);
        Resource(side, Border.BorderBrushProperty, "BorderBrush");

        var content = new StackPanel { Margin = new Thickness(22), Spacing = 22 };

        var quantity = new StackPanel { Spacing = 8 };
        quantity.Children.Add(LocalizedText("How many do you need?", 12, "TextSecondaryBrush", FontWeight.SemiBold));

        var stepper = new Grid { ColumnDefinitions = new ColumnDefinitions("36,*,36"), Height = 40, ColumnSpacing = 8 };
        stepper.Children.Add(StepButton("−", "DecrementQuantityCommand", 0));
        // MaxLength 7 caps entry at seven digits, at most 9,999,999.
        var quantityBox = new TextBox
        {
            MaxLength = 7,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
            MinHeight = 40,
            Padding = new Thickness(0)
        };
        Grid.SetColumn(quantityBox, 1);
        // Two-way binding to a string property, so the text is turned into a number on the
        // view-model side. Integer-only input is set through NumericInputBehavior.
        quantityBox.Bind(TextBox.TextProperty, new Binding("QuantityText") { Mode = BindingMode.TwoWay });
        NumericInputBehavior.SetIsIntegerOnly(quantityBox, true);
        Resource(quantityBox, TemplatedControl.ForegroundProperty, "TextPrimaryBrush");
        stepper.Children.Add(quantityBox);
        stepper.Children.Add(StepButton("+", "IncrementQuantityCommand", 2));
        quantity.Children.Add(stepper);

        var fleet = new TextBlock { FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center };
        // The converter turns IsQuantityOverFleet into a brush, so the "Total fleet" line changes
        // colour while that flag is true.
        fleet.Bind(TextBlock.ForegroundProperty, new Binding("IsQuantityOverFleet") { Converter = BoolConverters.ToErrorOrTertiaryBrush });
        fleet.Inlines!.Add(Localized(new Run(), Run.TextProperty, "Total fleet:"));
        fleet.Inlines.Add(" ");
        fleet.Inlines.Add(Bound(new Run(), Run.TextProperty, "TotalFleetCount"));
        quantity.Children.Add(fleet);
        content.Children.Add(quantity);

        // The two cards bind to HasAvailability and to its "!" negation, so exactly one shows at a
        // time. Both show the same NextAvailableText and NextAvailableDetail; only the heading and
        // colours differ.
        content.Children.Add(StatusCard("NEXT AVAILABLE", "SuccessLightBrush", "SuccessBrush", "SuccessTextBrush", "HasAvailability"));
        content.Children.Add(StatusCard("NOT AVAILABLE", "ErrorLightBrush", "ErrorBrush", "ErrorBrush", "!HasAvailability"));

        var rightNow = new StackPanel { Spacing = 8 };
        rightNow.Children.Add(LocalizedText("RIGHT NOW", 12, "TextSecondaryBrush", FontWeight.SemiBold));
        var countsBox = new Border { Padding = new Thickness(14, 12), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1) };
        Resource(countsBox, Border.BackgroundProperty, "SurfaceAltBrush");
        Resource(countsBox, Border.BorderBrushProperty, "BorderBrush");
        var counts = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };

        var free = new StackPanel { Spacing = 2 };
        Grid.SetColumn(free, 0);
        free.Children.Add(BoundText("FreeNowCount", 20, "SuccessBrush", FontWeight.Bold));
        free.Children.Add(LocalizedText("free today", 12, "TextTertiaryBrush"));
        counts.Children.Add(free);

        var onRent = new StackPanel { Spacing = 2, HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(onRent, 1);
        var onRentCount = BoundText("OnRentCount", 20, "WarningBrush", FontWeight.Bold);
        onRentCount.HorizontalAlignment = HorizontalAlignment.Right;
        onRent.Children.Add(onRentCount);
        var onRentLabel = LocalizedText("on rent", 12, "TextTertiaryBrush");
        onRentLabel.HorizontalAlignment = HorizontalAlignment.Right;
        onRent.Children.Add(onRentLabel);
        counts.Children.Add(onRent);

        countsBox.Child = counts;
        rightNow.Children.Add(countsBox);
        content.Children.Add(rightNow);

        var rentals = new StackPanel { Spacing = 8 };
        // The section's visibility follows HasActiveRentals, not the item count of ActiveRentals.
        // The two must be kept consistent, or an empty heading or a hidden list appears.
        Bound(rentals, Visual.IsVisibleProperty, "HasActiveRentals");
        rentals.Children.Add(LocalizedText("Active and Reserved", 12, "TextSecondaryBrush", FontWeight.SemiBold));
        var rentalList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<ActiveRentalDisplay>((_, _) => BuildActiveRentalItem())
        };
        Bound(rentalList, ItemsControl.ItemsSourceProperty, "ActiveRentals");
        rentals.Children.Add(rentalList);
        content.Children.Add(rentals);

        side.Child = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = content
        };
        return side;
    }

    /// <summary>
    /// One card shape for both states. The key arguments pick the brushes and the localized
    /// heading, and visibilityPath decides when the card shows.
    /// </summary>
    private static Border StatusCard(string headingKey, string backgroundKey, string borderKey, string textKey, string visibilityPath)
    {
        var card = new Border { Padding = new Thickness(16), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1) };
        Resource(card, Border.BackgroundProperty, backgroundKey);
        Resource(card, Border.BorderBrushProperty, borderKey);
        Bound(card, Visual.IsVisibleProperty, visibilityPath);

        var lines = new StackPanel { Spacing = 4 };
        lines.Children.Add(LocalizedText(headingKey, 11, textKey, FontWeight.Bold));
        var date = BoundText("NextAvailableText", 22, textKey, FontWeight.Bold);
        // A fixed 26 line height for the 22-point date keeps the card's height steady whatever the
        // text.
        date.LineHeight = 26;
        lines.Children.Add(date);
        var detail = BoundText("NextAvailableDetail", 12, textKey, FontWeight.Medium);
        detail.TextWrapping = TextWrapping.Wrap;
        lines.Children.Add(detail);

        card.Child = lines;
        return card;
    }

    /// <summary>
    /// Square step button for column 0 or 2 of the stepper grid, with its command bound by path.
    /// </summary>
    private static Button StepButton(string symbol, string commandPath, int column)
    {
        var button = new Button { Content = symbol, FontSize = 18, HorizontalContentAlignment = HorizontalAlignment.Center };
        button.Classes.Add("icon-button");
        Grid.SetColumn(button, column);
        return Bound(button, Button.CommandProperty, commandPath);
    }

    /// <summary>
    /// Three rows: month title with navigation, weekday headers, and the day grid taking the
    /// remaining height.
    /// </summary>
    private Grid BuildCalendar()
    {
        var calendar = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*"), Margin = new Thickness(22) };
        Grid.SetColumn(calendar, 1);

        var toolbar = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 0, 16) };
        Grid.SetRow(toolbar, 0);
        var month = BoundText("MonthTitle", 15, "TextPrimaryBrush", FontWeight.SemiBold);
        month.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(month, 0);
        toolbar.Children.Add(month);

        var navigation = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        Grid.SetColumn(navigation, 1);
        navigation.Children.Add(MonthButton(PreviousIconPath, "PreviousMonthCommand", "Previous month"));

        var todayButton = new Button
        {
            Width = 64,
            Height = 30,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            FontSize = 11
        };
        Bound(todayButton, Button.CommandProperty, "GoToTodayCommand");
        Resource(todayButton, TemplatedControl.BorderBrushProperty, "BorderBrush");
        // The Today label is localized straight into Content, so the button shows a string, not a
        // nested control.
        Localized(todayButton, ContentControl.ContentProperty, "Today");
        navigation.Children.Add(todayButton);

        navigation.Children.Add(MonthButton(NextIconPath, "NextMonthCommand", "Next month"));
        toolbar.Children.Add(navigation);
        calendar.Children.Add(toolbar);

        var weekdays = new UniformGrid { Columns = 7, Margin = new Thickness(0, 0, 0, 4) };
        Grid.SetRow(weekdays, 1);
        // Headers run Sunday to Saturday in a seven-column UniformGrid. Day cells line up under
        // them only when CalendarDays uses the same Sunday-first column order.
        foreach (var day in new[] { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" })
        {
            var dayHeader = LocalizedText(day, 11, "TextTertiaryBrush", FontWeight.SemiBold);
            dayHeader.HorizontalAlignment = HorizontalAlignment.Center;
            dayHeader.Padding = new Thickness(0, 6);
            weekdays.Children.Add(dayHeader);
        }
        calendar.Children.Add(weekdays);

        var days = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => BuildCalendarPanel()),
            ItemTemplate = new FuncDataTemplate<AvailabilityDayDisplay>((_, _) => BuildDayCell())
        };
        Grid.SetRow(days, 2);
        Bound(days, ItemsControl.ItemsSourceProperty, "CalendarDays");
        calendar.Children.Add(days);

        return calendar;
    }

    /// <summary>
    /// Icon-only navigation button. With no brush key, its arrow takes the button's foreground, and
    /// the tooltip carries the localized name.
    /// </summary>
    private static Button MonthButton(string iconPath, string commandPath, string tipKey)
    {
        var button = new Button { Width = 30, Height = 30, Content = Icon(iconPath, 14) };
        button.Classes.Add("icon-button");
        Bound(button, Button.CommandProperty, commandPath);
        return Localized(button, ToolTip.TipProperty, tipKey);
    }

    /// <summary>
    /// Legend in row 2 with four entries. The first label comes from AvailableLegendText, not a
    /// localization key, so the view model supplies that wording.
    /// </summary>
    private static Border BuildLegend()
    {
        var legend = new Border { Padding = new Thickness(22, 12), BorderThickness = new Thickness(0, 1, 0, 0) };
        Grid.SetRow(legend, 2);
        Resource(legend, Border.BorderBrushProperty, "BorderBrush");

        var items = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 20 };
        items.Children.Add(LegendItem(Swatch("SuccessLightBrush", "SuccessBrush"), BoundText("AvailableLegendText", 11, "TextSecondaryBrush")));
        items.Children.Add(LegendItem(Swatch("WarningLightBrush", "WarningBrush"), LocalizedText("Partially booked", 11, "TextSecondaryBrush")));
        items.Children.Add(LegendItem(Swatch("ErrorLightBrush", "ErrorBrush"), LocalizedText("Fully booked", 11, "TextSecondaryBrush")));

        // Passing null skips the background resource. The transparent fill and 2-pixel border then
        // draw only an outline for Today.
        var todaySwatch = Swatch(null, "PrimaryBrush");
        todaySwatch.Background = Brushes.Transparent;
        todaySwatch.BorderThickness = new Thickness(2);
        items.Children.Add(LegendItem(todaySwatch, LocalizedText("Today", 11, "TextSecondaryBrush")));

        legend.Child = items;
        return legend;
    }

    /// <summary>
    /// A null backgroundKey leaves Background unset. borderKey is always bound.
    /// </summary>
    private static Border Swatch(string? backgroundKey, string borderKey)
    {
        var swatch = new Border { Width = 14, Height = 14, CornerRadius = new CornerRadius(3), BorderThickness = new Thickness(1) };
        if (backgroundKey != null)
        {
            Resource(swatch, Border.BackgroundProperty, backgroundKey);
        }
        return Resource(swatch, Border.BorderBrushProperty, borderKey);
    }

    private static StackPanel LegendItem(Border swatch, TextBlock label)
    {
        var item = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        item.Children.Add(swatch);
        item.Children.Add(label);
        return item;
    }

    /// <summary>
    /// Size sets both width and height. Without brushKey the foreground is inherited from the
    /// parent, as with the month arrows.
    /// </summary>
    private static PathIcon Icon(string data, double size, string? brushKey = null)
    {
        var icon = new PathIcon { Data = Geometry.Parse(data), Width = size, Height = size };
        if (brushKey != null)
        {
            Resource(icon, TemplatedControl.ForegroundProperty, brushKey);
        }
        return icon;
    }

    /// <summary>
    /// Same as BoundText except the text comes from a localization key. A null weight keeps the
    /// inherited font weight.
    /// </summary>
    private static TextBlock LocalizedText(string key, double fontSize, string brushKey, FontWeight? weight = null)
    {
        var text = new TextBlock { FontSize = fontSize };
        if (weight.HasValue)
        {
            text.FontWeight = weight.Value;
        }
        Localized(text, TextBlock.TextProperty, key);
        return Resource(text, TextBlock.ForegroundProperty, brushKey);
    }

    private static TextBlock BoundText(string path, double fontSize, string brushKey, FontWeight? weight = null)
    {
        var text = new TextBlock { FontSize = fontSize };
        if (weight.HasValue)
        {
            text.FontWeight = weight.Value;
        }
        Bound(text, TextBlock.TextProperty, path);
        return Resource(text, TextBlock.ForegroundProperty, brushKey);
    }

    /// <summary>
    /// A path-only Binding resolves against the target's DataContext: the modal's view model, or
    /// the current item inside the item templates. Returns the target so calls can nest inside
    /// Children.Add.
    /// </summary>
    private static T Bound<T>(T target, AvaloniaProperty property, string path) where T : AvaloniaObject
    {
        target.Bind(property, new Binding(path));
        return target;
    }

    /// <summary>
    /// GetResourceObservable looks the key up through the tree and application resources and pushes
    /// a new value when that lookup changes. A theme switch therefore recolours the control without
    /// rebuilding it.
    /// </summary>
    private static T Resource<T>(T target, AvaloniaProperty property, string key) where T : StyledElement
    {
        target.Bind(property, target.GetResourceObservable(key));
        return target;
    }

    /// <summary>
    /// Calls LocExtension outside markup with a provider that returns no services. A BindingBase
    /// result is bound so the property follows it. Any other result, null included, is set once as
    /// a plain value and will not update afterwards.
    /// </summary>
    private static T Localized<T>(T target, AvaloniaProperty property, string key) where T : AvaloniaObject
    {
        var value = new LocExtension(key).ProvideValue(EmptyServiceProvider.Instance);
        if (value is BindingBase binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
        return target;
    }

    /// <summary>
    /// Shared provider that answers null for every service type. It only satisfies ProvideValue's
    /// signature.
    /// </summary>
    private sealed class EmptyServiceProvider : IServiceProvider
    {
        public static readonly EmptyServiceProvider Instance = new();

        public object? GetService(Type serviceType) => null;
    }
}
