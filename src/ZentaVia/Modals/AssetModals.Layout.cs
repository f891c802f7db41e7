/*
 * Builds the two asset dialogs in code and stacks them in one Panel: an asset form with its title
 * and save label taken from the data context, and a sell-or-dispose form. InitializeComponent
 * registers the shared TextBlock styles first, then calls BuildAddModal and BuildDisposeModal.
 * BuildAddModal pulls in BuildDepreciationSection, which in turn pulls in BuildSchedulePreview.
 * Every value, visibility flag and command is reached through string binding paths on the
 * inherited data context, so a renamed view model property is only caught at run time. The static
 * helpers at the end build the repeated pieces: labels, hints, inputs, two-column rows, buttons
 * and the header/body/footer card inside a ModalOverlay.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using ZentaVia.Behaviors;
using ZentaVia.Controls;
using ZentaVia.Converters;
using ZentaVia.Localization;
using ZentaVia.Services;
using ZentaVia.ViewModels;

namespace ZentaVia.Modals;

/// <summary>
/// Modal dialogs related to Fixed Assets.
/// Provides a modal for adding a new asset and a modal for disposing one.
/// Every field, command and visibility state is bound to the data context.
/// </summary>
public partial class AssetModals : UserControl
{
    /// <summary>
    /// Styles are added before any content is built, so the labels, hints and results created below
    /// take their size, weight and brush from their class alone. The result-plus-gain style is
    /// added after the plain result style. When IsDisposeGain adds the gain class, both styles
    /// match and the later SuccessBrush setter wins over ErrorBrush. Both overlays then sit in the
    /// same Panel cell, each with IsOpen bound to its own flag.
    /// </summary>
    private void InitializeComponent()
    {
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("field-label"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 13d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Medium),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"))
            }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("hint"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextTertiaryBrush"))
            }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("result"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("ErrorBrush"))
            }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("result").Class("gain"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("SuccessBrush"))
            }
        });

        Content = new Panel
        {
            Children = { BuildAddModal(), BuildDisposeModal() }
        };
    }

    // ========================================================================
    // Add Asset Modal
    // ========================================================================

    private Control BuildAddModal()
    {
        // Rows are appended to this panel in order, so the order of the Add calls below is the
        // on-screen order from top to bottom.
        var form = new StackPanel { Margin = new Thickness(24), Spacing = 16 };

        // Informational notice shown above the form
        var noticeText = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap };
        noticeText[!TextBlock.TextProperty] = new Binding("SourceExpenseText");
        noticeText[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("InfoTextBrush");
        var notice = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10),
            Child = noticeText
        };
        notice[!Border.BackgroundProperty] = new DynamicResourceExtension("InfoLightBrush");
        // The notice collapses whenever SourceExpenseText is null or empty, so it only takes room
        // when the view model supplies that text.
        notice[!Visual.IsVisibleProperty] = new Binding("SourceExpenseText") { Converter = StringConverters.IsNotNullOrEmpty };
        form.Children.Add(notice);

        // Name and type
        var nameBox = new TextBox
        {
            Classes = { "form-input" },
            PlaceholderText = Loc("Enter asset name"),
            MaxLength = 100
        };
        nameBox[!TextBox.TextProperty] = new Binding("ModalName") { Mode = BindingMode.TwoWay };
        // The name goes in the left column and the type picker in the right. Each AssetTypeOption
        // in TypeOptions is drawn by BuildAssetTypeItem.
        form.Children.Add(Columns(
            Field(RequiredLabel("Asset name"), nameBox),
            Field(FieldLabel("Type"), FormComboBox("TypeOptions", "ModalType",
                new FuncDataTemplate<AssetTypeOption>((option, _) => BuildAssetTypeItem(option))))));

        // Purchase date and cost
        form.Children.Add(Columns(
            Field(RequiredLabel("Purchase date"), FormDatePicker("ModalPurchaseDate")),
            Field(RequiredLabel("Cost"), AmountTextBox("ModalCost", 13, "0.00"))));

        // Land notice
        var landIcon = new PathIcon
        {
            Data = Geometry.Parse("M11 7h2v2h-2zm0 4h2v6h-2zm1-9C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.41 0-8-3.59-8-8s3.59-8 8-8 8 3.59 8 8-3.59 8-8 8z"),
            Width = 16,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Top
        };
        // Brushes are bound as dynamic resources, so the icon and text colors follow a theme
        // change without rebuilding the dialog.
        landIcon[!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("TextSecondaryBrush");
        var landText = new TextBlock
        {
            Text = Loc("Land doesn't depreciate. It stays on your books at what you paid."),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap
        };
        landText[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextSecondaryBrush");
        var landNotice = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 12),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Children = { landIcon, landText }
            }
        };
        landNotice[!Border.BackgroundProperty] = new DynamicResourceExtension("SurfaceAltBrush");
        // The land notice binds to IsLand and the depreciation section to its negation, so exactly
        // one of the two is visible at a time.
        form.Children.Add(ShownWhen(landNotice, "IsLand"));

        // Depreciation section
        form.Children.Add(ShownWhen(BuildDepreciationSection(), "!IsLand"));

        // Notes
        var notesBox = new TextBox
        {
            Classes = { "form-input" },
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 70,
            MaxHeight = 120,
            PlaceholderText = Loc("Enter notes"),
            MaxLength = 500
        };
        notesBox[!TextBox.TextProperty] = new Binding("ModalNotes") { Mode = BindingMode.TwoWay };
        form.Children.Add(Field(FieldLabel("Notes"), notesBox));

        // The error line sits below the fields and stays hidden while ModalError is empty.
        form.Children.Add(ErrorText("ModalError"));

        var header = new ModalHeader();
        // The title is bound rather than fixed, so the same card shows whatever heading the view
        // model puts in FormTitle.
        header[!ModalHeader.TitleProperty] = new Binding("FormTitle");
        header[!ModalHeader.CloseCommandProperty] = new Binding("RequestCloseFormCommand");

        // Only the form scrolls. Horizontal scrolling is disabled so wrapping text gets a fixed
        // width and wraps instead of widening the card.
        var body = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = form
        };

        // Cancel, the header close button and the overlay's closing command all use
        // RequestCloseFormCommand, so every way of leaving the form reaches the view model through
        // one command.
        var cancel = ActionButton("secondary-button", "RequestCloseFormCommand");
        cancel.Content = Loc("Cancel");
        var save = ActionButton("primary-button", "SaveFormCommand");
        save[!ContentControl.ContentProperty] = new Binding("FormSaveText");

        var card = Card(620, header, body, Footer(cancel, save));
        // With the height capped at 760, the star-sized middle row of the card shrinks and its
        // ScrollViewer takes the overflow, while the Auto header and footer rows keep their full
        // height.
        card.MaxHeight = 760;

        // The overlay opens from IsFormOpen and closes through the same request-close command as
        // Cancel.
        return Overlay("IsFormOpen", "RequestCloseFormCommand", card);
    }

    /// <summary>
    /// Groups the method, life or rate, end value, prior depreciation and the schedule preview
    /// inside a bordered box. The caller hides the whole box for land.
    /// </summary>
    private Control BuildDepreciationSection()
    {
        var title = new TextBlock
        {
            Text = Loc("Depreciation"),
            FontSize = 14,
            FontWeight = FontWeight.SemiBold
        };

        // This hint shows CcaClassHint and collapses while that text is null or empty.
        var methodDescription = new TextBlock { Classes = { "hint" } };
        methodDescription[!TextBlock.TextProperty] = new Binding("CcaClassHint");
        methodDescription[!Visual.IsVisibleProperty] = new Binding("CcaClassHint") { Converter = StringConverters.IsNotNullOrEmpty };

        // Method with either useful life or yearly rate
        var methodRow = Columns(
            Field(FieldLabel("Method"), FormComboBox("MethodOptions", "ModalMethod",
                new FuncDataTemplate<object>((item, _) => BuildMethodItem(item)))),
            ShownWhen(Field(FieldLabel("Useful life (years)"),
                AmountTextBox("ModalUsefulLife", 5, Loc("e.g. 5"), "0.##")), "IsStraightLine"),
            ShownWhen(Field(FieldLabel("Rate per year (%)"),
                AmountTextBox("ModalRate", 6, Loc("e.g. 30"), "0.##")), "!IsStraightLine"));

        // End value and depreciation already taken
        var openingLabel = new TextBlock { Classes = { "field-label" }, TextWrapping = TextWrapping.Wrap };
        // The prior-depreciation label text comes from the view model rather than Loc. Its field
        // appears only when ShowPriorDepreciation is true and shares column 2 with nothing else.
        openingLabel[!TextBlock.TextProperty] = new Binding("PriorDepreciationLabel");
        var valuesRow = Columns(
            Field(FieldLabel("Value at end (optional)"),
                AmountTextBox("ModalEndValue", 13, "0.00"),
                Hint("What you expect to sell it for when you are done with it.")),
            ShownWhen(Field(openingLabel,
                AmountTextBox("ModalPriorDepreciation", 13, "0.00"),
                Hint("The total from your earlier books or tax returns.")), "ShowPriorDepreciation"));

        // The title and its hint sit in an inner stack with spacing 2 so they read as one block,
        // while the outer spacing of 14 separates the input rows.
        var section = new StackPanel
        {
            Spacing = 14,
            Children =
            {
                new StackPanel
                {
                    Spacing = 2,
                    Children = { title, Hint("Use the lifetime or rate your accountant gives you.") }
                },
                methodDescription,
                methodRow,
                valuesRow,
                BuildSchedulePreview()
            }
        };

        var border = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16),
            Child = section
        };
        border[!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderBrush");
        return border;
    }

    /// <summary>
    /// Builds a summary strip with the yearly figure and a show/hide toggle, above a collapsible
    /// table of ScheduleRows. The whole preview is hidden while HasYearlyFigure is false.
    /// </summary>
    private Control BuildSchedulePreview()
    {
        var summaryValue = new TextBlock { FontSize = 15, FontWeight = FontWeight.SemiBold };
        summaryValue[!TextBlock.TextProperty] = new Binding("YearlyFigureText");
        var summary = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { Hint("Depreciation"), summaryValue }
        };
        // The summary takes the star column, so the toggle in the Auto column keeps its natural
        // width on the right edge.
        Grid.SetColumn(summary, 0);

        var toggle = ActionButton("link-button", "ToggleScheduleCommand");
        toggle.VerticalAlignment = VerticalAlignment.Center;
        // The toggle holds four children, two bound to IsScheduleOpen and two to its negation. At
        // any moment it shows one label and one arrow glyph matching the current state, while
        // ToggleScheduleCommand flips the flag.
        toggle.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Children =
            {
                ShownWhen(new TextBlock { Text = Loc("Show schedule") }, "!IsScheduleOpen"),
                ShownWhen(new TextBlock { Text = Loc("Hide schedule") }, "IsScheduleOpen"),
                ShownWhen(new PathIcon { Data = Geometry.Parse("M7 10l5 5 5-5z"), Width = 14, Height = 14 }, "!IsScheduleOpen"),
                ShownWhen(new PathIcon { Data = Geometry.Parse("M7 14l5-5 5 5z"), Width = 14, Height = 14 }, "IsScheduleOpen")
            }
        };
        Grid.SetColumn(toggle, 1);

        var summaryRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children = { summary, toggle }
        };

        // Schedule table
        var yearHeader = FieldLabel("Year");
        Grid.SetColumn(yearHeader, 0);
        var amountHeader = FieldLabel("Depreciation");
        amountHeader.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(amountHeader, 1);
        var bookValueHeader = FieldLabel("Book value after");
        bookValueHeader.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(bookValueHeader, 2);

        // The year column is fixed at 80 and the two amount columns split the rest equally. Their
        // headers are right aligned so they sit over right-edge figures.
        var scheduleHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("80,*,*"),
            Margin = new Thickness(0, 0, 0, 6),
            Children = { yearHeader, amountHeader, bookValueHeader }
        };

        // One row is built per item in ScheduleRows, each by BuildScheduleRow from an
        // AssetScheduleRow.
        var scheduleRows = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<AssetScheduleRow>((row, _) => BuildScheduleRow(row))
        };
        scheduleRows[!ItemsControl.ItemsSourceProperty] = new Binding("ScheduleRows");

        // The header and rows collapse together while IsScheduleOpen is false, leaving only the
        // summary strip.
        var schedule = ShownWhen(new StackPanel
        {
            Spacing = 0,
            Children = { scheduleHeader, scheduleRows }
        }, "IsScheduleOpen");

        var preview = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 12),
            Child = new StackPanel
            {
                Spacing = 10,
                Children = { summaryRow, schedule }
            }
        };
        preview[!Border.BackgroundProperty] = new DynamicResourceExtension("SurfaceAltBrush");
        return ShownWhen(preview, "HasYearlyFigure");
    }

    // ========================================================================
    // Dispose Asset Modal
    // ========================================================================

    private Control BuildDisposeModal()
    {
        // Rows are appended top to bottom. Unlike the asset form, this form is not wrapped in a
        // ScrollViewer and its card sets no MaxHeight.
        var form = new StackPanel { Margin = new Thickness(24), Spacing = 16 };

        // Asset and its book value
        var assetName = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        assetName[!TextBlock.TextProperty] = new Binding("DisposeAssetName");
        var assetPanel = new StackPanel { Spacing = 2, Children = { Hint("Asset"), assetName } };
        // The name takes the star column and trims with an ellipsis, so a long name is cut short
        // instead of pushing the book value out of the Auto column on the right.
        Grid.SetColumn(assetPanel, 0);

        var bookValueHint = Hint("Book value on that date");
        bookValueHint.HorizontalAlignment = HorizontalAlignment.Right;
        var bookValue = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        bookValue[!TextBlock.TextProperty] = new Binding("DisposeBookValueText");
        var bookValuePanel = new StackPanel
        {
            Spacing = 2,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { bookValueHint, bookValue }
        };
        Grid.SetColumn(bookValuePanel, 1);

        form.Children.Add(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children = { assetPanel, bookValuePanel }
        });

        // The disposal kind comes from DisposalKindOptions and is written to DisposeKind, with
        // each item drawn by BuildDisposalTypeItem.
        form.Children.Add(Field(FieldLabel("What happened to it?"),
            FormComboBox("DisposalKindOptions", "DisposeKind",
                new FuncDataTemplate<object>((item, _) => BuildDisposalTypeItem(item)))));

        form.Children.Add(Field(FieldLabel("Date"), FormDatePicker("DisposeDate")));

        // The sale price field appears only when IsSale is true. The revenue note further down
        // binds to the same flag, so the two show and hide together.
        form.Children.Add(ShownWhen(Field(FieldLabel("Sale price"),
            AmountTextBox("DisposeSalePrice", 13, "0.00")), "IsSale"));

        // Gain or loss
        var result = new TextBlock
        {
            Classes = { "result" },
            FontSize = 15,
            FontWeight = FontWeight.SemiBold
        };
        // Toggles the gain class from IsDisposeGain. Together with the result class, this switches
        // the text between the error and success brushes set up in InitializeComponent.
        result.BindClass("gain", new Binding("IsDisposeGain"), null!);
        result[!TextBlock.TextProperty] = new Binding("DisposeResultText");
        var resultBorder = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 12),
            Child = new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    result,
                    Hint("The difference between what you got and its book value. It shows on your income statement.")
                }
            }
        };
        resultBorder[!Border.BackgroundProperty] = new DynamicResourceExtension("SurfaceAltBrush");
        form.Children.Add(resultBorder);

        form.Children.Add(ShownWhen(
            Hint("The sale price counts as money coming in, so there is no need to also record this sale as revenue."),
            "IsSale"));

        // Hidden while DisposeError is empty.
        form.Children.Add(ErrorText("DisposeError"));

        // Unlike the asset form, the title here is a fixed localized string. Closing still goes
        // through one command, RequestCloseDisposeCommand, shared with Cancel and the overlay.
        var header = new ModalHeader { Title = Loc("Sell or dispose") };
        header[!ModalHeader.CloseCommandProperty] = new Binding("RequestCloseDisposeCommand");

        var cancel = ActionButton("secondary-button", "RequestCloseDisposeCommand");
        cancel.Content = Loc("Cancel");
        var save = ActionButton("primary-button", "SaveDisposeCommand");
        save.Content = Loc("Save");

        // The form is passed straight in as the body at width 460, so the middle row of the card
        // holds it without scrolling.
        var card = Card(460, header, form, Footer(cancel, save));

        return Overlay("IsDisposeOpen", "RequestCloseDisposeCommand", card);
    }

    // ========================================================================
    // Layout helpers
    // ========================================================================

    private static string Loc(string text) => LocalizationManager.GetString(text);

    /// <summary>
    /// Binds IsVisible to the given path and returns the same control, so calls can nest inline. A
    /// leading "!" in the path makes the binding negate the value, which is how pairs such as
    /// IsLand and !IsLand swap.
    /// </summary>
    private static T ShownWhen<T>(T control, string path) where T : Control
    {
        control[!Visual.IsVisibleProperty] = new Binding(path);
        return control;
    }

    private static TextBlock FieldLabel(string text) =>
        new() { Classes = { "field-label" }, Text = Loc(text) };

    /// <summary>
    /// Builds a label of the localized text followed by a " *" run in ErrorBrush. Only the text
    /// goes through Loc; the marker is appended unchanged.
    /// </summary>
    private static TextBlock RequiredLabel(string text)
    {
        var marker = new Run(" *");
        marker[!TextElement.ForegroundProperty] = new DynamicResourceExtension("ErrorBrush");
        return new TextBlock
        {
            Classes = { "field-label" },
            Inlines = new InlineCollection { new Run(Loc(text)), marker }
        };
    }

    private static TextBlock Hint(string text) =>
        new() { Classes = { "hint" }, Text = Loc(text) };

    /// <summary>
    /// Stacks a label, its input and any hints with spacing 6, in argument order.
    /// </summary>
    private static StackPanel Field(params Control[] children)
    {
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.AddRange(children);
        return panel;
    }

    /// <summary>
    /// Lays out two equal star columns separated by a fixed 16-wide gap column. The left control
    /// goes in column 0, and every right control goes in column 2.
    /// </summary>
    private static Grid Columns(Control left, params Control[] right)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,16,*") };
        Grid.SetColumn(left, 0);
        grid.Children.Add(left);
        foreach (var control in right)
        {
            // All right controls share column 2 and overlap, so more than one only works when
            // their visibility is exclusive. Useful life and rate do this by binding to
            // IsStraightLine and its negation.
            Grid.SetColumn(control, 2);
            grid.Children.Add(control);
        }
        return grid;
    }

    /// <summary>
    /// Builds a decimal text box bound two-way through OptionalDecimalConverter. The format is
    /// passed as the converter parameter: null for money fields and "0.##" for years and rates.
    /// MaxLength counts characters, so 13 allows 9999999999.99, which is ten digits, the point and
    /// two decimals.
    /// </summary>
    private static TextBox AmountTextBox(string path, int maxLength, string placeholder, string? format = null)
    {
        var textBox = new TextBox
        {
            Classes = { "form-input" },
            PlaceholderText = placeholder,
            MaxLength = maxLength
        };
        textBox[!TextBox.TextProperty] = new Binding(path)
        {
            Mode = BindingMode.TwoWay,
            Converter = OptionalDecimalConverter.Instance,
            ConverterParameter = format
        };
        // The attached behavior limits typing to decimal input, in addition to the conversion done
        // by the binding.
        NumericInputBehavior.SetIsDecimalOnly(textBox, true);
        return textBox;
    }

    /// <summary>
    /// The items and the selection bind to separate paths. No mode is set on SelectedItem, so its
    /// direction comes from the property's default binding mode.
    /// </summary>
    private static ComboBox FormComboBox(string itemsPath, string selectedPath, IDataTemplate itemTemplate)
    {
        var comboBox = new ComboBox
        {
            Classes = { "form-combobox" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = itemTemplate
        };
        comboBox[!ItemsControl.ItemsSourceProperty] = new Binding(itemsPath);
        comboBox[!SelectingItemsControl.SelectedItemProperty] = new Binding(selectedPath);
        return comboBox;
    }

    private static DatePicker FormDatePicker(string path)
    {
        var picker = new DatePicker
        {
            Classes = { "form-datepicker" },
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // No mode is set, so the direction of the date binding comes from SelectedDate's default
        // binding mode.
        picker[!DatePicker.SelectedDateProperty] = new Binding(path);
        return picker;
    }

    private static TextBlock ErrorText(string path)
    {
        var text = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        text[!TextBlock.TextProperty] = new Binding(path);
        text[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("ErrorBrush");
        // The text is visible only when the bound string is non-null and non-empty, so a blank
        // error takes no room in the form.
        text[!Visual.IsVisibleProperty] = new Binding(path) { Converter = StringConverters.IsNotNullOrEmpty };
        return text;
    }

    private static Button ActionButton(string className, string commandPath)
    {
        var button = new Button { Classes = { className } };
        // The command is bound by path, so the button's enabled state follows that command's
        // CanExecute.
        button[!Button.CommandProperty] = new Binding(commandPath);
        return button;
    }

    private static Border Footer(Button cancel, Button save)
    {
        var footer = new Border
        {
            Classes = { "modal-footer" },
            Child = new StackPanel
            {
                Classes = { "modal-actions" },
                Children = { cancel, save }
            }
        };
        // The footer places itself in row 2, so it only lands in the right place inside the
        // three-row grid built by Card.
        Grid.SetRow(footer, 2);
        return footer;
    }

    /// <summary>
    /// Builds an Auto/star/Auto grid. The header and body rows are set here, while the footer row
    /// is already set by Footer.
    /// </summary>
    private static Border Card(double width, Control header, Control body, Control footer)
    {
        Grid.SetRow(header, 0);
        Grid.SetRow(body, 1);
        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        grid.Children.Add(header);
        grid.Children.Add(body);
        grid.Children.Add(footer);
        return new Border
        {
            Classes = { "modal-card" },
            Width = width,
            Child = grid
        };
    }

    private static ModalOverlay Overlay(string isOpenPath, string closingCommandPath, Border card)
    {
        var overlay = new ModalOverlay { ModalContent = card };
        // OneWay means the view model's flag drives the overlay, and any change the overlay makes
        // to IsOpen is not written back. Requests to close reach the view model only through the
        // closing command bound next.
        overlay[!ModalOverlay.IsOpenProperty] = new Binding(isOpenPath) { Mode = BindingMode.OneWay };
        overlay[!ModalOverlay.ClosingCommandProperty] = new Binding(closingCommandPath);
        return overlay;
    }
}
