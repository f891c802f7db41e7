/*
 * Supplies ReportsPage with one shared items-panel template that yields a horizontally oriented
 * WrapPanel. The static FuncTemplate calls BuildHorizontalWrapPanel whenever the template is
 * built, so every items control using it gets its own panel.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using ZentaVia.Services;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using SkiaSharp;
using ZentaVia.ViewModels;
using ZentaVia.Controls;
using Avalonia.Layout;
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.VisualElements;
using ZentaVia.Core;
using ZentaVia.Utilities;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;

namespace ZentaVia.Views
{
    public partial class ReportsPage : UserControl
    {
        /// <summary>
        /// Items panel that lays out entries horizontally and wraps them onto new rows.
        /// </summary>
        private static readonly ITemplate<Panel?> HorizontalWrapItemsPanel =
            new FuncTemplate<Panel?>(BuildHorizontalWrapPanel);

        /// <summary>
        /// Creates a new panel on every call, so the static template shares only the factory and
        /// never a control instance.
        /// </summary>
        private static Panel? BuildHorizontalWrapPanel()
        {
            var panel = new WrapPanel();
            panel.BeginInit();
            // Template priority marks orientation as a template-supplied default, so a local value
            // set on the panel afterwards still overrides it.
            panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            // Closes the initialization batch opened by BeginInit; the two calls must stay paired.
            panel.EndInit();
            return panel;
        }
    }
}
