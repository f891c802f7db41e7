namespace ZentaVia.Core.Models.Insights;

/// <summary>A live prediction, kept when it was made and checked against the actual figures once its month has passed.</summary>
public class StoredPrediction
{
    /// <summary>The first day of the month predicted.</summary>
    public DateTime Period { get; set; }

    public DateTime MadeOn { get; set; }

    /// <summary>
    /// Revenue and Expenses are doubles, unlike the decimal amounts of the books, so they need
    /// converting before they are compared.
    /// </summary>
    public double Revenue { get; set; }

    public double Expenses { get; set; }

    public int Confidence { get; set; }
}
