namespace ZentaVia.Core.Models;

/// <summary>An automation rule: an expense whose payee or description holds <see cref="Pattern"/> gets <see cref="Category"/>.</summary>
public record CategoryRule(string Pattern, string Category);
