namespace ZentaVia.Core.Enums;

/// <summary>How often a recurring record comes back.</summary>
public enum RecurrenceFrequency { Weekly, Monthly, Quarterly, Yearly }
