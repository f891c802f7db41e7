/*
 * Builds one insight entry as a control tree: a padded border holding a two-column grid, with a
 * small round dot on the left and a stack of title, description and action text on the right.
 * Build_3 creates each control, attaches it to its parent and sets fixed layout values.
 * DataBinding and Resource turn property descriptors and resource keys into bindings through the
 * shared context. Both helpers set the context's target property just before asking an extension
 * for its value and clear it afterwards, so each call sees only its own target.
 */
#pragma warning disable 1591

namespace ZentaVia.Views
{
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Data;
    using Avalonia.Data.Core;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml.MarkupExtensions;
    using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
    using Avalonia.Media;
    using CompiledAvaloniaXaml;

    public partial class InsightsPage : UserControl
    {
        private partial class XamlClosure_95
        {
            public static object Build_3(IServiceProvider service)
            {
                XamlIlContext.Context<InsightsPage> context = CreateContext(service);

                var item = new Border();
                context.IntermediateRoot = item;
                // Keeps the border on the context's parent stack while its children are built; the
                // matching PopParent must run before the border is returned.
                context.PushParent(item);
                item.Padding = new Thickness(20, 20, 20, 20);
                item.Bind(Border.BorderBrushProperty, Resource(context, Border.BorderBrushProperty, "BorderBrush"));
                item.Classes.Add("insight-item");
                // Unlike the fixed insight-item class, last-item is driven by a one-way binding,
                // so it is added or removed as the bound value changes.
                item.BindClass("last-item", DataBinding(context, "class:last-item", XamlIlHelpers.ahrf(), BindingMode.OneWay), null);

                var mainGrid = new Grid();
                item.Child = mainGrid;
                // The Auto column is only as wide as the dot plus its margins, 8 + 0 + 12 = 20,
                // and the star column gives the rest of the width to the text stack.
                mainGrid.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                };

                var dot = new Border();
                mainGrid.Children.Add(dot);
                Grid.SetColumn(dot, 0);
                dot.Width = 8;
                dot.Height = 8;
                // A radius of half the 8-pixel size turns the square border into a circle.
                dot.CornerRadius = new CornerRadius(4, 4, 4, 4);
                dot.Bind(Border.BackgroundProperty, DataBinding(context, Border.BackgroundProperty, XamlIlHelpers.ahri()));
                // With top alignment, the 6-pixel top margin places the dot near the title line
                // instead of centring it on the whole stack.
                dot.Margin = new Thickness(0, 6, 12, 0);
                dot.VerticalAlignment = VerticalAlignment.Top;

                var stack = new StackPanel();
                mainGrid.Children.Add(stack);
                Grid.SetColumn(stack, 1);
                stack.Spacing = 4;

                var title = new TextBlock();
                stack.Children.Add(title);
                title.Bind(TextBlock.TextProperty, DataBinding(context, TextBlock.TextProperty, XamlIlHelpers.ahrl()));
                title.FontSize = 14;
                title.FontWeight = FontWeight.Medium;
                title.Bind(TextBlock.ForegroundProperty, Resource(context, TextBlock.ForegroundProperty, "TextPrimaryBrush"));

                var description = new TextBlock();
                stack.Children.Add(description);
                description.Bind(TextBlock.TextProperty, DataBinding(context, TextBlock.TextProperty, XamlIlHelpers.ahro()));
                description.FontSize = 13;
                description.Bind(TextBlock.ForegroundProperty, Resource(context, TextBlock.ForegroundProperty, "TextSecondaryBrush"));
                description.TextWrapping = TextWrapping.Wrap;

                var actionText = new TextBlock();
                stack.Children.Add(actionText);
                actionText.Bind(TextBlock.TextProperty, DataBinding(context, TextBlock.TextProperty, XamlIlHelpers.ahrr()));
                actionText.FontSize = 12;
                actionText.Bind(TextBlock.ForegroundProperty, Resource(context, TextBlock.ForegroundProperty, "PrimaryBrush"));
                actionText.TextWrapping = TextWrapping.Wrap;
                actionText.Margin = new Thickness(0, 4, 0, 0);
                // The action line is shown or hidden by a one-way binding rather than by a fixed
                // value.
                actionText.Bind(Visual.IsVisibleProperty, DataBinding(context, Visual.IsVisibleProperty, XamlIlHelpers.ahrt(), BindingMode.OneWay));

                context.PopParent();
                return item;
            }

            private static CompiledBinding DataBinding(XamlIlContext.Context<InsightsPage> context, object targetProperty, IPropertyInfo property, BindingMode? mode = null)
            {
                // The path has a single step that reads the given property through the INPC
                // accessor factory, so change notifications from the source reach the target.
                var path = new CompiledBindingPathBuilder()
                    .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build();
                // The target is set only around ProvideValue and reset to null afterwards, so a
                // later DataBinding or Resource call does not see a stale target.
                context.ProvideTargetProperty = targetProperty;
                CompiledBinding binding = new CompiledBindingExtension(path).ProvideValue(context);
                context.ProvideTargetProperty = null;
                // Without a mode, the binding keeps the mode the extension gave it; Build_3 passes
                // OneWay only for the class and visibility bindings.
                if (mode.HasValue)
                {
                    binding.Mode = mode.Value;
                }
                return binding;
            }

            private static BindingBase Resource(XamlIlContext.Context<InsightsPage> context, AvaloniaProperty targetProperty, string key)
            {
                context.ProvideTargetProperty = targetProperty;
                // A dynamic resource comes back as a binding, so the brush follows the resource if
                // it changes or is found later.
                BindingBase binding = new DynamicResourceExtension(key).ProvideValue(context);
                context.ProvideTargetProperty = null;
                return binding;
            }
        }
    }
}
#pragma warning restore 1591
