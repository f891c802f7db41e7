/*
 * Builds the visual styles for table pages and appends them to the given Styles collection: a
 * borderless search box, underlined page tabs, a page size combo box, flat column header buttons,
 * column toggles, line item inputs and clickable table rows. Each style pairs a selector with a
 * list of setters and is added in a fixed order, which matters because when two styles of equal
 * weight set the same property on the same element, the later one wins. Most colours are dynamic
 * resource keys, so they follow resource or theme changes; one minimum height is looked up once
 * through FindStaticResource. Three templates are not built here; TableTemplates methods build
 * them when needed, using the caller's service provider.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace CompiledAvaloniaXaml
{
    public partial class TableStyles
    {
        /// <summary>
        /// Adds the styles of Styles/TableStyles.axaml: search input, page tabs, page size combo box,
        /// column headers and toggles, line item inputs and table rows.
        /// </summary>
        public static unsafe void Populate(IServiceProvider serviceProvider, Styles styles)
        {
            // Each call to these helpers creates a new object, so no brush, cursor or resource
            // reference is shared between setters.
            IBrush Transparent() => new ImmutableSolidColorBrush(Colors.Transparent);
            Cursor HandCursor() => new Cursor(StandardCursorType.Hand);
            // A dynamic resource reference is resolved by key when the style is applied and is
            // updated if the resource behind that key changes later, as on a theme switch.
            DynamicResourceExtension Dynamic(string key) => new DynamicResourceExtension(key);

            // Resolves a resource once, at the moment Populate runs, in contrast to the dynamic
            // references used for colours.
            object? FindStaticResource(string key)
            {
                // The collection being populated is searched first, with no theme variant.
                if (styles.TryGetResource(key, null, out var value))
                    return value;
                // Falls back to the running application's resources for its current theme variant;
                // the pattern match skips this step when Application.Current is null.
                if (Application.Current is { } app && app.TryGetResource(key, app.ActualThemeVariant, out value))
                    return value;
                // When neither source has the key, UnsetValue is returned and passed on to the
                // setter unchanged.
                return AvaloniaProperty.UnsetValue;
            }

            // Each selector helper builds a fresh chain from the root, with null as the previous
            // selector, so later selectors can extend it without sharing parts with another style.
            Selector SearchInput() => Selectors.Class(Selectors.OfType(null, typeof(TextBox)), "search-input");
            Selector PageTabs() => Selectors.Class(Selectors.OfType(null, typeof(TabControl)), "page-tabs");
            // Descendant acts as a space combinator: it matches TabItems at any depth inside a
            // page-tabs TabControl, not only its direct children.
            Selector PageTabItem() => Selectors.OfType(Selectors.Descendant(PageTabs()), typeof(TabItem));
            Selector ColumnHeader() => Selectors.Class(Selectors.OfType(null, typeof(Button)), "column-header");
            Selector TableRowButton() => Selectors.Class(Selectors.OfType(null, typeof(Button)), "table-row-button");

            // TextBox.search-input
            var searchInput = new Style { Selector = SearchInput() };
            searchInput.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Transparent()));
            searchInput.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)));
            // Thickness takes left, top, right, bottom, so this leaves 12 of space on the right
            // only.
            searchInput.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 0, 12, 0)));
            searchInput.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, 14.0));
            searchInput.Setters.Add(new Setter(Layoutable.MinWidthProperty, 180.0));
            // A minimum height of 0 lets the box shrink to its content height instead of keeping a
            // larger minimum set elsewhere.
            searchInput.Setters.Add(new Setter(Layoutable.MinHeightProperty, 0.0));
            styles.Add(searchInput);

            // TextBox.search-input /template/ Border#PART_BorderElement
            var searchInputBorder = new Style
            {
                Selector = Selectors.Name(Selectors.OfType(Selectors.Template(SearchInput()), typeof(Border)), "PART_BorderElement")
            };
            // The named border inside the template is cleared directly, so the box stays
            // borderless however the template maps the TextBox's own Background and
            // BorderThickness onto it.
            searchInputBorder.Setters.Add(new Setter(Border.BackgroundProperty, Transparent()));
            searchInputBorder.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 0)));
            styles.Add(searchInputBorder);

            // TabControl.page-tabs
            var pageTabs = new Style { Selector = PageTabs() };
            pageTabs.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Transparent()));
            // The tab strip template is not built here: BuildPageTabs is passed as a function
            // pointer, which is why Populate is unsafe, and it builds the content on demand with
            // the captured service provider.
            pageTabs.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new ControlTemplate
            {
                Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>(
                    (nint)(delegate*<IServiceProvider, object>)(&TableTemplates.BuildPageTabs), serviceProvider)
            }));
            styles.Add(pageTabs);

            // TabControl.page-tabs /template/ ItemsPresenter#PART_ItemsPresenter
            var pageTabsItemsPresenter = new Style
            {
                Selector = Selectors.Name(Selectors.OfType(Selectors.Template(PageTabs()), typeof(ItemsPresenter)), "PART_ItemsPresenter")
            };
            // Insets the row of tab headers by 24 on both sides, on top of the 8 margin each
            // TabItem gets below.
            pageTabsItemsPresenter.Setters.Add(new Setter(Layoutable.MarginProperty, new Thickness(24, 0, 24, 0)));
            styles.Add(pageTabsItemsPresenter);

            // TabControl.page-tabs /template/ Border#PART_InnerBorder
            var pageTabsInnerBorder = new Style
            {
                Selector = Selectors.Name(Selectors.OfType(Selectors.Template(PageTabs()), typeof(Border)), "PART_InnerBorder")
            };
            pageTabsInnerBorder.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 0)));
            styles.Add(pageTabsInnerBorder);

            // TabControl.page-tabs TabItem
            var tabItem = new Style { Selector = PageTabItem() };
            tabItem.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, 14.0));
            tabItem.Setters.Add(new Setter(TemplatedControl.FontWeightProperty, FontWeight.Medium));
            // For example, the text sits 12 above and 10 below, which leaves room at the bottom
            // for the 2 high selection bar.
            tabItem.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(4, 12, 4, 10)));
            tabItem.Setters.Add(new Setter(Layoutable.MarginProperty, new Thickness(8, 0, 8, 0)));
            tabItem.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, Dynamic("TextSecondaryBrush")));
            tabItem.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Transparent()));
            tabItem.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)));
            // Marks tabs as clickable with a hand cursor.
            tabItem.Setters.Add(new Setter(InputElement.CursorProperty, HandCursor()));
            styles.Add(tabItem);

            // TabControl.page-tabs TabItem:pointerover
            var tabItemHover = new Style { Selector = Selectors.Class(PageTabItem(), ":pointerover") };
            // Hovering lifts an unselected tab from the secondary to the primary text colour.
            tabItemHover.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, Dynamic("TextPrimaryBrush")));
            styles.Add(tabItemHover);

            // TabControl.page-tabs TabItem:pointerover /template/ ContentPresenter#PART_ContentPresenter
            var tabItemHoverPresenter = new Style
            {
                Selector = Selectors.Name(Selectors.OfType(Selectors.Template(Selectors.Class(PageTabItem(), ":pointerover")), typeof(ContentPresenter)), "PART_ContentPresenter")
            };
            // The template's content presenter gets the same brush as the item, so the text shows
            // it whether it reads its colour from the item or from the presenter.
            tabItemHoverPresenter.Setters.Add(new Setter(TextBlock.ForegroundProperty, Dynamic("TextPrimaryBrush")));
            styles.Add(tabItemHoverPresenter);

            // TabControl.page-tabs TabItem:selected
            var tabItemSelected = new Style { Selector = Selectors.Class(PageTabItem(), ":selected") };
            // Added after the hover styles, which have the same selector weight, so a selected tab
            // under the pointer keeps PrimaryBrush instead of TextPrimaryBrush.
            tabItemSelected.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, Dynamic("PrimaryBrush")));
            styles.Add(tabItemSelected);

            // TabControl.page-tabs TabItem:selected /template/ ContentPresenter#PART_ContentPresenter
            var tabItemSelectedPresenter = new Style
            {
                Selector = Selectors.Name(Selectors.OfType(Selectors.Template(Selectors.Class(PageTabItem(), ":selected")), typeof(ContentPresenter)), "PART_ContentPresenter")
            };
            tabItemSelectedPresenter.Setters.Add(new Setter(TextBlock.ForegroundProperty, Dynamic("PrimaryBrush")));
            styles.Add(tabItemSelectedPresenter);

            // TabControl.page-tabs TabItem:selected /template/ Border#PART_SelectedPipe
            var selectedPipe = new Style
            {
                Selector = Selectors.Name(Selectors.OfType(Selectors.Template(Selectors.Class(PageTabItem(), ":selected")), typeof(Border)), "PART_SelectedPipe")
            };
            // The pipe is shown only by this selected-state style, so unselected tabs have no
            // underline unless something else makes it visible.
            selectedPipe.Setters.Add(new Setter(Visual.IsVisibleProperty, true));
            selectedPipe.Setters.Add(new Setter(Border.BackgroundProperty, Dynamic("PrimaryBrush")));
            // A 2 high bar pinned to the bottom of the item; a corner radius of 1, half its
            // height, rounds its ends fully.
            selectedPipe.Setters.Add(new Setter(Layoutable.HeightProperty, 2.0));
            selectedPipe.Setters.Add(new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Bottom));
            selectedPipe.Setters.Add(new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 0)));
            selectedPipe.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(1.0, 1.0, 1.0, 1.0)));
            styles.Add(selectedPipe);

            // ComboBox.page-size-combobox
            var pageSizeComboBox = new Style
            {
                Selector = Selectors.Class(Selectors.OfType(null, typeof(ComboBox)), "page-size-combobox")
            };
            // Unlike the borderless search box, the page size box keeps a 1-wide border and a
            // surface fill with 4 rounded corners.
            pageSizeComboBox.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Dynamic("SurfaceBrush")));
            pageSizeComboBox.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, Dynamic("BorderBrush")));
            pageSizeComboBox.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)));
            pageSizeComboBox.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4.0, 4.0, 4.0, 4.0)));
            pageSizeComboBox.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 4, 8, 4)));
            pageSizeComboBox.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, 13.0));
            pageSizeComboBox.Setters.Add(new Setter(Layoutable.MinHeightProperty, 28.0));
            styles.Add(pageSizeComboBox);

            // Button.column-header
            var columnHeader = new Style { Selector = ColumnHeader() };
            columnHeader.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Transparent()));
            columnHeader.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)));
            columnHeader.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 0, 0, 0)));
            // Stretching both the button and its content lets a header cell fill its column width,
            // so content inside can be laid out across the full cell.
            columnHeader.Setters.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
            columnHeader.Setters.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            columnHeader.Setters.Add(new Setter(InputElement.CursorProperty, HandCursor()));
            styles.Add(columnHeader);

            // Button.column-header /template/ ContentPresenter#PART_ContentPresenter
            var columnHeaderPresenter = new Style
            {
                Selector = Selectors.Name(Selectors.OfType(Selectors.Template(ColumnHeader()), typeof(ContentPresenter)), "PART_ContentPresenter")
            };
            // Keeps the header's presenter without a fill in the normal state.
            columnHeaderPresenter.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, Transparent()));
            styles.Add(columnHeaderPresenter);

            // Button.column-header:pointerover /template/ ContentPresenter#PART_ContentPresenter
            var columnHeaderHoverPresenter = new Style
            {
                Selector = Selectors.Name(Selectors.OfType(Selectors.Template(Selectors.Class(ColumnHeader(), ":pointerover")), typeof(ContentPresenter)), "PART_ContentPresenter")
            };
            // Repeated for the pointerover state, so hovering a header shows no background change;
            // the only hover feedback is the text brush set below.
            columnHeaderHoverPresenter.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, Transparent()));
            styles.Add(columnHeaderHoverPresenter);

            // Button.column-header:pointerover TextBlock
            var columnHeaderHoverText = new Style
            {
                Selector = Selectors.OfType(Selectors.Descendant(Selectors.Class(ColumnHeader(), ":pointerover")), typeof(TextBlock))
            };
            // Every TextBlock inside a hovered header, at any depth, takes the secondary text
            // brush.
            columnHeaderHoverText.Setters.Add(new Setter(TextBlock.ForegroundProperty, Dynamic("TextSecondaryBrush")));
            styles.Add(columnHeaderHoverText);

            // CheckBox.column-toggle
            var columnToggle = new Style
            {
                Selector = Selectors.Class(Selectors.OfType(null, typeof(CheckBox)), "column-toggle")
            };
            // Only padding and font size are changed; the check box keeps the rest of its existing
            // look.
            columnToggle.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 6, 8, 6)));
            columnToggle.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, 13.0));
            styles.Add(columnToggle);

            // TextBox.line-item-input
            var lineItemInput = new Style
            {
                Selector = Selectors.Class(Selectors.OfType(null, typeof(TextBox)), "line-item-input")
            };
            lineItemInput.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Dynamic("SurfaceBrush")));
            lineItemInput.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, Dynamic("BorderBrush")));
            lineItemInput.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)));
            lineItemInput.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6.0, 6.0, 6.0, 6.0)));
            lineItemInput.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 6, 8, 6)));
            lineItemInput.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, 14.0));
            // Resolved once while Populate runs, so a later change to FormControlHeightCompact
            // does not update inputs; if the key is missing, the setter receives UnsetValue.
            lineItemInput.Setters.Add(new Setter(Layoutable.MinHeightProperty, FindStaticResource("FormControlHeightCompact")));
            // Centres the text vertically when the compact minimum height makes the box taller
            // than its text.
            lineItemInput.Setters.Add(new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            lineItemInput.Setters.Add(new Setter(TextBox.TextAlignmentProperty, TextAlignment.Left));
            styles.Add(lineItemInput);

            // ItemsControl.table-rows
            var tableRows = new Style
            {
                Selector = Selectors.Class(Selectors.OfType(null, typeof(ItemsControl)), "table-rows")
            };
            // The items control's template is built on demand by BuildTableRows, in the same way
            // as the tab strip template.
            tableRows.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new ControlTemplate
            {
                Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>(
                    (nint)(delegate*<IServiceProvider, object>)(&TableTemplates.BuildTableRows), serviceProvider)
            }));
            // The panel that lays out the rows is also built on demand, by BuildTableRowsPanel,
            // each time a panel is needed.
            tableRows.Setters.Add(new Setter(ItemsControl.ItemsPanelProperty, new ItemsPanelTemplate
            {
                Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>(
                    (nint)(delegate*<IServiceProvider, object>)(&TableTemplates.BuildTableRowsPanel), serviceProvider)
            }));
            styles.Add(tableRows);

            // Border.table-row
            var tableRow = new Style
            {
                Selector = Selectors.Class(Selectors.OfType(null, typeof(Border)), "table-row")
            };
            // Each row gets 16 of padding on the sides and 12 above and below, plus a 1-wide
            // bottom border that acts as the divider between rows.
            tableRow.Setters.Add(new Setter(Decorator.PaddingProperty, new Thickness(16, 12, 16, 12)));
            tableRow.Setters.Add(new Setter(Border.BorderBrushProperty, Dynamic("BorderBrush")));
            tableRow.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1)));
            styles.Add(tableRow);

            // ItemsControl > ContentPresenter:nth-last-child(1) Border.table-row
            var lastTableRow = new Style
            {
                Selector = Selectors.Class(Selectors.OfType(Selectors.Descendant(Selectors.NthLastChild(Selectors.OfType(Selectors.Child(Selectors.OfType(null, typeof(ItemsControl))), typeof(ContentPresenter)), 0, 1)), typeof(Border)), "table-row")
            };
            // NthLastChild with step 0 and offset 1 matches only the last ContentPresenter
            // directly under an ItemsControl; with five rows only the fifth loses its divider.
            // This style is added after the table-row style so its zero border wins.
            lastTableRow.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 0)));
            styles.Add(lastTableRow);

            // Button.table-row-button
            var tableRowButton = new Style { Selector = TableRowButton() };
            // A row button is flat and borderless so the Border.table-row inside it draws the
            // visible row.
            tableRowButton.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Transparent()));
            tableRowButton.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)));
            tableRowButton.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 0, 0, 0)));
            tableRowButton.Setters.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
            tableRowButton.Setters.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            // The hand cursor marks the whole row as clickable, just as it does for column headers
            // and tabs.
            tableRowButton.Setters.Add(new Setter(InputElement.CursorProperty, HandCursor()));
            styles.Add(tableRowButton);

            // Button.table-row-button:pointerover /template/ ContentPresenter
            var tableRowButtonHoverPresenter = new Style
            {
                Selector = Selectors.OfType(Selectors.Template(Selectors.Class(TableRowButton(), ":pointerover")), typeof(ContentPresenter))
            };
            // The presenter stays transparent on hover so it does not cover the row's own
            // highlight.
            tableRowButtonHoverPresenter.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, Transparent()));
            styles.Add(tableRowButtonHoverPresenter);

            // Button.table-row-button:pointerover Border.table-row
            var tableRowButtonHoverRow = new Style
            {
                Selector = Selectors.Class(Selectors.OfType(Selectors.Descendant(Selectors.Class(TableRowButton(), ":pointerover")), typeof(Border)), "table-row")
            };
            // Hovering the button fills the table-row Border inside it with SurfaceHoverBrush,
            // which highlights the whole row including its padding.
            tableRowButtonHoverRow.Setters.Add(new Setter(Border.BackgroundProperty, Dynamic("SurfaceHoverBrush")));
            styles.Add(tableRowButtonHoverRow);
        }
    }
}
