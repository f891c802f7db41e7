using ZentaVia.Core.Models.Assets;

namespace ZentaVia.ViewModels;

/// <summary>A choice in the asset form's Type list: the kind of asset, its label, and its CRA class where one applies.</summary>
public record AssetTypeOption(AssetType Type, string Label, string? CcaClass);
