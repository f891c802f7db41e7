/*
 * Builds, in code, the card shown for each invoice template in the designer's list and wires its
 * interactions. BuildTemplateCard stacks a 160-pixel picture area above a footer with name,
 * description and a delete button. The picture area holds either a thumbnail image or a colour
 * sketch. The card also gets a context menu with edit and delete items. Brushes, localized text
 * and converters are looked up by key through the helpers at the end. Command bindings climb to an
 * ItemsControl ancestor to reach the designer's commands, and left-click, Enter and Space all run
 * SetActiveTemplateCommand on this modal's DataContext.
 */
using ZentaVia.Localization;
using ZentaVia.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace ZentaVia.Modals
{
    public partial class InvoiceTemplateDesignerModal : UserControl
    {
        /// <summary>
        /// Path markup for the edit icon, parsed with Geometry.Parse each time a context menu is
        /// built.
        /// </summary>
        private const string EditIconData = "M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z";
        /// <summary>
        /// Path markup for the delete icon, used both in the context menu and on the footer button.
        /// </summary>
        private const string DeleteIconData = "M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z";

        /// <summary>
        /// Each read creates a new template; the builder ignores its item and name-scope arguments
        /// because every value on the card arrives through bindings against the item's DataContext.
        /// </summary>
        private IDataTemplate TemplateCardTemplate =>
            new FuncDataTemplate<InvoiceTemplateCardViewModel>((_, _) => BuildTemplateCard());

        private Border BuildTemplateCard()
        {
            // Focusable lets the card receive the KeyDown events that OnTemplateCardKeyDown turns
            // into selection.
            var card = new Border
            {
                Width = 220,
                Margin = new Thickness(0, 0, 16, 16),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Cursor = new Cursor(StandardCursorType.Hand),
                Focusable = true
            };
            // Brushes are bound to resources by key rather than set as fixed colours, so the card
            // follows changes to those resources.
            BindResource(card, Border.BackgroundProperty, "SurfaceAltBrush");
            BindResource(card, Border.BorderBrushProperty, "BorderBrush");
            card.Classes.Add("template-card");
            // Both handlers are shared by every card and tell cards apart by the sender's
            // DataContext.
            card.PointerPressed += OnTemplateCardPressed;
            card.KeyDown += OnTemplateCardKeyDown;
            card.ContextMenu = BuildTemplateCardContextMenu();

            // Row 0 is the fixed 160-pixel picture area; row 1 sizes to the footer.
            var layout = new Grid { RowDefinitions = new RowDefinitions("160,Auto") };
            card.Child = layout;

            // Rendered thumbnail of the template
            var previewHost = new Border
            {
                CornerRadius = new CornerRadius(8, 8, 0, 0),
                ClipToBounds = true
            };
            Grid.SetRow(previewHost, 0);
            BindResource(previewHost, Border.BackgroundProperty, "SurfaceBrush");
            var preview = new Image
            {
                Stretch = Stretch.UniformToFill,
                VerticalAlignment = VerticalAlignment.Top
            };
            // FindConverter looks up the Base64ToImage converter once per card to turn
            // PreviewImage into an image source.
            preview.Bind(Image.SourceProperty, new Binding("PreviewImage") { Converter = FindConverter("Base64ToImage") });
            previewHost.Child = preview;
            layout.Children.Add(previewHost);

            // The sketch shares row 0 with the preview and, being added later, sits on top of it;
            // its IsVisible binding hides it whenever PreviewImage holds text, so only one of the
            // two shows.
            layout.Children.Add(BuildColorSketch());
            layout.Children.Add(BuildTemplateCardFooter());

            return card;
        }

        private ContextMenu BuildTemplateCardContextMenu()
        {
            var contextMenu = new ContextMenu();

            var editItem = new MenuItem
            {
                Icon = new PathIcon { Data = Geometry.Parse(EditIconData), Width = 14, Height = 14 }
            };
            BindLocalized(editItem, MenuItem.HeaderProperty, "Edit");
            // Level 2 makes the binding skip the menu itself, as explained at
            // CreateDesignerCommandBinding.
            editItem.Bind(MenuItem.CommandProperty, CreateDesignerCommandBinding("EditTemplateCommand", 2));
            // The dot path passes the menu item's own DataContext to the command as its parameter.
            editItem.Bind(MenuItem.CommandParameterProperty, new Binding("."));
            contextMenu.Items.Add(editItem);

            var deleteIcon = new PathIcon { Data = Geometry.Parse(DeleteIconData), Width = 14, Height = 14 };
            // Only the delete icon takes ErrorBrush; the edit icon keeps its default foreground.
            BindResource(deleteIcon, PathIcon.ForegroundProperty, "ErrorBrush");
            var deleteItem = new MenuItem { Icon = deleteIcon };
            BindLocalized(deleteItem, MenuItem.HeaderProperty, "Delete");
            deleteItem.Bind(MenuItem.CommandProperty, CreateDesignerCommandBinding("DeleteTemplateCommand", 2));
            deleteItem.Bind(MenuItem.CommandParameterProperty, new Binding("."));
            contextMenu.Items.Add(deleteItem);

            return contextMenu;
        }

        // Colour sketch shown when the template has no rendered thumbnail
        private Border BuildColorSketch()
        {
            // Resolved once and shared by every colour bar below; null when no IValueConverter is
            // registered under the key.
            var hexToBrush = FindConverter("HexToBrush");

            var sketch = new Border
            {
                CornerRadius = new CornerRadius(8, 8, 0, 0),
                ClipToBounds = true,
                Padding = new Thickness(16, 12, 16, 12)
            };
            Grid.SetRow(sketch, 0);
            sketch.Bind(Border.BackgroundProperty, new Binding("HeaderColor") { Converter = hexToBrush });
            // IsNullOrEmpty is true for a null or empty PreviewImage, which is exactly when the
            // sketch must show.
            sketch.Bind(Visual.IsVisibleProperty, new Binding("PreviewImage") { Converter = StringConverters.IsNullOrEmpty });

            // Rows 1 and 3 are 8-pixel gaps; the star row 5 takes whatever height remains after
            // the padding and the auto rows.
            var content = new Grid { RowDefinitions = new RowDefinitions("Auto,8,Auto,8,Auto,*") };
            sketch.Child = content;

            var badge = new Border
            {
                CornerRadius = new CornerRadius(3),
                Height = 22,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Child = new TextBlock
                {
                    Text = "INVOICE",
                    FontSize = 7,
                    FontWeight = FontWeight.Bold,
                    Foreground = Brushes.White,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 8, 0)
                }
            };
            Grid.SetRow(badge, 0);
            badge.Bind(Border.BackgroundProperty, new Binding("AccentColor") { Converter = hexToBrush });
            content.Children.Add(badge);

            var headerLines = new StackPanel { Spacing = 3 };
            Grid.SetRow(headerLines, 2);
            // Two left-aligned bars, 80 and 60 pixels wide and 4 high, mimic header text lines in
            // the template's text colour.
            headerLines.Children.Add(CreateColorBar("TextColor", hexToBrush, 2, 4, 0.6, HorizontalAlignment.Left, 80));
            headerLines.Children.Add(CreateColorBar("TextColor", hexToBrush, 2, 4, 0.6, HorizontalAlignment.Left, 60));
            content.Children.Add(headerLines);

            // No width is given, so the default NaN lets the stretched bar fill the row.
            var tableHeader = CreateColorBar("SecondaryColor", hexToBrush, 2, 10, 0.3, HorizontalAlignment.Stretch);
            Grid.SetRow(tableHeader, 4);
            content.Children.Add(tableHeader);

            var tableLines = new StackPanel { Spacing = 4, Margin = new Thickness(0, 4, 0, 0) };
            Grid.SetRow(tableLines, 5);
            tableLines.Children.Add(CreateColorBar("TextColor", hexToBrush, 1, 6, 0.3, HorizontalAlignment.Stretch));
            tableLines.Children.Add(CreateColorBar("TextColor", hexToBrush, 1, 6, 0.3, HorizontalAlignment.Stretch));
            // A short right-aligned accent bar at 0.7 opacity closes the sketched table.
            tableLines.Children.Add(CreateColorBar("AccentColor", hexToBrush, 1, 6, 0.7, HorizontalAlignment.Right, 50));
            content.Children.Add(tableLines);

            return sketch;
        }

        private Grid BuildTemplateCardFooter()
        {
            var footer = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(12, 10, 8, 8)
            };
            // Placed in the card's row 1, below the picture area.
            Grid.SetRow(footer, 1);

            var texts = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(texts, 0);

            // CharacterEllipsis cuts long names so they cannot widen the 220-pixel card.
            var nameText = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            BindResource(nameText, TextBlock.ForegroundProperty, "TextPrimaryBrush");
            texts.Children.Add(nameText);

            var descriptionText = new TextBlock { FontSize = 11 };
            descriptionText.Bind(TextBlock.TextProperty, new Binding("Description"));
            BindResource(descriptionText, TextBlock.ForegroundProperty, "TextSecondaryBrush");
            texts.Children.Add(descriptionText);

            footer.Children.Add(texts);

            var deleteButton = new Button
            {
                Width = 28,
                Height = 28,
                VerticalAlignment = VerticalAlignment.Bottom,
                Content = new PathIcon { Data = Geometry.Parse(DeleteIconData), Width = 14, Height = 14 }
            };
            Grid.SetColumn(deleteButton, 1);
            deleteButton.Classes.Add("icon-button");
            deleteButton.Classes.Add("danger");
            BindLocalized(deleteButton, ToolTip.TipProperty, "Delete");
            // The default level 1 suffices because the button sits in the visual tree, where the
            // first ItemsControl ancestor's DataContext supplies the command.
            deleteButton.Bind(Button.CommandProperty, CreateDesignerCommandBinding("DeleteTemplateCommand"));
            deleteButton.Bind(Button.CommandParameterProperty, new Binding("."));
            footer.Children.Add(deleteButton);

            return footer;
        }

        /// <summary>
        /// Makes one placeholder bar whose background is bound to the named colour property through
        /// hexToBrush; the default NaN width leaves the width unset so alignment decides it.
        /// </summary>
        private static Border CreateColorBar(string colorProperty, IValueConverter? hexToBrush, double cornerRadius,
            double height, double opacity, HorizontalAlignment alignment, double width = double.NaN)
        {
            var bar = new Border
            {
                CornerRadius = new CornerRadius(cornerRadius),
                Height = height,
                Width = width,
                HorizontalAlignment = alignment,
                Opacity = opacity
            };
            bar.Bind(Border.BackgroundProperty, new Binding(colorProperty) { Converter = hexToBrush });
            return bar;
        }

        // A context menu's items first meet the menu itself (an ItemsControl): they look two levels up the logical tree.
        private static Binding CreateDesignerCommandBinding(string commandName, int level = 1)
        {
            // The path reads the command off the ancestor's DataContext rather than off the
            // ancestor control.
            return new Binding("DataContext." + commandName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl), AncestorLevel = level, Tree = level > 1 ? TreeType.Logical : TreeType.Visual }
            };
        }

        private static void BindResource(Control control, AvaloniaProperty property, string key)
        {
            // GetResourceObservable pushes a new value whenever the resource under the key
            // changes, so the bound property updates with it.
            control.Bind(property, control.GetResourceObservable(key));
        }

        private static void BindLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
        {
            // Both outcomes of ProvideValue are handled: a binding is attached, and anything else
            // is set once as a fixed value.
            var value = new LocExtension(key).ProvideValue(null!);
            if (value is BindingBase binding)
            {
                target.Bind(property, binding);
            }
            else
            {
                target.SetValue(property, value);
            }
        }

        private IValueConverter? FindConverter(string key)
        {
            // Resolved from this modal's position in the tree; a missing key, or a resource that
            // is not an IValueConverter, gives null.
            return this.FindResource(key) as IValueConverter;
        }

        private void OnTemplateCardPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only a left-button press selects, so a right-click that opens the context menu
            // leaves the active template unchanged. Nothing happens unless the card holds a
            // template view model and the modal holds the designer view model.
            if (sender is Border border &&
                e.GetCurrentPoint(border).Properties.IsLeftButtonPressed &&
                border.DataContext is InvoiceTemplateCardViewModel template &&
                DataContext is InvoiceTemplateDesignerViewModel viewModel)
            {
                viewModel.SetActiveTemplateCommand.Execute(template);
            }
        }

        private void OnTemplateCardKeyDown(object? sender, KeyEventArgs e)
        {
            if ((e.Key == Key.Enter || e.Key == Key.Space) &&
                sender is Border border &&
                border.DataContext is InvoiceTemplateCardViewModel template &&
                DataContext is InvoiceTemplateDesignerViewModel viewModel)
            {
                viewModel.SetActiveTemplateCommand.Execute(template);
                // Marking the key handled keeps Enter or Space from also reaching ancestors once
                // selection has run.
                e.Handled = true;
            }
        }
    }
}
