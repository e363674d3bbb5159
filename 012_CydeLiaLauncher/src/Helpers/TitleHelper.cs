using CydeLia.Core.Helpers;

namespace CydeLia.Launcher.Helpers;

/// <summary>
/// Sets the window's title for the page at a base-relative path ("" is Home, "Profiles", "Info"…):
/// the given title, or else the launcher's name with the page, server or profile shown.
/// </summary>
public class TitleHelper
{
    private readonly WindowTitle _windowTitle;

    public TitleHelper(WindowTitle windowTitle)
    {
        _windowTitle = windowTitle;
    }

    public string Title { get; private set; } = WindowTitle.AppName;

    public void Apply(string relativePath, string title)
    {
        string page = relativePath.Split('?', '#')[0].Split('/')[0];

        Title = title ?? (page == ""
            ? _windowTitle.For(LauncherPage.Home)
            : Enum.TryParse(page, true, out LauncherPage known) ? _windowTitle.For(known) : WindowTitle.AppName);

        Launcher.App?.MainWindow?.SetTitle(Title);
    }
}
