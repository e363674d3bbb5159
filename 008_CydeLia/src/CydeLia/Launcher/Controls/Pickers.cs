using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CydeLia.Core.Helpers;

namespace CydeLia.Launcher.Controls;

/// <summary>
/// Folder- and file-picker dialogs for the launcher, so every caller opens them the same way,
/// starting near the path that is currently set.
/// </summary>
public static class Pickers
{
    /// <summary>
    /// Opens a folder picker.
    /// </summary>
    /// <returns>The picked folder, or <c>null</c> if the dialog was cancelled.</returns>
    public static async Task<string?> PickFolderAsync(Control owner, string? current)
    {
        var storage = TopLevel.GetTopLevel(owner)?.StorageProvider;
        if (storage is null) return null;

        var options = new FolderPickerOpenOptions
        {
            Title = "Choose Folder",
            SuggestedStartLocation = await StartAsync(storage, current)
        };
        var result = await storage.OpenFolderPickerAsync(options);
        return result.Count > 0 ? result[0].TryGetLocalPath() : null;
    }

    /// <summary>
    /// Opens a file picker.
    /// </summary>
    /// <returns>The picked file, or <c>null</c> if the dialog was cancelled.</returns>
    public static async Task<string?> PickFileAsync(Control owner, string? current)
    {
        var storage = TopLevel.GetTopLevel(owner)?.StorageProvider;
        if (storage is null) return null;

        var options = new FilePickerOpenOptions
        {
            Title = "Choose File",
            SuggestedStartLocation = await StartAsync(storage, current)
        };
        var result = await storage.OpenFilePickerAsync(options);
        return result.Count > 0 ? result[0].TryGetLocalPath() : null;
    }

    // The folder the picker starts in, worked out from the current path. The storage
    // provider wants an IStorageFolder, not a string.
    private static async Task<IStorageFolder?> StartAsync(IStorageProvider storage, string? current)
    {
        var dir = FilePickerHelper.StartDirectory(current);
        return dir is null ? null : await storage.TryGetFolderFromPathAsync(dir);
    }
}
