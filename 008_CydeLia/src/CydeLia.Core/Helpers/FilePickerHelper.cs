namespace CydeLia.Core.Helpers;

/// <summary>Where a file or folder picker opens: the nearest existing folder of the current path, else the home folder.</summary>
public static class FilePickerHelper
{
    public static string StartDirectory(string? current)
    {
        for (string? path = string.IsNullOrWhiteSpace(current) ? null : current.Trim(); !string.IsNullOrEmpty(path); path = Path.GetDirectoryName(path))
        {
            if (Directory.Exists(path))
            {
                return path;
            }
        }

        return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    }
}
