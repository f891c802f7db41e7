using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using ZentaVia.ViewModels;

namespace ZentaVia.Controls;

/// <summary>The calendar view of a list: a year's twelve months, each coloured by how much of it is matched.</summary>
public class MonthCalendarView : UserControl
{
    public MonthCalendarView()
    {
        Button YearButton(string text, string command)
        {
            var button = new Button { Content = text };
            button.Classes.Add("icon-button");
            button.Bind(Button.CommandProperty, new Binding(command));
            return button;
        }

        var year = new TextBlock { FontSize = 16, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        year.Bind(TextBlock.TextProperty, new Binding(nameof(MonthCalendarViewModel.Year)));
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(0, 0, 0, 12) };
        header.Children.Add(YearButton("‹", "PreviousYearCommand"));
        header.Children.Add(year);
        header.Children.Add(YearButton("›", "NextYearCommand"));

        var months = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 4 }),
            ItemTemplate = new FuncDataTemplate<MonthCell>((cell, _) =>
            {
                var border = new Border { Margin = new Thickness(4), Padding = new Thickness(12), CornerRadius = new CornerRadius(8), MinHeight = 64 };
                if (cell != null)
                    border.Bind(Border.BackgroundProperty, border.GetResourceObservable(cell.BrushKey));
                var text = new StackPanel { Spacing = 4 };
                text.Children.Add(new TextBlock { Text = cell?.Name, FontWeight = FontWeight.SemiBold });
                text.Children.Add(new TextBlock { Text = cell?.Summary, FontSize = 12 });
                border.Child = text;
                return border;
            })
        };
        months.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(MonthCalendarViewModel.Months)));

        var root = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        root.Children.Add(months);
        Content = root;
    }
}
