/*
 * Wires the Insights page's code-side pieces: the insight item template, right-click handling on
 * the past-predictions chart, the save picker handed to each new view model, and a refresh on
 * company data changes while the page is in the visual tree.
 */
using Avalonia;
using Avalonia.Controls.Templates;
using Avalonia.VisualTree;
using ZentaVia.Controls;
using ZentaVia.Helpers;
using ZentaVia.ViewModels;

namespace ZentaVia.Views;

/// <summary>The Insights page: its lists, the two prediction modals, and the chart menu opened by a right click.</summary>
public partial class InsightsPage
{
    public InsightsPage()
    {
        InitializeComponent();
        InsightsList.ItemTemplate = new FuncDataTemplate<InsightItem>((_, _) => BuildInsightItem());
        PastPredictions.ChartPointerPressed += (sender, e) =>
        {
            if (DataContext is not AnalyticsPageViewModel vm || !e.GetCurrentPoint(sender as Visual).Properties.IsRightButtonPressed)
                return;
            // The point is measured relative to the first ChartContextMenu inside PastPredictions,
            // so the menu opens where the pointer was.
            var at = e.GetPosition(PastPredictions.GetVisualDescendants().OfType<ChartContextMenu>().First());
            vm.OpenChartMenu(at.X, at.Y);
            e.Handled = true;
        };
        DataContextChanged += (_, _) =>
        {
            if (DataContext is AnalyticsPageViewModel vm)
                vm.PickSavePath = (title, name, extension) => SavePicker.PickAsync(this, title, name, extension);
        };
        // Subscribing only while attached means a page taken off screen stops refreshing.
        AttachedToVisualTree += (_, _) => App.CompanyManager.CompanyDataChanged += OnCompanyDataChanged;
        DetachedFromVisualTree += (_, _) => App.CompanyManager.CompanyDataChanged -= OnCompanyDataChanged;
    }

    private void OnCompanyDataChanged(object? sender, EventArgs e) => (DataContext as AnalyticsPageViewModel)?.Refresh();
}
