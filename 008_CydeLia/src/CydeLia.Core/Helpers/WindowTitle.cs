namespace CydeLia.Core.Helpers;

/// <summary>The pages of the launcher's window.</summary>
public enum LauncherPage
{
    Home,
    Profiles,
    Profile,
    Settings,
    Info
}

/// <summary>The window title for a page: the launcher's name, then the page, server or profile shown.</summary>
public class WindowTitle
{
    public const string AppName = "ALDEREL Launcher";

    private readonly LocaleHelper _locale;
    private readonly StateHelper _state;

    public WindowTitle(LocaleHelper locale, StateHelper state)
    {
        _locale = locale;
        _state = state;
    }

    public string For(LauncherPage page)
    {
        string? part = page switch
        {
            LauncherPage.Home => _locale.Get("home"),
            LauncherPage.Settings => _locale.Get("settings"),
            LauncherPage.Info => _locale.Get("info"),
            LauncherPage.Profiles => _state.SelectedServer?.Name,
            LauncherPage.Profile => _state.SelectedProfile?.Username,
            _ => null
        };

        return string.IsNullOrEmpty(part) ? AppName : $"{AppName} - {part}";
    }
}
