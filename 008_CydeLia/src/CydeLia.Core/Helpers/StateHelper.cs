using System.Diagnostics.CodeAnalysis;
using CydeLia.Core.ALDEREL;
using CydeLia.Core.Configuration;

namespace CydeLia.Core.Helpers;

/// <summary>
/// What the launcher is connected to and showing. Every Set* method raises OnStateChanged, so the
/// shell (navigation, mod pages panel, title) redraws; it is raised on the caller's thread.
/// </summary>
public class StateHelper
{
    // How long the mod pages panel stays open after the pointer leaves it, so it can cross the gap
    // between the rail tile and the panel.
    private static readonly TimeSpan PanelCloseDelay = TimeSpan.FromMilliseconds(300);

    private List<MiniProfile> _profileList = new();
    private int _panelHold;

    public event Action? OnStateChanged;

    public Server? SelectedServer { get; private set; }

    public MiniProfile? SelectedProfile { get; set; }

    /// <summary>The selected server's profiles; a null assignment leaves an empty list.</summary>
    [AllowNull]
    public List<MiniProfile> ProfileList
    {
        get => _profileList;
        set => _profileList = value ?? new List<MiniProfile>();
    }

    /// <summary>The editions a new profile may take on the selected server: name to description.</summary>
    public Dictionary<string, string> ProfileTypes { get; internal set; } = new();

    public List<ModPage> ModPages { get; internal set; } = new();

    public bool AllowNavigation { get; private set; } = true;

    public bool AllowServerPage { get; private set; }

    public bool ModPagesPanelOpen { get; private set; }

    /// <summary>Set once auto-connect has been tried, so it runs once per launcher start.</summary>
    public bool AutoConnectAttempted { get; set; }

    public void SetSelectedServer(Server? server)
    {
        SelectedServer = server;
        Changed();
    }

    public void SetSelectedProfile(MiniProfile? profile)
    {
        SelectedProfile = profile;
        Changed();
    }

    public void SetAllowNavigation(bool allow)
    {
        AllowNavigation = allow;
        Changed();
    }

    public void SetAllowServerPage(bool allow)
    {
        AllowServerPage = allow;
        Changed();
    }

    public void SetModPagesPanelOpen(bool open)
    {
        Interlocked.Increment(ref _panelHold);
        ModPagesPanelOpen = open;
        Changed();
    }

    /// <summary>The background setting changed: the shell redraws with it.</summary>
    public void SetBackground() => Changed();

    /// <summary>The pointer is over the mod pages tile or panel: open it and keep it open.</summary>
    public void HoldModPagesPanel() => SetModPagesPanelOpen(true);

    /// <summary>The pointer left: close the panel after a short delay unless it is held again.</summary>
    public async void ReleaseModPagesPanel()
    {
        int hold = Interlocked.Increment(ref _panelHold);
        await Task.Delay(PanelCloseDelay);

        if (hold == Volatile.Read(ref _panelHold))
        {
            SetModPagesPanelOpen(false);
        }
    }

    /// <summary>Drops the server, the profile and everything loaded from the server.</summary>
    public void LogoutAndDispose()
    {
        SelectedServer = null;
        SelectedProfile = null;
        _profileList = new List<MiniProfile>();
        ProfileTypes = new Dictionary<string, string>();
        ModPages = new List<ModPage>();
        AllowServerPage = false;
        ModPagesPanelOpen = false;
        Changed();
    }

    private void Changed() => OnStateChanged?.Invoke();
}
