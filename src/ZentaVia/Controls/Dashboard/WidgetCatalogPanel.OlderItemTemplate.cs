/*
 * Builds in code the visual tree for one entry of a widget catalog list. The tree is a button
 * whose content is a three-column grid holding an icon, a title-and-description stack, and a
 * status label. Every shown value comes from bindings against the item's data context (Definition
 * fields, IsAdded, CannotFit, ShowCannotFit), so Build keeps no state and yields a fresh tree on
 * each call. Theme brushes are dynamic resources resolved with the passed service provider.
 * Localized labels go through SetLocalizedText, which accepts either a binding or a plain value.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using ZentaVia.Localization;

namespace ZentaVia.Controls.Dashboard
{
    public partial class WidgetCatalogPanel : UserControl
    {
        private partial class OlderItemTemplate
        {
            public static object Build(IServiceProvider serviceProvider)
            {
                var button = new Button
                {
                    Margin = new Thickness(0, 0, 0, 6)
                };
                button.Classes.Add("catalog-item-btn");
                // These style classes switch on and off with the item's flags, so styles keyed on
                // the class names can change the button's look.
                button.BindClass("already-added", new Binding("IsAdded"), null);
                button.BindClass("cannot-fit", new Binding("CannotFit"), null);
                // The command is looked up on the nearest UserControl ancestor's data context, not
                // on the item. The path-less parameter binding below then hands the item itself to
                // that command.
                button.Bind(Button.CommandProperty, new Binding("DataContext.AddWidgetCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(UserControl)
                    }
                });
                button.Bind(Button.CommandParameterProperty, new Binding());

                // Column 0 sizes to the icon, column 1 takes the remaining width so the
                // description can wrap, and column 2 sizes to the status label.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
                };
                button.Content = grid;

                var icon = new PathIcon
                {
                    Width = 18,
                    Height = 18,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 12, 0)
                };
                Grid.SetColumn(icon, 0);
                icon.Bind(PathIcon.DataProperty, new Binding("Definition.IconData"));
                // ProvideValue is called with the service provider from Build, and the result is
                // bound rather than assigned, so the brush follows the named resource.
                icon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush").ProvideValue(serviceProvider));
                grid.Children.Add(icon);

                var textPanel = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Spacing = 2
                };
                Grid.SetColumn(textPanel, 1);
                grid.Children.Add(textPanel);

                var titleText = new TextBlock
                {
                    FontSize = 13,
                    FontWeight = FontWeight.SemiBold
                };
                titleText.Bind(TextBlock.TextProperty, new Binding("Definition.Name"));
                titleText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush").ProvideValue(serviceProvider));
                textPanel.Children.Add(titleText);

                var descriptionText = new TextBlock
                {
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap
                };
                descriptionText.Bind(TextBlock.TextProperty, new Binding("Definition.Description"));
                descriptionText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush").ProvideValue(serviceProvider));
                textPanel.Children.Add(descriptionText);

                var addedText = new TextBlock
                {
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 0, 0)
                };
                // Both status labels share column 2, and only their visibility bindings separate
                // them. If IsAdded and ShowCannotFit are both true, the two labels draw in the
                // same cell.
                Grid.SetColumn(addedText, 2);
                SetLocalizedText(addedText, new LocExtension("Added").ProvideValue(serviceProvider));
                addedText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush").ProvideValue(serviceProvider));
                addedText.Bind(Visual.IsVisibleProperty, new Binding("IsAdded"));
                grid.Children.Add(addedText);

                var cannotFitText = new TextBlock
                {
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 0, 0)
                };
                Grid.SetColumn(cannotFitText, 2);
                SetLocalizedText(cannotFitText, new LocExtension("Won", "t fit").ProvideValue(serviceProvider));
                cannotFitText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush").ProvideValue(serviceProvider));
                // Visibility reads ShowCannotFit, while the button's cannot-fit class reads
                // CannotFit. These are separate properties on the item.
                cannotFitText.Bind(Visual.IsVisibleProperty, new Binding("ShowCannotFit"));
                grid.Children.Add(cannotFitText);

                // The button is the root of the generated tree and is returned as object.
                return button;
            }

            /// <summary>
            /// A binding from the localization extension is attached so the text stays live. Any
            /// other value is written once through ToString, and a null value leaves Text null.
            /// </summary>
            private static void SetLocalizedText(TextBlock target, object value)
            {
                if (value is BindingBase binding)
                {
                    target.Bind(TextBlock.TextProperty, binding);
                }
                else
                {
                    target.Text = value?.ToString();
                }
            }
        }
    }
}
