namespace ZentaVia.Core.Models.Dashboard;

/// <summary>One row of the dashboard: its widgets from left to right.</summary>
public class DashboardRowData
{
    public List<DashboardWidgetData> Widgets { get; set; } = [];
}

/// <summary>A widget on the dashboard: which one (its catalog id) and how many of the row's four columns it spans.</summary>
public class DashboardWidgetData
{
    public string Type { get; set; } = "";

    /// <summary>
    /// Defaults to one column out of the row's four.
    /// </summary>
    public int Size { get; set; } = 1;
}
