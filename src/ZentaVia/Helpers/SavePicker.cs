using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace ZentaVia.Helpers;

/// <summary>The save dialog of the window a view is in: the chosen file's local path, or null when cancelled.</summary>
public static class SavePicker
{
    public static async Task<string?> PickAsync(Visual view, string title, string name, string extension)
    {
        var file = await TopLevel.GetTopLevel(view)!.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = name,
            DefaultExtension = extension,
            FileTypeChoices = [new FilePickerFileType(extension.ToUpperInvariant()) { Patterns = ["*." + extension] }]
        });
        return file?.TryGetLocalPath();
    }
}
