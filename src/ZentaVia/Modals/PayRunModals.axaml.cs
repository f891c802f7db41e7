/*
 * Builds the payroll dialog's visual tree entirely in code, binding every piece by path name to
 * whatever DataContext it receives. Styles are registered first, then a header, step bar,
 * scrollable body, footer and overlay are assembled in a four-row grid. All three step panels sit
 * in one Panel, and each is shown through its own IsPeriodStep, IsAmountsStep or IsReviewStep
 * flag. Static helpers supply localized labels, bound text and theme brushes, and the shared
 * NoServices provider lets markup extensions be evaluated outside XAML.
 */
using System;
using ZentaVia.Controls;
using ZentaVia.Localization;
using ZentaVia.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;

namespace ZentaVia.Modals;

/// <summary>
/// The Run payroll dialog – a three step wizard: choose the period and the people about to be paid,
/// type any hours or pay that varies, then review the figures before lodging them as expenses.</summary>
public partial class PayRunModals : UserControl
{
    /// <summary>
    /// Returns null for every service request; it is shared by Localize and the review-row
    /// template.
    /// </summary>
    private static readonly IServiceProvider NoServices = new EmptyServiceProvider();

    public PayRunModals()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("step"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 0.45) }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("step").Class("active"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 1d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold)
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("review-row"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6, 6, 0, 0)),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("review-row").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("SurfaceAltBrush")),
                new Setter(ContentPresenter.CornerRadiusProperty, new CornerRadius(6, 6, 0, 0))
            }
        });

        // Header
        var header = new ModalHeader();
        Grid.SetRow(header, 0);
        Localize(header, ModalHeader.TitleProperty, "Run payroll");
        header.Bind(ModalHeader.CloseCommandProperty, new Binding("CloseCommand"));

        // Step indicator
        var stepsBar = new Border
        {
            Padding = new Thickness(24, 14),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Children =
                {
                    Step("1. ", "Period", "IsPeriodStep"),
                    StepSeparator(),
                    Step("2. ", "Amounts", "IsAmountsStep"),
                    StepSeparator(),
                    Step("3. ", "Review", "IsReviewStep")
                }
            }
        };
        Grid.SetRow(stepsBar, 1);
        UseResource(stepsBar, Border.BackgroundProperty, "SurfaceAltBrush");
        UseResource(stepsBar, Border.BorderBrushProperty, "BorderBrush");

        // Step 1: period and employees
        var periodTo = DateField(4, "Period to", "PeriodEnd");
        var periodError = BoundText("PeriodError", 14, null, "ErrorBrush");
        periodError.TextWrapping = TextWrapping.Wrap;
        periodError.Bind(Visual.IsVisibleProperty, NotEmpty("PeriodError"));
        periodTo.Children.Add(periodError);

        var periodHint = BoundText("PeriodHint", 12, null, "TextTertiaryBrush");
        periodHint.Bind(Visual.IsVisibleProperty, NotEmpty("PeriodHint"));

        var errorBackdrop = new Border { Opacity = 0.12, CornerRadius = new CornerRadius(8) };
        UseResource(errorBackdrop, Border.BackgroundProperty, "ErrorBrush");
        errorBackdrop.Bind(Visual.IsVisibleProperty, NotEmpty("ErrorMessage"));

        var errorText = BoundText("ErrorMessage", 14, null, "ErrorBrush");
        errorText.TextWrapping = TextWrapping.Wrap;
        errorText.Bind(Visual.IsVisibleProperty, NotEmpty("ErrorMessage"));

        var employees = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<PayRunEmployeeSelection>((_, _) => BuildEmployeeSelectionItem())
        };
        employees.Bind(ItemsControl.ItemsSourceProperty, new Binding("Employees"));

        var blockedText = new TextBlock { FontSize = 14, TextWrapping = TextWrapping.Wrap };
        blockedText.Bind(TextBlock.TextProperty, Translated("BlockedMessage"));
        UseResource(blockedText, TextBlock.ForegroundProperty, "TextSecondaryBrush");

        var blockedNotice = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(16), Child = blockedText };
        UseResource(blockedNotice, Border.BackgroundProperty, "SurfaceAltBrush");
        blockedNotice.Bind(Visual.IsVisibleProperty, new Binding("IsBlocked"));

        var periodStep = new StackPanel
        {
            Spacing = 18,
            Children =
            {
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,16,*,16,*"),
                    Children =
                    {
                        DateField(0, "Pay date", "PayDate"),
                        DateField(2, "Period from", "PeriodStart"),
                        periodTo
                    }
                },
                periodHint,
                errorBackdrop,
                errorText,
                new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        Label("Who is being paid", 14, FontWeight.Medium, "TextSecondaryBrush"),
                        employees,
                        blockedNotice
                    }
                }
            }
        };
        periodStep.Bind(Visual.IsVisibleProperty, new Binding("IsPeriodStep"));

        // Step 2: amounts
        var grossHeader = ColumnHeader(4, "Gross");
        grossHeader.HorizontalAlignment = HorizontalAlignment.Right;

        var amountRows = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<PayRunAmountRow>((_, _) => BuildAmountRowItem())
        };
        amountRows.Bind(ItemsControl.ItemsSourceProperty, new Binding("AmountRows"));

        var totalGrossLabel = Label("Total gross", 14, FontWeight.SemiBold, "TextPrimaryBrush");
        Grid.SetColumn(totalGrossLabel, 0);
        var totalGross = BoundText("TotalGrossText", 14, FontWeight.SemiBold, "TextPrimaryBrush");
        Grid.SetColumn(totalGross, 1);

        var amountsStep = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("2*,1.2*,1.2*,1.2*,1.2*"),
                    Margin = new Thickness(0, 0, 0, 4),
                    Children =
                    {
                        ColumnHeader(0, "Employee"),
                        ColumnHeader(1, "Hours or pay"),
                        ColumnHeader(2, "Bonus"),
                        ColumnHeader(3, "Vacation pay"),
                        grossHeader
                    }
                },
                amountRows,
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Margin = new Thickness(0, 8, 0, 0),
                    Children = { totalGrossLabel, totalGross }
                }
            }
        };
        amountsStep.Bind(Visual.IsVisibleProperty, new Binding("IsAmountsStep"));

        // Step 3: review
        var warnings = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildSecondaryTextItem())
        };
        warnings.Bind(ItemsControl.ItemsSourceProperty, new Binding("Warnings"));

        var warningsBox = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14),
            Child = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    Label("Worth knowing", 14, FontWeight.SemiBold, "WarningBrush"),
                    warnings
                }
            }
        };
        UseResource(warningsBox, Border.BackgroundProperty, "SurfaceAltBrush");
        warningsBox.Bind(Visual.IsVisibleProperty, new Binding("HasWarnings"));

        var reviewRows = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<PayRunReviewRow>((_, _) => BuildReviewEmployeeRow(NoServices))
        };
        reviewRows.Bind(ItemsControl.ItemsSourceProperty, new Binding("ReviewRows"));

        var totalsBox = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16),
            Child = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    TotalLine("Total net pay", Label("What leaves your bank", 12, null, "TextTertiaryBrush"), "TotalNetText"),
                    new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            TotalLine("Total to remit", BoundText("RemitBreakdownText", 12, null, "TextTertiaryBrush"), "TotalRemitText"),
                            new StackPanel
                            {
                                Margin = new Thickness(12, 0, 0, 0),
                                Spacing = 2,
                                MinWidth = 220,
                                HorizontalAlignment = HorizontalAlignment.Left,
                                Children =
                                {
                                    BreakdownLine("Deducted from pay", "DeductedFromPayText"),
                                    BreakdownLine("Your CPP and EI share", "EmployerShareText")
                                }
                            }
                        }
                    },
                    TotalLine("Total cost", Label("Gross plus your CPP and EI share", 12, null, "TextTertiaryBrush"), "TotalCostText")
                }
            }
        };
        UseResource(totalsBox, Border.BackgroundProperty, "SurfaceAltBrush");

        var approvalNote = Label("Approving locks these figures and records one expense per employee at their net pay.", 12, null, "TextTertiaryBrush");
        approvalNote.TextWrapping = TextWrapping.Wrap;

        var reviewStep = new StackPanel
        {
            Spacing = 16,
            Children = { warningsBox, reviewRows, totalsBox, approvalNote }
        };
        reviewStep.Bind(Visual.IsVisibleProperty, new Binding("IsReviewStep"));

        var body = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new Panel
            {
                Margin = new Thickness(24),
                Children = { periodStep, amountsStep, reviewStep }
            }
        };
        Grid.SetRow(body, 2);

        // Footer
        var secondaryButton = new Button();
        secondaryButton.Classes.Add("secondary-button");
        secondaryButton.Bind(ContentControl.ContentProperty, Translated("SecondaryButtonText"));
        secondaryButton.Bind(Button.CommandProperty, new Binding("SecondaryCommand"));

        var primaryButton = new Button();
        primaryButton.Classes.Add("primary-button");
        primaryButton.Bind(ContentControl.ContentProperty, Translated("PrimaryButtonText"));
        primaryButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsBlocked"));
        primaryButton.Bind(Button.CommandProperty, new Binding("PrimaryCommand"));

        var actions = new StackPanel { Children = { secondaryButton, primaryButton } };
        actions.Classes.Add("modal-actions");

        var footer = new Border { Child = actions };
        footer.Classes.Add("modal-footer");
        Grid.SetRow(footer, 3);

        var card = new Border
        {
            Width = 820,
            MaxHeight = 760,
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
                Children = { header, stepsBar, body, footer }
            }
        };
        card.Classes.Add("modal-card");

        var overlay = new ModalOverlay();
        overlay.Bind(ModalOverlay.IsOpenProperty, new Binding("IsOpen"));
        overlay.Bind(ModalOverlay.ClosingCommandProperty, new Binding("CloseCommand"));
        overlay.ModalContent = card;

        Content = new Panel { Children = { overlay } };
    }

    private static TextBlock Step(string number, string titleKey, string activePath)
    {
        var step = new TextBlock { FontSize = 14 };
        step.Classes.Add("step");
        // While the bound flag is true, the "active" class applies, lifting opacity from 0.45 to 1
        // and setting SemiBold.
        step.BindClass("active", new Binding(activePath), null);
        UseResource(step, TextBlock.ForegroundProperty, "TextPrimaryBrush");

        var title = new Run();
        Localize(title, Run.TextProperty, titleKey);

        // Only the title is localized; the number stays literal, and the extra " " inline makes
        // "1. " render as "1.  Period".
        step.Inlines!.Add(new Run(number));
        step.Inlines.Add(" ");
        step.Inlines.Add(title);
        return step;
    }

    private static TextBlock StepSeparator()
    {
        var separator = new TextBlock { Text = "›" };
        UseResource(separator, TextBlock.ForegroundProperty, "TextTertiaryBrush");
        return separator;
    }

    private static StackPanel DateField(int column, string labelKey, string datePath)
    {
        // Zero MinWidth plus Stretch let the picker shrink to its star column's share rather than
        // overflow it.
        var picker = new DatePicker { MinWidth = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        // TwoWay pushes picked dates back to the bound properties, which the period error and hint
        // texts also follow.
        picker.Bind(DatePicker.SelectedDateProperty, new Binding(datePath) { Mode = BindingMode.TwoWay });
        picker.Classes.Add("form-datepicker");

        var field = new StackPanel
        {
            Spacing = 6,
            Children = { Label(labelKey, 14, FontWeight.Medium, "TextSecondaryBrush"), picker }
        };
        // Callers pass 0, 2 or 4, matching the "*,16,*,16,*" grid whose odd columns are 16-pixel
        // gaps.
        Grid.SetColumn(field, column);
        return field;
    }

    private static TextBlock ColumnHeader(int column, string key)
    {
        var header = Label(key, 14, FontWeight.SemiBold, "TextSecondaryBrush");
        Grid.SetColumn(header, column);
        return header;
    }

    /// <summary>
    /// Produces a title with its caption stacked in the star column and the bound value in the Auto
    /// column, so values line up at the right edge.
    /// </summary>
    private static Grid TotalLine(string titleKey, TextBlock caption, string valuePath)
    {
        var text = new StackPanel
        {
            Children = { Label(titleKey, 14, FontWeight.SemiBold, "TextPrimaryBrush"), caption }
        };
        Grid.SetColumn(text, 0);

        var value = BoundText(valuePath, 16, FontWeight.SemiBold, "TextPrimaryBrush");
        value.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(value, 1);

        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children = { text, value }
        };
    }

    private static Grid BreakdownLine(string labelKey, string valuePath)
    {
        var label = Label(labelKey, 12, null, "TextTertiaryBrush");
        Grid.SetColumn(label, 0);

        var value = BoundText(valuePath, 12, null, "TextTertiaryBrush");
        Grid.SetColumn(value, 1);

        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 16,
            Children = { label, value }
        };
    }

    private static TextBlock Label(string key, double fontSize, FontWeight? weight, string brushKey)
    {
        var block = new TextBlock();
        Localize(block, TextBlock.TextProperty, key);
        block.FontSize = fontSize;
        // A null weight keeps the TextBlock's default weight.
        if (weight.HasValue)
        {
            block.FontWeight = weight.Value;
        }
        UseResource(block, TextBlock.ForegroundProperty, brushKey);
        return block;
    }

    private static TextBlock BoundText(string path, double fontSize, FontWeight? weight, string brushKey)
    {
        var block = new TextBlock();
        block.Bind(TextBlock.TextProperty, new Binding(path));
        block.FontSize = fontSize;
        if (weight.HasValue)
        {
            block.FontWeight = weight.Value;
        }
        UseResource(block, TextBlock.ForegroundProperty, brushKey);
        return block;
    }

    /// <summary>
    /// Yields true only for a non-null, non-empty string, hiding error and hint texts otherwise.
    /// </summary>
    private static Binding NotEmpty(string path) =>
        new Binding(path) { Converter = StringConverters.IsNotNullOrEmpty };

    private static Binding Translated(string path) =>
        new Binding(path) { Converter = TranslateConverter };

    /// <summary>
    /// Resolved from application resources on every access; if absent, the converter is null and
    /// bindings pass the raw value through.
    /// </summary>
    private static IValueConverter? TranslateConverter =>
        Application.Current?.FindResource("TranslateConverter") as IValueConverter;

    private static void UseResource(Control target, AvaloniaProperty property, string key)
    {
        // The resource observable emits again when the resource changes, so brushes follow theme
        // switches.
        target.Bind(property, target.GetResourceObservable(key));
    }

    private static void Localize(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // LocExtension may yield either a binding or a plain value, so both outcomes are handled.
        var value = new LocExtension(key).ProvideValue(NoServices);
        if (value is BindingBase binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }

    private sealed class EmptyServiceProvider : IServiceProvider
    {
        public object? GetService(Type serviceType) => null;
    }
}
