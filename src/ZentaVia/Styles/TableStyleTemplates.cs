/*
 * Builds in code the control templates for the page-tabs TabControl and the table-rows
 * ItemsControl. Named gives each template part its PART_ name and registers it in the template's
 * name scope so the templated control can find it. The page-tabs template docks the tab strip at
 * the top over a one-point bottom border and lets the selected content fill the rest. The
 * table-rows template is only an items presenter, and its panel is a plain StackPanel.
 */
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Data;

namespace CompiledAvaloniaXaml
{
    public partial class TableStyles
    {
        /// <summary>
        /// The templates that <see cref="Populate"/> sets: the page-tabs TabControl, the table-rows ItemsControl and its panel.
        /// </summary>
        private static class TableTemplates
        {
            private static T Named<T>(IServiceProvider serviceProvider, string name, T control) where T : Control
            {
                // Registering in the name scope from the service provider is what lets the control
                // look its parts up by name.
                control.Name = name;
                ((INameScope)serviceProvider.GetService(typeof(INameScope))!).Register(name, control);
                return control;
            }

            // TabControl.page-tabs: the tab strip over a bottom rule, then the selected page.
            public static object BuildPageTabs(IServiceProvider serviceProvider)
            {
                var items = Named(serviceProvider, "PART_ItemsPresenter", new ItemsPresenter());
                items.Bind(ItemsPresenter.ItemsPanelProperty, new TemplateBinding(ItemsControl.ItemsPanelProperty));
                var strip = Named(serviceProvider, "PART_InnerBorder", new Border { Child = items, BorderThickness = new(0, 0, 0, 1) });
                // The border colour follows the "BorderBrush" resource and updates when that
                // resource changes.
                strip.Bind(Border.BorderBrushProperty, strip.GetResourceObservable("BorderBrush"));
                DockPanel.SetDock(strip, Dock.Top);
                var content = Named(serviceProvider, "PART_SelectedContentHost", new ContentPresenter());
                content.Bind(ContentPresenter.ContentProperty, new TemplateBinding(TabControl.SelectedContentProperty));
                content.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(TabControl.SelectedContentTemplateProperty));
                // The strip is docked to the top, so the content presenter, added last, fills the
                // remaining space.
                var root = new DockPanel { Children = { strip, content } };
                // The background comes from the templated control's Background.
                root.Bind(Panel.BackgroundProperty, new TemplateBinding(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty));
                return root;
            }

            // ItemsControl.table-rows: the rows only.
            public static object BuildTableRows(IServiceProvider serviceProvider)
            {
                var items = Named(serviceProvider, "PART_ItemsPresenter", new ItemsPresenter());
                items.Bind(ItemsPresenter.ItemsPanelProperty, new TemplateBinding(ItemsControl.ItemsPanelProperty));
                return items;
            }

            /// <summary>
            /// A new StackPanel is built each time, so the rows stack vertically with no
            /// virtualisation.
            /// </summary>
            public static object BuildTableRowsPanel(IServiceProvider serviceProvider) => new StackPanel();
        }
    }
}
