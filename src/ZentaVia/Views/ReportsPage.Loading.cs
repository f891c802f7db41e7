/*
 * Attaches item templates and items panels, built in code by page methods, to the page's lists and
 * boxes when it loads, then asks the view model to load.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using ZentaVia.ViewModels;

namespace ZentaVia.Views;

[SuppressMessage(
    "Trimming",
    "IL2046:\'RequiresUnreferencedCode\' annotations must match across all interface implementations or overrides.",
    Justification = "AvaloniaUI framework limitation")]
public partial class ReportsPage : UserControl
{
    /// <summary>Joins the code-built templates to the page's lists and loads the page.</summary>
    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // The template ignores its item and build arguments, so each item gets a new card from
        // BuildReportCard whatever the item's type.
        ReportCards.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildReportCard());
        ReportCards.ItemsPanel = new FuncTemplate<Panel?>(BuildReportCardsPanel);
        // Uses the shared HorizontalWrapItemsPanel template rather than building a new panel here.
        TemplatesList.ItemsPanel = HorizontalWrapItemsPanel;
        DateRangeList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildDateRangeOption());
        PageSizeBox.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildPageSizeText());
        OrientationBox.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildOrientationText());
        // The cast throws InvalidCastException if BuildSectionsPanel returns a control that is not
        // a Panel.
        PreviewList.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildSectionsPanel());
        PreviewList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildPreviewImage());
        (DataContext as ReportsPageViewModel)?.Load();
    }
}
