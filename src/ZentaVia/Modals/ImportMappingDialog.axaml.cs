/*
 * Builds the AI import review modal entirely in code: a ModalOverlay holding a centered, bordered
 * panel whose grid has a header row, a scrolling body row and a footer row. Text, visibility,
 * lists and commands bind by property name to the inherited DataContext, so the view model must
 * expose names such as IsOpen, CloseCommand, Sheets, FooterMessage and PrimaryCommand. Colors come
 * from theme resources, either through dynamic-resource styles keyed on badge classes or through
 * per-control resource observables, so a theme change repaints the tree without rebuilding it.
 * Fixed captions go through SetLocalized, which runs the localization markup extension from code.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using ZentaVia.Controls;
using ZentaVia.Core.Services;
using ZentaVia.Localization;
using ZentaVia.Services;
using ZentaVia.ViewModels;
using ZentaVia.Utilities;

namespace ZentaVia.Modals
{
    /// <summary>
    /// Modal for reviewing AI matches and resolving duplicates before finalizing an AI import.
    /// </summary>
    public partial class ImportMappingDialog : UserControl
    {
        /// <summary>
        /// The tree is built once here, before any DataContext exists; every binding resolves
        /// later, when the DataContext is set or inherited.
        /// </summary>
        public ImportMappingDialog()
        {
            // Must stay the only call that creates the tree: it replaces Content and appends to
            // Styles, so a second run would add a duplicate set of styles.
            InitializeComponent();
        }

        /// <summary>
        /// The base tierBadge rules are added before the llm variants. In one Styles collection a
        /// later matching style wins for the same property, so this order lets a Border with both
        /// classes show the llm colors. The overlay's ClosingCommand binds to CloseCommand, so a
        /// backdrop click and Escape both run it by default.
        /// </summary>
        private void InitializeComponent()
        {
            AddResourceStyle(x => x.OfType<Border>().Class("tierBadge"), Border.BackgroundProperty, "TierMappingSoftBrush");
            AddResourceStyle(x => x.OfType<Border>().Class("tierBadge").Descendant().OfType<TextBlock>(), TextBlock.ForegroundProperty, "TierMappingBrush");
            AddResourceStyle(x => x.OfType<Border>().Class("tierBadge").Class("llm"), Border.BackgroundProperty, "TierLlmSoftBrush");
            AddResourceStyle(x => x.OfType<Border>().Class("tierBadge").Class("llm").Descendant().OfType<TextBlock>(), TextBlock.ForegroundProperty, "TierLlmBrush");
            AddResourceStyle(x => x.OfType<Border>().Class("confBadge").Class("high"), Border.BackgroundProperty, "ConfidenceHighSoftBrush");
            AddResourceStyle(x => x.OfType<Border>().Class("confBadge").Class("high").Descendant().OfType<TextBlock>(), TextBlock.ForegroundProperty, "ConfidenceHighBrush");
            AddResourceStyle(x => x.OfType<Border>().Class("confBadge").Class("medium"), Border.BackgroundProperty, "ConfidenceMediumSoftBrush");
            AddResourceStyle(x => x.OfType<Border>().Class("confBadge").Class("medium").Descendant().OfType<TextBlock>(), TextBlock.ForegroundProperty, "ConfidenceMediumBrush");
            AddResourceStyle(x => x.OfType<Border>().Class("confBadge").Class("low"), Border.BackgroundProperty, "ConfidenceLowSoftBrush");
            AddResourceStyle(x => x.OfType<Border>().Class("confBadge").Class("low").Descendant().OfType<TextBlock>(), TextBlock.ForegroundProperty, "ConfidenceLowBrush");

            var overlay = new ModalOverlay();
            overlay.Bind(ModalOverlay.IsOpenProperty, new Binding("IsOpen"));
            overlay.Bind(ModalOverlay.ClosingCommandProperty, new Binding("CloseCommand"));
            Content = overlay;

            var panel = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                MaxWidth = 1100,
                MaxHeight = 750,
                MinWidth = 750,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                BoxShadow = BoxShadows.Parse("0 8 32 0 #40000000")
            };
            BindResource(panel, Border.BackgroundProperty, "SurfaceBrush");
            BindResource(panel, Border.BorderBrushProperty, "BorderBrush");
            overlay.ModalContent = panel;

            var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
            panel.Child = layout;

            layout.Children.Add(BuildHeader());
            layout.Children.Add(BuildBody());
            layout.Children.Add(BuildFooter());
        }

        /// <summary>
        /// Three header columns: a fixed accent icon, a title block in the star column that takes
        /// the remaining width and wraps, and a close button pinned to the right.
        /// </summary>
        private Control BuildHeader()
        {
            var header = new Border
            {
                Padding = new Thickness(24, 20),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            Grid.SetRow(header, 0);
            // The resource observable is taken from the header itself, so the key resolves from
            // the header's own place in the tree once it is attached.
            BindResource(header, Border.BorderBrushProperty, "BorderBrush");

            var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            header.Child = headerGrid;

            // Accent icon
            var iconBackground = new SolidColorBrush { Opacity = 0.15 };
            var headerIcon = new PathIcon
            {
                Data = Geometry.Parse("M7 2v11h3v9l7-12h-4l4-8z"),
                Width = 20,
                Height = 20
            };
            BindResource(headerIcon, PathIcon.ForegroundProperty, "AiAccentBrush");
            var iconBorder = new Border
            {
                Width = 40,
                Height = 40,
                CornerRadius = new CornerRadius(20),
                Margin = new Thickness(0, 0, 16, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Background = iconBackground,
                Child = headerIcon
            };
            Grid.SetColumn(iconBorder, 0);
            // A brush is not a Control and has no place in the tree, so iconBorder is used as the
            // host for the resource lookup. The brush's 0.15 opacity then softens whatever accent
            // color the theme supplies.
            BindResource(iconBackground, SolidColorBrush.ColorProperty, iconBorder, "AiAccentColor");
            headerGrid.Children.Add(iconBorder);

            // Title, badge and summary
            var titleStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(titleStack, 1);

            var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

            var titleText = new TextBlock { FontSize = 18, FontWeight = FontWeight.SemiBold };
            SetLocalized(titleText, TextBlock.TextProperty, "AI Import Analysis");
            BindResource(titleText, TextBlock.ForegroundProperty, "TextPrimaryBrush");
            titleRow.Children.Add(titleText);

            var badgeBackground = new SolidColorBrush { Opacity = 0.12 };
            var badgeText = new TextBlock { FontSize = 11, FontWeight = FontWeight.Medium };
            // Badge text and visibility both come from the view model, so the badge can be hidden
            // while its text is still bound.
            badgeText.Bind(TextBlock.TextProperty, new Binding("AiBadgeText"));
            BindResource(badgeText, TextBlock.ForegroundProperty, "AiAccentBrush");
            var badge = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Background = badgeBackground,
                Child = badgeText
            };
            badge.Bind(Visual.IsVisibleProperty, new Binding("ShowAiBadge"));
            // Same host-based lookup as the icon circle, with 0.12 opacity on the accent color.
            BindResource(badgeBackground, SolidColorBrush.ColorProperty, badge, "AiAccentColor");
            titleRow.Children.Add(badge);

            titleStack.Children.Add(titleRow);

            var summaryText = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap };
            BindResource(summaryText, TextBlock.ForegroundProperty, "TextSecondaryBrush");
            // Traced example: FileName "data.xlsx", SheetCount 3 and TotalRows 12345 render as
            // "Analyzed data.xlsx, detected 3 sheet(s) with 12,345 total rows". N0 groups digits
            // with the current culture's separator, and this sentence is not localized, unlike the
            // title.
            summaryText.Bind(TextBlock.TextProperty, new MultiBinding
            {
                StringFormat = "Analyzed {0}, detected {1} sheet(s) with {2:N0} total rows",
                Bindings =
                {
                    new Binding("FileName"),
                    new Binding("SheetCount"),
                    new Binding("TotalRows")
                }
            });
            titleStack.Children.Add(summaryText);

            headerGrid.Children.Add(titleStack);

            // Close button
            var closeIcon = new PathIcon
            {
                Data = Geometry.Parse("M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z"),
                Width = 16,
                Height = 16
            };
            BindResource(closeIcon, PathIcon.ForegroundProperty, "TextSecondaryBrush");
            var closeButton = new Button
            {
                Width = 32,
                Height = 32,
                VerticalAlignment = VerticalAlignment.Top,
                Content = closeIcon
            };
            closeButton.Classes.Add("icon-button");
            Grid.SetColumn(closeButton, 2);
            // The close button, the overlay's backdrop and Escape handling, and the footer's
            // Cancel button all bind the same CloseCommand. Its CanExecute therefore governs every
            // way of closing.
            closeButton.Bind(Button.CommandProperty, new Binding("CloseCommand"));
            headerGrid.Children.Add(closeButton);

            return header;
        }

        /// <summary>
        /// The ScrollViewer sits in the star row, so only the body scrolls while the header and
        /// footer stay fixed. With horizontal scrolling disabled, the content is measured to the
        /// panel width and wrapping text wraps instead of overflowing.
        /// </summary>
        private Control BuildBody()
        {
            var scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            Grid.SetRow(scrollViewer, 1);

            var content = new StackPanel { Spacing = 16, Margin = new Thickness(24) };
            scrollViewer.Content = content;

            // Summary cards
            var statsGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*") };
            // Each card's horizontal margins add up to 6 (0+6, 3+3, 3+3, 6+0). With four star
            // columns, all cards therefore end up the same width.
            statsGrid.Children.Add(BuildStatCard(0, new Thickness(0, 0, 6, 0), "Sheets", new Binding("SheetCount"), "TextPrimaryBrush"));
            // The format gives thousands grouping here as well, so 12345 shows as 12,345 on an
            // en-US culture.
            statsGrid.Children.Add(BuildStatCard(1, new Thickness(3, 0, 3, 0), "Total Rows", new Binding("TotalRows") { StringFormat = "{0:N0}" }, "TextPrimaryBrush"));
            statsGrid.Children.Add(BuildStatCard(2, new Thickness(3, 0, 3, 0), "Direct Mapping", new Binding("DirectMappingCount"), "SuccessBrush"));
            statsGrid.Children.Add(BuildStatCard(3, new Thickness(6, 0, 0, 0), "AI Processing", new Binding("AiProcessingCount"), "AiAccentBrush"));
            content.Children.Add(statsGrid);

            // Unsupported sheets
            var unsupportedBox = new Border
            {
                Background = Brush.Parse("#1AEF4444"),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16)
            };
            // The whole warning box is hidden unless HasUnsupportedSheets is true, whatever
            // UnsupportedSheets holds.
            unsupportedBox.Bind(Visual.IsVisibleProperty, new Binding("HasUnsupportedSheets"));

            var unsupportedStack = new StackPanel { Spacing = 8 };
            unsupportedBox.Child = unsupportedStack;

            var unsupportedHeader = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            var warningIcon = new PathIcon
            {
                Data = Geometry.Parse("M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-2h2v2zm0-4h-2V7h2v6z"),
                Width = 16,
                Height = 16
            };
            BindResource(warningIcon, PathIcon.ForegroundProperty, "ErrorBrush");
            unsupportedHeader.Children.Add(warningIcon);

            var unsupportedTitle = new TextBlock { FontSize = 13, FontWeight = FontWeight.SemiBold };
            SetLocalized(unsupportedTitle, TextBlock.TextProperty, "Cannot import");
            BindResource(unsupportedTitle, TextBlock.ForegroundProperty, "ErrorBrush");
            unsupportedHeader.Children.Add(unsupportedTitle);
            unsupportedStack.Children.Add(unsupportedHeader);

            var unsupportedDescription = new TextBlock
            {
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(24, 0, 0, 0)
            };
            SetLocalized(unsupportedDescription, TextBlock.TextProperty, "These sheets do not match a data type ZentaVia can import and will be skipped.");
            BindResource(unsupportedDescription, TextBlock.ForegroundProperty, "TextSecondaryBrush");
            unsupportedStack.Children.Add(unsupportedDescription);

            // The template lambda ignores both its item and namespace arguments. The item becomes
            // the DataContext of the returned control, so that control's bindings resolve against
            // the UnsupportedSheetViewModel. Items of any other type do not match this typed
            // template.
            var unsupportedList = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<UnsupportedSheetViewModel>((_, _) => BuildUnsupportedSheetItem())
            };
            unsupportedList.Bind(ItemsControl.ItemsSourceProperty, new Binding("UnsupportedSheets"));
            unsupportedStack.Children.Add(unsupportedList);

            content.Children.Add(unsupportedBox);

            // Analysed sheets
            var sheetList = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<SheetAnalysisViewModel>((_, _) => BuildSheetAnalysisItem())
            };
            // Each SheetAnalysisViewModel in Sheets gets a control from BuildSheetAnalysisItem,
            // with that view model as its DataContext.
            sheetList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Sheets"));
            content.Children.Add(sheetList);

            return scrollViewer;
        }

        /// <summary>
        /// The left column holds the status message and the overwrite option; the right column
        /// holds the actions, aligned to the bottom so they line up with the last line of a wrapped
        /// message.
        /// </summary>
        private Control BuildFooter()
        {
            var footer = new Border
            {
                Padding = new Thickness(24, 16),
                BorderThickness = new Thickness(0, 1, 0, 0)
            };
            Grid.SetRow(footer, 2);
            BindResource(footer, Border.BorderBrushProperty, "BorderBrush");

            var footerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            footer.Child = footerGrid;

            var infoStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 6 };
            Grid.SetColumn(infoStack, 0);

            var footerText = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
            footerText.Bind(TextBlock.TextProperty, new Binding("FooterMessage"));
            BindResource(footerText, TextBlock.ForegroundProperty, "TextTertiaryBrush");
            infoStack.Children.Add(footerText);

            var overwriteLabel = new TextBlock { FontSize = 13 };
            SetLocalized(overwriteLabel, TextBlock.TextProperty, "Don't overwrite existing records");
            BindResource(overwriteLabel, TextBlock.ForegroundProperty, "TextSecondaryBrush");
            var overwriteCheckBox = new CheckBox { Content = overwriteLabel };
            // IsChecked defaults to a two-way binding, so ticking the box writes
            // DontOverwriteExisting back to the view model.
            overwriteCheckBox.Bind(ToggleButton.IsCheckedProperty, new Binding("DontOverwriteExisting"));
            // ShowActions hides both the checkbox and Cancel. The primary button has no visibility
            // binding and always shows; its caption and command come from PrimaryButtonText and
            // PrimaryCommand.
            overwriteCheckBox.Bind(Visual.IsVisibleProperty, new Binding("ShowActions"));
            infoStack.Children.Add(overwriteCheckBox);

            footerGrid.Children.Add(infoStack);

            var buttonStack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                VerticalAlignment = VerticalAlignment.Bottom
            };
            Grid.SetColumn(buttonStack, 1);

            var cancelButton = new Button();
            cancelButton.Classes.Add("secondary-button");
            SetLocalized(cancelButton, ContentControl.ContentProperty, "Cancel");
            cancelButton.Bind(Visual.IsVisibleProperty, new Binding("ShowActions"));
            cancelButton.Bind(Button.CommandProperty, new Binding("CloseCommand"));
            buttonStack.Children.Add(cancelButton);

            var primaryButton = new Button();
            primaryButton.Classes.Add("primary-button");
            primaryButton.Bind(ContentControl.ContentProperty, new Binding("PrimaryButtonText"));
            primaryButton.Bind(Button.CommandProperty, new Binding("PrimaryCommand"));
            buttonStack.Children.Add(primaryButton);

            footerGrid.Children.Add(buttonStack);

            return footer;
        }

        /// <summary>
        /// The caller passes a ready-made Binding so each card can carry its own format, such as N0
        /// for row counts. labelKey is a localization key, and valueBrushKey picks the value color
        /// from theme resources.
        /// </summary>
        private static Control BuildStatCard(int column, Thickness margin, string labelKey, Binding valueBinding, string valueBrushKey)
        {
            var card = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16),
                Margin = margin
            };
            Grid.SetColumn(card, column);
            BindResource(card, Border.BackgroundProperty, "SurfaceAltBrush");

            var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Spacing = 4 };
            card.Child = stack;

            var label = new TextBlock { FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center };
            SetLocalized(label, TextBlock.TextProperty, labelKey);
            BindResource(label, TextBlock.ForegroundProperty, "TextSecondaryBrush");
            stack.Children.Add(label);

            var value = new TextBlock
            {
                FontSize = 24,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            value.Bind(TextBlock.TextProperty, valueBinding);
            BindResource(value, TextBlock.ForegroundProperty, valueBrushKey);
            stack.Children.Add(value);

            return card;
        }

        /// <summary>
        /// Wrapping the key in DynamicResourceExtension makes the setter resolve against each
        /// styled control and follow later resource changes, such as a theme switch.
        /// </summary>
        private void AddResourceStyle(Func<Selector?, Selector> selector, AvaloniaProperty property, string resourceKey)
        {
            Styles.Add(new Style(selector)
            {
                Setters = { new Setter(property, new DynamicResourceExtension(resourceKey)) }
            });
        }

        /// <summary>
        /// The lookup starts at the control itself, so it only yields the resource once the control
        /// sits in a tree or its resources provide the key.
        /// </summary>
        private static void BindResource(Control control, AvaloniaProperty property, string resourceKey)
        {
            control.Bind(property, control.GetResourceObservable(resourceKey));
        }

        /// <summary>
        /// For targets that are not Controls, such as brushes: the host supplies the place in the
        /// tree where the resource is looked up.
        /// </summary>
        private static void BindResource(AvaloniaObject target, AvaloniaProperty property, Control host, string resourceKey)
        {
            target.Bind(property, host.GetResourceObservable(resourceKey));
        }

        /// <summary>
        /// ProvideValue may return a binding, which is bound so the text can update, for example on
        /// a language change. Any other result is set once as a plain value.
        /// </summary>
        private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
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
        }

        /// <summary>
        /// Satisfies ProvideValue's argument when it is called from code rather than from XAML.
        /// </summary>
        private sealed class EmptyServiceProvider : IServiceProvider
        {
            public static readonly EmptyServiceProvider Instance = new();

            /// <summary>
            /// Returns null for every service type, so the extension gets no information about its
            /// target or root object.
            /// </summary>
            public object? GetService(Type serviceType) => null;
        }
    }
}
