/*
 * Builds the dashboard's widget rows in code rather than in markup. Attach subscribes to the view
 * model's layout, and every LayoutChanged clears RowsContainer and rebuilds each row as a
 * four-column grid of cards. Company data changes are passed on to the layout. Each card shows a
 * stat value, a LiveCharts chart or a text table, depending on the widget kind. Edit mode adds a
 * toolbar to each row and remove and settings buttons to each card. The settings popup is a named
 * Border with a backdrop; each time it opens it is refilled with size buttons that call
 * layout.Resize.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using LiveChartsCore.SkiaSharpView.Avalonia;
using ZentaVia.Helpers;
using ZentaVia.Localization;
using ZentaVia.Services;
using ZentaVia.ViewModels.Dashboard;

namespace ZentaVia.Views
{
    /// <summary>The dashboard's rows of widgets, drawn from its layout, and the widget settings popup.</summary>
    public partial class DashboardPage
    {
        /// <summary>
        /// Sizes are column spans out of the four grid columns; Full width takes all four.
        /// </summary>
        private static readonly (int Size, string Label)[] Sizes = [(1, "Small"), (2, "Medium"), (3, "Large"), (4, "Full width")];

        /// <summary>
        /// The view model is kept so its LayoutChanged handler can be removed when DataContext
        /// changes.
        /// </summary>
        private DashboardPageViewModel? _viewModel;

        public DashboardPage()
        {
            // BuildLayout runs first; the Find calls that follow look up elements by name in this
            // control's name scope.
            BuildLayout();
            Find<Border>("EmptyDashboardMessage").Bind(IsVisibleProperty, new Binding("Layout.IsEmptyMessageVisible"));
            Find<Border>("EmptyDashboardEditMessage").Bind(IsVisibleProperty, new Binding("Layout.IsEmptyEditMessageVisible"));
            Find<Border>("SettingsBackdrop").PointerPressed += (_, _) => CloseSettings();
            DataContextChanged += (_, _) => Attach(DataContext as DashboardPageViewModel);
            // The app-wide event is subscribed only while the page is in the visual tree, so a
            // page that has been taken off screen stops reacting to it.
            AttachedToVisualTree += (_, _) => App.CompanyManager.CompanyDataChanged += OnCompanyDataChanged;
            DetachedFromVisualTree += (_, _) => App.CompanyManager.CompanyDataChanged -= OnCompanyDataChanged;
        }

        /// <summary>
        /// Both lookups use the null-forgiving operator, so a missing name gives null and fails
        /// where the result is used.
        /// </summary>
        private T Find<T>(string name) where T : class => NameScope.GetNameScope(this)!.Find<T>(name)!;

        private void OnCompanyDataChanged(object? sender, EventArgs e) => _viewModel?.Layout.Changed();

        private void Attach(DashboardPageViewModel? viewModel)
        {
            // The old layout is unsubscribed before switching, so a replaced view model can no
            // longer trigger redraws here.
            if (_viewModel != null)
                _viewModel.Layout.LayoutChanged -= OnLayoutChanged;
            _viewModel = viewModel;
            if (viewModel == null)
                return;
            viewModel.Layout.LayoutChanged += OnLayoutChanged;
            // This lets the view model ask for a save location through a picker owned by this
            // control.
            viewModel.PickSavePath = (title, name, extension) => SavePicker.PickAsync(this, title, name, extension);
            DrawRows();
        }

        private void OnLayoutChanged(object? sender, EventArgs e) => DrawRows();

        private void DrawRows()
        {
            var container = Find<StackPanel>("RowsContainer");
            container.Children.Clear();
            if (_viewModel is not { Layout: var layout })
                return;
            foreach (var row in layout.Rows)
            {
                // Empty rows are skipped in normal view. In edit mode they stay, with a 60 minimum
                // height, so widgets can be added to them.
                if (row.Widgets.Count == 0 && !layout.IsEditMode)
                    continue;
                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*"), MinHeight = layout.IsEditMode ? 60 : 0 };
                // Widgets are placed left to right, and each one advances the column by its size.
                // For example, sizes 2 and 1 take columns 0–1 and 2, leaving column 3 empty.
                var column = 0;
                foreach (var widget in row.Widgets)
                {
                    var card = BuildWidget(widget, layout);
                    Grid.SetColumn(card, column);
                    Grid.SetColumnSpan(card, widget.Size);
                    grid.Children.Add(card);
                    column += widget.Size;
                }
                if (!layout.IsEditMode)
                {
                    container.Children.Add(grid);
                    continue;
                }
                // In edit mode each row gets a toolbar above its grid; both buttons pass the row
                // as the command parameter.
                var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                tools.Children.Add(ToolButton("+ Add widget to row", layout.OpenWidgetCatalogCommand, row));
                tools.Children.Add(ToolButton("Remove row", layout.RemoveRowCommand, row));
                container.Children.Add(new StackPanel { Spacing = 6, Children = { tools, grid } });
            }
        }

        private static Button ToolButton(string text, System.Windows.Input.ICommand command, object parameter) =>
            new() { Content = text.Translate(), Command = command, CommandParameter = parameter, Classes = { "edit-toolbar-btn" } };

        private Border BuildWidget(DashboardWidgetViewModel widget, DashboardLayoutViewModel layout)
        {
            var content = widget.Content;
            var card = new Border { Padding = new Thickness(16), Margin = new Thickness(6), Classes = { "card" } };
            var body = new DockPanel();
            card.Child = body;

            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(header, Dock.Top);
            body.Children.Add(header);
            // Both buttons dock right in the order they are added, so remove sits at the far right
            // with settings to its left. The title is added last and fills the remaining width.
            if (layout.IsEditMode)
            {
                var remove = new Button { Content = "✕", Classes = { "icon-button" }, Command = layout.RemoveWidgetCommand, CommandParameter = widget };
                ToolTip.SetTip(remove, "Remove".Translate());
                var settings = new Button { Content = "⚙", Classes = { "icon-button" } };
                ToolTip.SetTip(settings, "Settings".Translate());
                settings.Click += (_, _) => OpenSettings(widget, settings);
                DockPanel.SetDock(remove, Dock.Right);
                DockPanel.SetDock(settings, Dock.Right);
                header.Children.Add(remove);
                header.Children.Add(settings);
            }
            var title = new TextBlock { Text = widget.Definition.Name.Translate(), FontSize = 13, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            title.Bind(TextBlock.ForegroundProperty, Resource("TextSecondaryBrush"));
            header.Children.Add(title);

            if (widget.Definition.Kind == WidgetKind.StatCard)
            {
                var value = new TextBlock { Text = content.Value, FontSize = 24, FontWeight = FontWeight.Bold };
                value.Bind(TextBlock.ForegroundProperty, Resource("TextPrimaryBrush"));
                body.Children.Add(value);
            }
            else if (widget.Definition.Kind == WidgetKind.Chart)
            {
                // The chart is drawn as a line when SelectedChartType is "Line"; ChartExport
                // decides how it is drawn otherwise.
                var chart = new CartesianChart
                {
                    Height = 220,
                    Series = ChartExport.Series(content, _viewModel!.SelectedChartType == "Line"),
                    XAxes = ChartExport.XAxes(content),
                    YAxes = ChartExport.YAxes(content)
                };
                // Only a right click opens the menu. The position is taken relative to the page's
                // Content so the view model can place the menu at the pointer, and Handled stops
                // the click from going further.
                chart.PointerPressed += (_, e) =>
                {
                    if (!e.GetCurrentPoint(chart).Properties.IsRightButtonPressed)
                        return;
                    var at = e.GetPosition((Visual)Content!);
                    _viewModel.OpenChartContextMenu(widget, at.X, at.Y);
                    e.Handled = true;
                };
                body.Children.Add(chart);
            }
            else
                body.Children.Add(BuildTable(content));
            return card;
        }

        private static Control BuildTable(WidgetContent content)
        {
            // A null or empty row list shows a message instead of a table.
            if (content.Rows is not { Count: > 0 })
            {
                var empty = new TextBlock { Text = "No records in this date range".Translate(), FontSize = 13 };
                empty.Bind(TextBlock.ForegroundProperty, Resource("TextTertiaryBrush"));
                return empty;
            }
            var headers = content.Headers ?? [];
            // The second column gets double width; for three headers this builds "*,2*,*".
            var table = new Grid { ColumnDefinitions = new ColumnDefinitions(string.Join(",", headers.Select((_, i) => i == 1 ? "2*" : "*"))) };
            // The header row is put in front of the data rows, so row index 0 is styled as the
            // header.
            var rows = new[] { headers }.Concat(content.Rows).ToList();
            for (var r = 0; r < rows.Count; r++)
            {
                table.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                // Each row is read at cell indices 0 up to the header count minus one; the last
                // column is right-aligned.
                for (var c = 0; c < headers.Length; c++)
                {
                    var cell = new TextBlock
                    {
                        Text = rows[r][c], FontSize = 13, Margin = new Thickness(0, 4, 8, 4), TextTrimming = TextTrimming.CharacterEllipsis,
                        FontWeight = r == 0 ? FontWeight.SemiBold : FontWeight.Normal,
                        TextAlignment = c == headers.Length - 1 ? TextAlignment.Right : TextAlignment.Left
                    };
                    cell.Bind(TextBlock.ForegroundProperty, Resource(r == 0 ? "TextSecondaryBrush" : "TextPrimaryBrush"));
                    Grid.SetRow(cell, r);
                    Grid.SetColumn(cell, c);
                    table.Children.Add(cell);
                }
            }
            return table;
        }

        /// <summary>Shows the widget's settings (its size) under its settings button.</summary>
        private void OpenSettings(DashboardWidgetViewModel widget, Button anchor)
        {
            var layout = _viewModel!.Layout;
            var content = Find<StackPanel>("SettingsContent");
            // The popup content is rebuilt on every open, for the widget whose button was clicked.
            content.Children.Clear();
            content.Children.Add(CreateCaption("Size"));
            var sizes = new WrapPanel { Orientation = Orientation.Horizontal };
            foreach (var (size, label) in Sizes)
            {
                // A size is enabled only when layout.Fits allows it. The current size gets the
                // selected style.
                var button = new Button { Content = label.Translate(), Margin = new Thickness(0, 0, 6, 6), IsEnabled = layout.Fits(widget, size) };
                button.Classes.Add(size == widget.Size ? "size-btn-selected" : "size-btn");
                button.Click += (_, _) =>
                {
                    // The popup is closed before resizing, because the resize can rebuild the rows
                    // that hold the button.
                    CloseSettings();
                    layout.Resize(widget, size);
                };
                sizes.Children.Add(button);
            }
            content.Children.Add(sizes);

            var popup = Find<Border>("SettingsPopup");
            // The settings button's bottom-right corner, in page coordinates, becomes the anchor
            // point; if the translation fails, it is (0,0).
            var at = anchor.TranslatePoint(new Point(anchor.Bounds.Width, anchor.Bounds.Height), (Visual)Content!) ?? default;
            // This lines up the popup's right edge with the button's right edge, 4 below it, and
            // clamps it at the left edge. For example, a corner at (500,120) with Width 220 gives
            // margin left 280 and top 124.
            popup.Margin = new Thickness(Math.Max(0, at.X - popup.Width), at.Y + 4, 0, 0);
            Find<Border>("SettingsBackdrop").IsVisible = popup.IsVisible = true;
            // Giving the popup focus sends key presses to it, so Escape can close it.
            popup.Focusable = true;
            popup.Focus();
        }

        /// <summary>
        /// Clicking the backdrop and pressing Escape both close through this method.
        /// </summary>
        private void CloseSettings() => Find<Border>("SettingsBackdrop").IsVisible = Find<Border>("SettingsPopup").IsVisible = false;

        private void OnSettingsPopupKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
                return;
            CloseSettings();
            e.Handled = true;
        }
    }
}
