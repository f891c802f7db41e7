/*
 * Builds the dashboard page's whole visual tree in code and sets no XAML. BuildLayout creates a
 * NameScope, adds the page's button and card styles, and fills a vertical stack with the header,
 * banners, edit toolbar, empty-state messages, rows area and add-row button. It then lays the
 * settings backdrop, settings popup and chart context menu over that stack. Most visibility, text
 * and commands come from bindings against the DataContext, including nested paths under "Layout",
 * and colours are dynamic resource lookups. Each element that gets a name goes into the shared
 * scope, which is attached to the page and then completed once all names are in.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using ZentaVia.Controls;
using ZentaVia.Localization;

namespace ZentaVia.Views
{
    /// <summary>
    /// Dashboard page with editable widget grid.
    /// </summary>
    public partial class DashboardPage : UserControl
    {
        /// <summary>
        /// Icon geometry shared by the question and review banners; CreateBanner parses it again
        /// for each banner, so each gets its own Geometry instance.
        /// </summary>
        private const string InfoIconData = "M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-6h2v6zm0-8h-2V7h2v2z";

        /// <summary>
        /// Builders run in display order, so the order of the Add calls below is the order on
        /// screen, top to bottom. Builders that take nameScope register controls in it; the scope
        /// is attached and completed only after every builder has run.
        /// </summary>
        private void BuildLayout()
        {
            // One scope serves every builder, so each registered name must be unique across the
            // whole page or Register will collide.
            var nameScope = new NameScope();

            // Styles go on this control, so they match any Border or Button with the right class
            // anywhere inside the page, including controls added to named containers later.
            AddStyles();

            // A Panel stacks all its children in the same area, with later children drawn on top.
            // The scroll viewer is added first so the overlays added at the end sit above it.
            var root = new Panel();
            Content = root;

            // Horizontal scrolling is disabled, so content is measured to the viewport width and
            // wrapping text such as the date range description wraps instead of running off to the
            // right.
            var mainScrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            Register(nameScope, mainScrollViewer, "MainScrollViewer");
            // Binding a DynamicResourceExtension keeps the brush live, so a resource change such
            // as a theme switch recolours the background without rebuilding the tree.
            mainScrollViewer.Bind(TemplatedControl.BackgroundProperty, Resource("BackgroundSecondaryBrush"));
            root.Children.Add(mainScrollViewer);

            // Spacing of 16 separates the sections. The banners and the no-data message use a top
            // margin of -8, so the gap above them works out to 16 - 8 = 8.
            var content = new StackPanel
            {
                Margin = new Thickness(24, 14, 24, 24),
                Spacing = 16
            };
            mainScrollViewer.Content = content;

            content.Children.Add(BuildHeader());
            content.Children.Add(BuildQuestionBanner());
            content.Children.Add(BuildNewsletterBanner());
            content.Children.Add(BuildReviewBanner());
            content.Children.Add(BuildEditToolbar(nameScope));
            content.Children.Add(BuildNoDataMessage());
            content.Children.Add(BuildEmptyDashboardMessage(nameScope));
            content.Children.Add(BuildEmptyDashboardEditMessage(nameScope));
            content.Children.Add(BuildRowsPanel(nameScope));
            content.Children.Add(BuildAddRowButton());

            // These three overlays are children of root, not of the scrolling stack, so they stay
            // in place while the dashboard scrolls. Their ZIndex values of 200 and 201 keep the
            // popup above the backdrop.
            root.Children.Add(BuildSettingsBackdrop(nameScope));
            root.Children.Add(BuildSettingsPopup(nameScope));
            root.Children.Add(BuildChartContextMenu(nameScope));

            // Completing the scope must come last, because Avalonia rejects registrations on a
            // completed NameScope; any control registered after this line would throw.
            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Selectors combine a type, style classes and, with a leading colon, pseudo-classes such
        /// as :pointerover. Setters given Resource(...) resolve their brush dynamically, as
        /// bindings do.
        /// </summary>
        private void AddStyles()
        {
            // Shared look for any Border with the "card" class. The edit toolbar wrapper uses it,
            // while the empty-state borders set the same brushes directly.
            Styles.Add(new Style(x => x.OfType<Border>().Class("card"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Resource("SurfaceBrush")),
                    new Setter(Border.BorderBrushProperty, Resource("BorderBrush")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(12))
                }
            });

            // Base style for every button made by CreateToolbarButton; the hover, pressed and
            // primary rules below layer on top of it.
            Styles.Add(new Style(x => x.OfType<Button>().Class("edit-toolbar-btn"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Resource("SurfaceBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, Resource("BorderBrush")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 8, 12, 8)),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                    new Setter(TemplatedControl.FontSizeProperty, 13d)
                }
            });

            // Hover background for toolbar buttons; only applies while Avalonia sets the
            // :pointerover pseudo-class.
            Styles.Add(new Style(x => x.OfType<Button>().Class("edit-toolbar-btn").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Resource("SurfaceHoverBrush"))
                }
            });

            // Pressed background. It is added after the hover rule, so while a button is both
            // hovered and pressed this background wins.
            Styles.Add(new Style(x => x.OfType<Button>().Class("edit-toolbar-btn").Class(":pressed"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Resource("SurfaceActiveBrush"))
                }
            });

            // Filled variant used by the Save and empty-state Edit buttons. It is added after the
            // hover and pressed rules, so where those also match, its PrimaryBrush background
            // stays in effect. MinHeight is reset to 0 and padding repeated so its size stays the
            // same as the outlined buttons.
            Styles.Add(new Style(x => x.OfType<Button>().Class("edit-toolbar-btn").Class("primary"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Resource("PrimaryBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(Colors.White)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    new Setter(Layoutable.MinHeightProperty, 0d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 8, 12, 8))
                }
            });

            // Because the primary background outranks the hover background, hover feedback on
            // primary buttons comes from this opacity drop to 0.9.
            Styles.Add(new Style(x => x.OfType<Button>().Class("edit-toolbar-btn").Class("primary").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(Visual.OpacityProperty, 0.9)
                }
            });

            // Styles for buttons with the "size-btn" class. None are created in this file, so the
            // rules only matter for buttons that carry the class elsewhere inside this page.
            Styles.Add(new Style(x => x.OfType<Button>().Class("size-btn"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Resource("SurfaceBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, Resource("TextPrimaryBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, Resource("BorderBrush")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1))
                }
            });

            Styles.Add(new Style(x => x.OfType<Button>().Class("size-btn").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Resource("SurfaceHoverBrush"))
                }
            });

            // Disabled size buttons fade to 40% opacity rather than changing colour.
            Styles.Add(new Style(x => x.OfType<Button>().Class("size-btn").Class(":disabled"))
            {
                Setters =
                {
                    new Setter(Visual.OpacityProperty, 0.4)
                }
            });

            // A separate class, not combined with size-btn. Added last, so when both classes are
            // present its primary background and white text override the size-btn and size-btn
            // hover backgrounds.
            Styles.Add(new Style(x => x.OfType<Button>().Class("size-btn-selected"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Resource("PrimaryBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(Colors.White)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0))
                }
            });
        }

        /// <summary>
        /// Header grid with column definitions "*,Auto,Auto,Auto": the title column takes whatever
        /// width is left, and the edit, chart and date range columns size to their content.
        /// </summary>
        private static Grid BuildHeader()
        {
            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto")
            };

            var titlePanel = new StackPanel
            {
                Spacing = 4,
                Margin = new Thickness(0, 0, 16, 0)
            };
            // Right margin of 16 keeps the title text from touching the edit button when the
            // window is narrow.
            Grid.SetColumn(titlePanel, 0);
            header.Children.Add(titlePanel);

            var title = new TextBlock
            {
                FontSize = 24,
                FontWeight = FontWeight.Bold
            };
            SetLocalized(title, TextBlock.TextProperty, new LocExtension("Dashboard"));
            title.Bind(TextBlock.ForegroundProperty, Resource("TextPrimaryBrush"));
            titlePanel.Children.Add(title);

            var dateRangeDescription = new TextBlock
            {
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap
            };
            // Bound rather than localized: the description text comes straight from the view
            // model's SelectedDateRangeDescription.
            dateRangeDescription.Bind(TextBlock.TextProperty, new Binding("SelectedDateRangeDescription"));
            dateRangeDescription.Bind(TextBlock.ForegroundProperty, Resource("TextSecondaryBrush"));
            titlePanel.Children.Add(dateRangeDescription);

            var editPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Top,
                Spacing = 4,
                Margin = new Thickness(0, 0, 12, 0)
            };
            Grid.SetColumn(editPanel, 1);
            // Shown only while Layout.IsEditMode is false, the reverse of the edit toolbar card,
            // so entering edit mode swaps this button for the toolbar.
            editPanel.Bind(Visual.IsVisibleProperty, new Binding("Layout.IsEditMode") { Converter = BoolConverters.Not });
            header.Children.Add(editPanel);

            // A non-breaking space at font size 12 takes the same height as the 12-point captions
            // in the chart and date range columns. This pushes the edit button down to line up
            // with those selectors. A TextBlock with no text would not reserve that line.
            editPanel.Children.Add(new TextBlock
            {
                Text = "\u00A0",
                FontSize = 12
            });

            // Same command as the empty-dashboard Edit button, so both enter edit mode the same
            // way.
            var editButton = CreateToolbarButton("Layout.EnterEditModeCommand");
            var editContent = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            // The icon is sized to 14 so it fits the 13-point label; its colour follows
            // TextSecondaryBrush.
            var editIcon = new PathIcon
            {
                Data = Geometry.Parse("M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z"),
                Width = 14,
                Height = 14
            };
            editIcon.Bind(TemplatedControl.ForegroundProperty, Resource("TextSecondaryBrush"));
            editContent.Children.Add(editIcon);
            var editText = new TextBlock { FontSize = 13 };
            SetLocalized(editText, TextBlock.TextProperty, new LocExtension("Edit Dashboard"));
            editContent.Children.Add(editText);
            editButton.Content = editContent;
            editPanel.Children.Add(editButton);

            var chartPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Top,
                Spacing = 4,
                Margin = new Thickness(0, 0, 16, 0)
            };
            Grid.SetColumn(chartPanel, 2);
            // CreateCaption turns "Chart" and "Date Range" into localization keys, not literal
            // text.
            chartPanel.Children.Add(CreateCaption("Chart"));
            chartPanel.Children.Add(new ChartTypeSelector());
            header.Children.Add(chartPanel);

            var dateRangePanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Top,
                Spacing = 4
            };
            Grid.SetColumn(dateRangePanel, 3);
            dateRangePanel.Children.Add(CreateCaption("Date Range"));
            dateRangePanel.Children.Add(new DateRangeSelector());
            header.Children.Add(dateRangePanel);

            return header;
        }

        /// <summary>
        /// Unlike the other two banners, this one takes its message from the QuestionBannerMessage
        /// binding and binds no dismiss command.
        /// </summary>
        private static InfoBanner BuildQuestionBanner()
        {
            var banner = CreateBanner("ShowQuestionBanner", InfoIconData);
            banner.Bind(InfoBanner.MessageProperty, new Binding("QuestionBannerMessage"));
            SetLocalized(banner, InfoBanner.ActionTextProperty, new LocExtension("Answer"));
            banner.Bind(InfoBanner.ActionCommandProperty, new Binding("AnswerQuestionCommand"));
            return banner;
        }

        /// <summary>
        /// Message, action text and both commands follow the same pattern as the review banner,
        /// differing only in keys, icon and command paths.
        /// </summary>
        private static InfoBanner BuildNewsletterBanner()
        {
            var banner = CreateBanner("ShowNewsletterBanner", "M2.01 21L23 12 2.01 3 2 10l15 2-15 2z");
            SetLocalized(banner, InfoBanner.MessageProperty, new LocExtension("Want an email when something new ships? Optional, and no account needed."));
            SetLocalized(banner, InfoBanner.ActionTextProperty, new LocExtension("Sign up"));
            banner.Bind(InfoBanner.ActionCommandProperty, new Binding("SignUpNewsletterCommand"));
            banner.Bind(InfoBanner.DismissCommandProperty, new Binding("DismissNewsletterBannerCommand"));
            return banner;
        }

        private static InfoBanner BuildReviewBanner()
        {
            var banner = CreateBanner("ShowReviewBanner", InfoIconData);
            SetLocalized(banner, InfoBanner.MessageProperty, new LocExtension("Finding ZentaVia useful? A short review helps other small businesses find it."));
            SetLocalized(banner, InfoBanner.ActionTextProperty, new LocExtension("Leave a review"));
            banner.Bind(InfoBanner.ActionCommandProperty, new Binding("LeaveReviewCommand"));
            banner.Bind(InfoBanner.DismissCommandProperty, new Binding("DismissReviewBannerCommand"));
            return banner;
        }

        /// <summary>
        /// Wraps the edit toolbar in a "card" Border that is visible only while Layout.IsEditMode
        /// is true. It registers the toolbar grid, both button groups and the sample-company notice
        /// by name.
        /// </summary>
        private static Border BuildEditToolbar(NameScope nameScope)
        {
            var card = new Border
            {
                Padding = new Thickness(12, 8, 12, 8)
            };
            card.Classes.Add("card");
            card.Bind(Visual.IsVisibleProperty, new Binding("Layout.IsEditMode"));

            // Row 0 holds the two button groups in columns 0 and 2; the star column between them
            // takes up the spare width and pushes the right group to the far edge. Row 1 holds the
            // notice, spanning all three columns.
            var editToolbar = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
            };
            Register(nameScope, editToolbar, "EditToolbar");
            card.Child = editToolbar;

            var editToolbarLeft = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            Register(nameScope, editToolbarLeft, "EditToolbarLeft");
            Grid.SetRow(editToolbarLeft, 0);
            Grid.SetColumn(editToolbarLeft, 0);
            editToolbar.Children.Add(editToolbarLeft);

            var addWidgetButton = CreateToolbarButton("Layout.OpenWidgetCatalogCommand");
            addWidgetButton.Content = CreatePlusContent("Add Widget");
            editToolbarLeft.Children.Add(addWidgetButton);

            // Reset uses the same command as the empty-dashboard Reset button.
            var resetButton = CreateToolbarButton("Layout.ResetLayoutCommand");
            resetButton.Content = CreateLocalizedText("Reset to Default");
            editToolbarLeft.Children.Add(resetButton);

            var editToolbarRight = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center
            };
            Register(nameScope, editToolbarRight, "EditToolbarRight");
            Grid.SetRow(editToolbarRight, 0);
            Grid.SetColumn(editToolbarRight, 2);
            editToolbar.Children.Add(editToolbarRight);

            // Cancel and Save sit together on the right. Only Save gets the "primary" class, so it
            // is the one filled button in the toolbar.
            var cancelButton = CreateToolbarButton("Layout.CancelEditModeCommand");
            cancelButton.Content = CreateLocalizedText("Cancel");
            editToolbarRight.Children.Add(cancelButton);

            var saveButton = CreateToolbarButton("Layout.SaveEditModeCommand");
            saveButton.Classes.Add("primary");
            saveButton.Content = CreateLocalizedText("Save");
            editToolbarRight.Children.Add(saveButton);

            // Centred across the full toolbar width because it spans all three columns. Its
            // visibility comes from ShowSampleCompanyNotice and is separate from edit mode, but it
            // can only be seen while the card itself is shown.
            var sampleCompanyNotice = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 6, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Register(nameScope, sampleCompanyNotice, "SampleCompanyNotice");
            Grid.SetRow(sampleCompanyNotice, 1);
            Grid.SetColumn(sampleCompanyNotice, 0);
            Grid.SetColumnSpan(sampleCompanyNotice, 3);
            sampleCompanyNotice.Bind(Visual.IsVisibleProperty, new Binding("ShowSampleCompanyNotice"));
            sampleCompanyNotice.Bind(Border.BackgroundProperty, Resource("WarningLightBrush"));
            editToolbar.Children.Add(sampleCompanyNotice);

            var sampleCompanyText = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold
            };
            SetLocalized(sampleCompanyText, TextBlock.TextProperty, new LocExtension("This is a sample company. Dashboard changes will not persist."));
            sampleCompanyText.Bind(TextBlock.ForegroundProperty, Resource("WarningTextBrush"));
            sampleCompanyNotice.Child = sampleCompanyText;

            return card;
        }

        /// <summary>
        /// Banner shown when ShowNoDataMessage is true. Its -8 top margin follows the same rule as
        /// the banners, leaving an 8-unit gap under the section above.
        /// </summary>
        private static Border BuildNoDataMessage()
        {
            var noDataMessage = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, -8, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            noDataMessage.Bind(Border.BackgroundProperty, Resource("InfoLightBrush"));
            noDataMessage.Bind(Border.BorderBrushProperty, Resource("InfoBrush"));
            noDataMessage.Bind(Visual.IsVisibleProperty, new Binding("ShowNoDataMessage"));

            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10
            };
            noDataMessage.Child = content;

            var calendarIcon = new PathIcon
            {
                Data = Geometry.Parse("M19 3h-1V1h-2v2H8V1H6v2H5c-1.11 0-1.99.9-1.99 2L3 19c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm0 16H5V8h14v11zM9 10H7v2h2v-2zm4 0h-2v2h2v-2zm4 0h-2v2h2v-2z"),
                Width = 18,
                Height = 18,
                VerticalAlignment = VerticalAlignment.Center
            };
            calendarIcon.Bind(TemplatedControl.ForegroundProperty, Resource("InfoTextBrush"));
            content.Children.Add(calendarIcon);

            var text = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            SetLocalized(text, TextBlock.TextProperty, new LocExtension("No data available in the selected date range"));
            text.Bind(TextBlock.ForegroundProperty, Resource("InfoTextBrush"));
            content.Children.Add(text);

            return noDataMessage;
        }

        /// <summary>
        /// Empty-state card for view mode. It starts hidden and has no visibility binding here, so
        /// it is only shown when something reaches it through its registered name or a reference.
        /// </summary>
        private static Border BuildEmptyDashboardMessage(NameScope nameScope)
        {
            var emptyMessage = CreateEmptyMessageBorder();
            Register(nameScope, emptyMessage, "EmptyDashboardMessage");

            var content = CreateEmptyMessageContent("Your dashboard is empty");
            emptyMessage.Child = content;

            var description = CreateEmptyMessageDescription();
            // The localized description is passed to LocExtension as three parts rather than one
            // key.
            SetLocalized(description, TextBlock.TextProperty, new LocExtension("Click ", "Edit Dashboard", " to add widgets and customize your view."));
            content.Children.Add(description);

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 8,
                Margin = new Thickness(0, 8, 0, 0)
            };
            content.Children.Add(buttons);

            // Both buttons reuse the toolbar commands, so they act the same as the header Edit
            // button and the toolbar Reset button. Edit gets the filled "primary" look here.
            var editButton = CreateToolbarButton("Layout.EnterEditModeCommand");
            SetLocalized(editButton, ContentControl.ContentProperty, new LocExtension("Edit Dashboard"));
            editButton.Classes.Add("primary");
            buttons.Children.Add(editButton);

            var resetButton = CreateToolbarButton("Layout.ResetLayoutCommand");
            SetLocalized(resetButton, ContentControl.ContentProperty, new LocExtension("Reset to Default"));
            buttons.Children.Add(resetButton);

            return emptyMessage;
        }

        /// <summary>
        /// Edit-mode variant at 70% opacity with no buttons of its own; its text points to the edit
        /// toolbar's Add Widget and Reset to Default buttons. Like the view-mode card, it starts
        /// hidden with no binding.
        /// </summary>
        private static Border BuildEmptyDashboardEditMessage(NameScope nameScope)
        {
            var emptyEditMessage = CreateEmptyMessageBorder();
            emptyEditMessage.Opacity = 0.7;
            Register(nameScope, emptyEditMessage, "EmptyDashboardEditMessage");

            var content = CreateEmptyMessageContent("No widgets on your dashboard");
            emptyEditMessage.Child = content;

            var description = CreateEmptyMessageDescription();
            SetLocalized(description, TextBlock.TextProperty, new LocExtension("Use 'Add Widget' above to get started, or click 'Reset to Default' to restore the default layout."));
            content.Children.Add(description);

            return emptyEditMessage;
        }

        /// <summary>
        /// Visible only when Layout.HasRows is true. The inner RowsContainer is created empty and
        /// registered by name, so rows are added to it by lookup; its spacing of 12 separates them.
        /// </summary>
        private static Panel BuildRowsPanel(NameScope nameScope)
        {
            var rowsPanel = new Panel();
            rowsPanel.Bind(Visual.IsVisibleProperty, new Binding("Layout.HasRows"));

            var rowsContainer = new StackPanel { Spacing = 12 };
            Register(nameScope, rowsContainer, "RowsContainer");
            rowsPanel.Children.Add(rowsContainer);

            return rowsPanel;
        }

        /// <summary>
        /// Left-aligned so it keeps its content width instead of stretching across the stack; shown
        /// only in edit mode.
        /// </summary>
        private static Button BuildAddRowButton()
        {
            var addRowButton = CreateToolbarButton("Layout.AddRowCommand");
            addRowButton.Bind(Visual.IsVisibleProperty, new Binding("Layout.IsEditMode"));
            addRowButton.HorizontalAlignment = HorizontalAlignment.Left;
            addRowButton.Margin = new Thickness(0, 4, 0, 0);
            addRowButton.Content = CreatePlusContent("Add Row");
            return addRowButton;
        }

        /// <summary>
        /// Full-area, hidden overlay at ZIndex 200. A transparent brush, unlike a null background,
        /// still takes pointer hits, so once shown it receives clicks anywhere it covers.
        /// </summary>
        private static Border BuildSettingsBackdrop(NameScope nameScope)
        {
            var settingsBackdrop = new Border
            {
                Background = new ImmutableSolidColorBrush(Colors.Transparent),
                IsVisible = false,
                ZIndex = 200
            };
            Register(nameScope, settingsBackdrop, "SettingsBackdrop");
            return settingsBackdrop;
        }

        /// <summary>
        /// Not static, unlike the other builders, because it attaches the instance handler
        /// OnSettingsPopupKeyDown. The popup starts hidden at the top-left corner of the root at
        /// ZIndex 201, just above the backdrop.
        /// </summary>
        private Border BuildSettingsPopup(NameScope nameScope)
        {
            // Shadow values read as x offset 0, y offset 4, blur 16, spread 0, in black with alpha
            // 0x30, which is about 19% opacity.
            var settingsPopup = new Border
            {
                IsVisible = false,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12),
                Width = 280,
                ZIndex = 201,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                BoxShadow = BoxShadows.Parse("0 4 16 0 #30000000")
            };
            Register(nameScope, settingsPopup, "SettingsPopup");
            settingsPopup.Bind(Border.BackgroundProperty, Resource("SurfaceBrush"));
            settingsPopup.Bind(Border.BorderBrushProperty, Resource("BorderBrush"));
            // Once mode makes the popup a single Tab stop, instead of Tab walking through every
            // control inside it.
            KeyboardNavigation.SetTabNavigation(settingsPopup, KeyboardNavigationMode.Once);
            settingsPopup.KeyDown += OnSettingsPopupKeyDown;

            var content = new StackPanel { Spacing = 8 };
            settingsPopup.Child = content;

            var title = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold
            };
            SetLocalized(title, TextBlock.TextProperty, new LocExtension("Settings"));
            title.Bind(TextBlock.ForegroundProperty, Resource("TextPrimaryBrush"));
            content.Children.Add(title);

            content.Children.Add(new Separator
            {
                Height = 1,
                Margin = new Thickness(0, 0, 0, 4)
            });

            // Registered and left empty; the settings controls go in here by name. MaxHeight of
            // 400 caps its height however many controls are added.
            var settingsContent = new StackPanel
            {
                Spacing = 8,
                MaxHeight = 400
            };
            Register(nameScope, settingsContent, "SettingsContent");
            content.Children.Add(settingsContent);

            return settingsPopup;
        }

        /// <summary>
        /// Every input comes from the view model: open state, X/Y position, which options show, and
        /// the command for each action. The menu itself has no logic here.
        /// </summary>
        private static ChartContextMenu BuildChartContextMenu(NameScope nameScope)
        {
            var chartContextMenu = new ChartContextMenu();
            Register(nameScope, chartContextMenu, "ChartContextMenu");
            chartContextMenu.Bind(ChartContextMenu.IsOpenProperty, new Binding("IsChartContextMenuOpen"));
            chartContextMenu.Bind(ChartContextMenu.MenuXProperty, new Binding("ChartContextMenuX"));
            chartContextMenu.Bind(ChartContextMenu.MenuYProperty, new Binding("ChartContextMenuY"));
            chartContextMenu.Bind(ChartContextMenu.ShowResetZoomProperty, new Binding("ShowChartResetZoom"));
            chartContextMenu.Bind(ChartContextMenu.ShowExportOptionsProperty, new Binding("ShowChartExportOptions"));
            chartContextMenu.Bind(ChartContextMenu.ShowGoogleSheetsExportProperty, new Binding("ShowGoogleSheetsExport"));
            chartContextMenu.Bind(ChartContextMenu.SaveChartAsImageCommandProperty, new Binding("SaveChartAsImageCommand"));
            chartContextMenu.Bind(ChartContextMenu.ExportToGoogleSheetsCommandProperty, new Binding("ExportToGoogleSheetsCommand"));
            chartContextMenu.Bind(ChartContextMenu.ExportToExcelCommandProperty, new Binding("ExportToExcelCommand"));
            chartContextMenu.Bind(ChartContextMenu.ResetChartZoomCommandProperty, new Binding("ResetChartZoomCommand"));
            chartContextMenu.Bind(ChartContextMenu.CloseCommandProperty, new Binding("CloseChartContextMenuCommand"));
            return chartContextMenu;
        }

        /// <summary>
        /// Shared setup for the three banners. showPath drives both ShowBanner and IsVisible, so a
        /// hidden banner also takes no layout space. BannerMargin is zeroed and the -8 margin
        /// applied for the 8-unit gap.
        /// </summary>
        private static InfoBanner CreateBanner(string showPath, string iconData)
        {
            var banner = new InfoBanner
            {
                BannerMargin = new Thickness(0),
                Margin = new Thickness(0, -8, 0, 0),
                IconData = Geometry.Parse(iconData)
            };
            banner.Bind(InfoBanner.ShowBannerProperty, new Binding(showPath));
            banner.Bind(Visual.IsVisibleProperty, new Binding(showPath));
            banner.Bind(InfoBanner.BannerBackgroundProperty, Resource("InfoBrush"));
            return banner;
        }

        /// <summary>
        /// Common frame for both empty-state cards: hidden by default, stretched to the full stack
        /// width, with 40 units of padding on every side.
        /// </summary>
        private static Border CreateEmptyMessageBorder()
        {
            var border = new Border
            {
                IsVisible = false,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(40),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            border.Bind(Border.BackgroundProperty, Resource("SurfaceBrush"));
            border.Bind(Border.BorderBrushProperty, Resource("BorderBrush"));
            return border;
        }

        /// <summary>
        /// Returns a centred stack already holding the localized title; callers append their
        /// description and any buttons after it.
        /// </summary>
        private static StackPanel CreateEmptyMessageContent(string titleKey)
        {
            var content = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 12
            };

            var title = new TextBlock
            {
                FontSize = 18,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            SetLocalized(title, TextBlock.TextProperty, new LocExtension(titleKey));
            title.Bind(TextBlock.ForegroundProperty, Resource("TextPrimaryBrush"));
            content.Children.Add(title);

            return content;
        }

        /// <summary>
        /// MaxWidth of 400 with centred wrapping keeps long descriptions in a narrow, readable
        /// block even on wide windows.
        /// </summary>
        private static TextBlock CreateEmptyMessageDescription()
        {
            var description = new TextBlock
            {
                FontSize = 14,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                MaxWidth = 400
            };
            description.Bind(TextBlock.ForegroundProperty, Resource("TextSecondaryBrush"));
            return description;
        }

        /// <summary>
        /// Every toolbar-style button goes through here, so all of them get the "edit-toolbar-btn"
        /// style. The command path is resolved against the DataContext, and Avalonia disables the
        /// button while the bound command cannot execute.
        /// </summary>
        private static Button CreateToolbarButton(string commandPath)
        {
            var button = new Button();
            button.Classes.Add("edit-toolbar-btn");
            button.Bind(Button.CommandProperty, new Binding(commandPath));
            return button;
        }

        /// <summary>
        /// Horizontal "+" glyph followed by a localized label, both vertically centred so the bold
        /// 14-point plus lines up with the label.
        /// </summary>
        private static StackPanel CreatePlusContent(string labelKey)
        {
            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            content.Children.Add(new TextBlock
            {
                Text = "+",
                FontSize = 14,
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center
            });
            var label = CreateLocalizedText(labelKey);
            label.VerticalAlignment = VerticalAlignment.Center;
            content.Children.Add(label);
            return content;
        }

        /// <summary>
        /// Small secondary-coloured caption; key is a localization key, as in CreateLocalizedText.
        /// </summary>
        private static TextBlock CreateCaption(string key)
        {
            var caption = new TextBlock { FontSize = 12 };
            SetLocalized(caption, TextBlock.TextProperty, new LocExtension(key));
            caption.Bind(TextBlock.ForegroundProperty, Resource("TextSecondaryBrush"));
            return caption;
        }

        /// <summary>
        /// Plain localized TextBlock with no font or colour set, so it takes its look from the
        /// parent button's style.
        /// </summary>
        private static TextBlock CreateLocalizedText(string key)
        {
            var text = new TextBlock();
            SetLocalized(text, TextBlock.TextProperty, new LocExtension(key));
            return text;
        }

        /// <summary>
        /// Sets Name and registers the same string in the scope, so the element's own Name and its
        /// scope lookup key always match.
        /// </summary>
        private static void Register(NameScope nameScope, StyledElement element, string name)
        {
            element.Name = name;
            nameScope.Register(name, element);
        }

        /// <summary>
        /// Returns a new extension for each call, so each setter or binding holds its own lookup of
        /// the resource key.
        /// </summary>
        private static DynamicResourceExtension Resource(string key) => new(key);

        /// <summary>
        /// Lets localized text be applied the same way whether LocExtension yields a binding or a
        /// fixed value.
        /// </summary>
        private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, LocExtension text)
        {
            // No service provider is passed. A binding result is bound so the property follows its
            // source; any other result is written once with SetValue and does not change
            // afterwards.
            object? value = text.ProvideValue(null!);
            if (value is BindingBase binding)
            {
                target.Bind(property, binding);
            }
            else
            {
                target.SetValue(property, value);
            }
        }
    }
}
