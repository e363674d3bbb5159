/*
 * Renders one configured server as a clickable card in a MudBlazor grid, showing its name, its
 * address, a colored icon and a live reachability badge. On initialization it starts a background
 * loop that pings the address at once and then every 15 seconds, with each ping cut off after 3
 * seconds. Each result goes into a status field that the render code reads to choose the badge
 * text and CSS class. Clicking the card opens a login dialog and, on confirmation, records the
 * server in shared state and navigates to the profiles page. Unlocked servers also get edit and
 * delete buttons; confirming either dialog writes the shared server list to config and raises
 * ServerListChanged. Dispose cancels the token that ends the polling loop.
 */
using MudBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;
using CydeLia.Launcher.Dialogs.Server;
using CydeLia.Launcher.Helpers;

namespace CydeLia.Launcher.Components.Home;

/// <summary>
///     HTTP status card to display on the home component.
/// </summary>
public class ServerCardComponent : ComponentBase, IDisposable
{
    /// <summary>
    /// Supplies PingServerAsync, the only reachability check used by RefreshStatusAsync.
    /// </summary>
    [Inject]
    private HttpHelper HttpHelper { get; set; }

    [Inject]
    private LocaleHelper LocaleHelper { get; set; }

    [Inject]
    private ConfigHelper ConfigHelper { get; set; }

    /// <summary>
    /// Holds the currently selected server; the login, edit and delete handlers read it and may
    /// clear it with LogoutAndDispose.
    /// </summary>
    [Inject]
    private StateHelper StateHelper { get; set; }

    [Inject]
    private NavigationManager NavigationManager { get; set; }

    [Inject]
    private IDialogService DialogService { get; set; }

    /// <summary>
    /// The server this card shows. BuildCardContent and ServerIconStyle dereference it, so it must
    /// be set before the first render. The same instance is passed as "Server" to every dialog.
    /// </summary>
    [Parameter]
    public CydeLia.Core.Configuration.Server Server { get; set; }

    /// <summary>
    /// The list belongs to the parent. Edit changes an entry inside it and delete removes from this
    /// same instance, which is then both saved to config and handed back through ServerListChanged.
    /// </summary>
    [Parameter]
    public List<CydeLia.Core.Configuration.Server> ServerList { get; set; } = new List<CydeLia.Core.Configuration.Server>();
    [Parameter]
    public EventCallback<List<CydeLia.Core.Configuration.Server>> ServerListChanged { get; set; }

    private string ServerIconStyle
    {
        get => $"color: {ModPageVisual.GetColor($"{Server.Name}|{Server.IpAddress}")};";
    }

    /// <summary>
    /// Checking is the value until the first probe finishes. StatusLabel and StatusModifier send
    /// anything that is not Online or Offline to the checking text and class.
    /// </summary>
    private enum ServerStatus
    {
        Checking,
        Online,
        Offline
    }

    /// <summary>
    /// Limits how long a single ping may run, applied through the linked source in
    /// RefreshStatusAsync.
    /// </summary>
    private static readonly TimeSpan StatusProbeTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// The gap between later probes; the first probe runs straight away, so probes start near 0s,
    /// 15s, 30s and so on.
    /// </summary>
    private static readonly TimeSpan StatusPollInterval = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Its token is passed to the polling loop and linked into every probe, so cancelling it in
    /// Dispose stops both the timer wait and an in-flight ping.
    /// </summary>
    private readonly CancellationTokenSource _disposeCts = new();
    /// <summary>
    /// Written by RefreshStatusAsync after each probe and read during render.
    /// </summary>
    private ServerStatus _status = ServerStatus.Checking;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With md set to 4 in MudBlazor's 12-column grid, each card takes a third of the row on
        // medium screens and up.
        builder.OpenComponent<MudItem>(0);
        builder.AddComponentParameter(1, "md", 4);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(itemBuilder =>
        {
            itemBuilder.OpenComponent<MudPaper>(3);
            itemBuilder.AddComponentParameter(4, "Elevation", 2);
            itemBuilder.AddComponentParameter(5, "Class", "pa-4 d-flex flex-column flex-none gap-2 border-2 border-solid mud-border-lines-default card-container cursor-pointer card-interactive");
            // A click anywhere on the paper starts the login flow, unless a child element stops
            // the event.
            itemBuilder.AddComponentParameter(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunLoginTask));
            // Sequence numbers here and in BuildCardContent are fixed literals that the renderer
            // uses to match frames between renders, so keep them constant rather than computing
            // them.
            itemBuilder.AddAttribute(7, "ChildContent", (RenderFragment)BuildCardContent);
            itemBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void BuildCardContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "d-flex align-center justify-space-between no-select");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "d-flex align-center gap-2");

        builder.OpenComponent<MudIcon>(12);
        builder.AddComponentParameter(13, "Icon", Icons.Material.Filled.Dns);
        builder.AddComponentParameter(14, "Color", Color.Inherit);
        builder.AddComponentParameter(15, "Style", ServerIconStyle);
        builder.AddComponentParameter(16, "Class", "no-pointers");
        builder.CloseComponent();

        // A locked server shows a lock icon with a tooltip in place of the edit and delete
        // buttons. Clicking the card still starts login.
        if (Server.Locked)
        {
            builder.OpenComponent<MudTooltip>(17);
            builder.AddComponentParameter(18, "Color", Color.Dark);
            builder.AddComponentParameter(19, "Arrow", false);
            builder.AddComponentParameter(20, "Inline", false);
            builder.AddComponentParameter(21, "Placement", Placement.Right);
            builder.AddComponentParameter(22, "Text", LocaleHelper.Get("server_card_protect"));
            builder.AddAttribute(23, "ChildContent", (RenderFragment)(lockBuilder =>
            {
                lockBuilder.OpenComponent<MudIcon>(24);
                lockBuilder.AddComponentParameter(25, "Icon", Icons.Material.Filled.Lock);
                lockBuilder.AddComponentParameter(26, "Size", Size.Small);
                lockBuilder.AddComponentParameter(27, "Class", "card-lock");
                lockBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "d-flex align-center gap-1 card-actions");
            // Stops clicks on the edit and delete buttons from reaching the card's onclick, which
            // would also open the login dialog.
            builder.AddEventStopPropagationAttribute(30, "onclick", true);

            builder.OpenComponent<MudTooltip>(31);
            builder.AddComponentParameter(32, "Color", Color.Dark);
            builder.AddComponentParameter(33, "Arrow", false);
            builder.AddComponentParameter(34, "Inline", false);
            builder.AddComponentParameter(35, "Placement", Placement.Right);
            builder.AddComponentParameter(36, "ShowOnHover", true);
            builder.AddComponentParameter(37, "ShowOnFocus", false);
            builder.AddComponentParameter(38, "ShowOnClick", false);
            builder.AddComponentParameter(39, "Text", LocaleHelper.Get("server_card_edit"));
            builder.AddAttribute(40, "ChildContent", (RenderFragment)(editBuilder =>
            {
                editBuilder.OpenComponent<MudIconButton>(41);
                editBuilder.AddComponentParameter(42, "Icon", Icons.Material.Filled.Build);
                editBuilder.AddComponentParameter(43, "Color", Color.Inherit);
                editBuilder.AddComponentParameter(44, "Size", Size.Small);
                editBuilder.AddComponentParameter(45, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RunEditTask));
                editBuilder.CloseComponent();
            }));
            builder.CloseComponent();

            builder.AddMarkupContent(46, "\n                        ");

            builder.OpenComponent<MudTooltip>(47);
            builder.AddComponentParameter(48, "Color", Color.Dark);
            builder.AddComponentParameter(49, "Arrow", false);
            builder.AddComponentParameter(50, "Inline", false);
            builder.AddComponentParameter(51, "Placement", Placement.Right);
            builder.AddComponentParameter(52, "ShowOnHover", true);
            builder.AddComponentParameter(53, "ShowOnFocus", false);
            builder.AddComponentParameter(54, "ShowOnClick", false);
            builder.AddComponentParameter(55, "Text", LocaleHelper.Get("server_card_delete"));
            builder.AddAttribute(56, "ChildContent", (RenderFragment)(deleteBuilder =>
            {
                deleteBuilder.OpenComponent<MudIconButton>(57);
                deleteBuilder.AddComponentParameter(58, "Class", "card-action-delete");
                deleteBuilder.AddComponentParameter(59, "Icon", Icons.Material.Filled.Delete);
                deleteBuilder.AddComponentParameter(60, "Color", Color.Inherit);
                deleteBuilder.AddComponentParameter(61, "Size", Size.Small);
                deleteBuilder.AddComponentParameter(62, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RunDeleteTask));
                deleteBuilder.CloseComponent();
            }));
            builder.CloseComponent();

            builder.CloseElement();
        }

        builder.CloseElement();

        builder.AddMarkupContent(63, "\n            ");

        builder.OpenElement(64, "div");
        // The class string changes with the status; an Online server, for example, gets
        // "card-status card-status--online no-pointers".
        builder.AddAttribute(65, "class", "card-status " + StatusModifier() + " no-pointers");
        builder.AddMarkupContent(66, "<span class=\"card-status-dot\"></span>\n                ");
        builder.OpenElement(67, "span");
        builder.AddAttribute(68, "class", "card-status-label");
        builder.AddContent(69, StatusLabel());
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.AddMarkupContent(70, "\n\n        ");

        builder.OpenComponent<MudText>(71);
        builder.AddComponentParameter(72, "Class", "mb-n4 no-pointers no-select");
        builder.AddComponentParameter(73, "Typo", Typo.caption);
        builder.AddAttribute(74, "ChildContent", (RenderFragment)(textBuilder =>
        {
            textBuilder.AddContent(75, LocaleHelper.Get("server_card_name"));
        }));
        builder.CloseComponent();

        builder.AddMarkupContent(76, "\n        ");

        builder.OpenComponent<MudText>(77);
        builder.AddComponentParameter(78, "Typo", Typo.h6);
        builder.AddComponentParameter(79, "Class", "text-overflow no-pointers no-select");
        builder.AddAttribute(80, "ChildContent", (RenderFragment)(textBuilder =>
        {
            textBuilder.AddContent(81, Server.Name);
        }));
        builder.CloseComponent();

        builder.AddMarkupContent(82, "\n\n        ");

        builder.OpenComponent<MudDivider>(83);
        builder.AddComponentParameter(84, "DividerType", DividerType.FullWidth);
        builder.CloseComponent();

        builder.AddMarkupContent(85, "\n\n        ");

        builder.OpenComponent<MudText>(86);
        builder.AddComponentParameter(87, "Class", "mb-n4 no-pointers no-select");
        builder.AddComponentParameter(88, "Typo", Typo.caption);
        builder.AddAttribute(89, "ChildContent", (RenderFragment)(textBuilder =>
        {
            textBuilder.AddContent(90, LocaleHelper.Get("server_card_address"));
        }));
        builder.CloseComponent();

        builder.AddMarkupContent(91, "\n        ");

        builder.OpenComponent<MudText>(92);
        builder.AddComponentParameter(93, "Typo", Typo.h6);
        builder.AddComponentParameter(94, "Class", "text-overflow card-mono no-pointers no-select");
        builder.AddAttribute(95, "ChildContent", (RenderFragment)(textBuilder =>
        {
            textBuilder.AddContent(96, Server.IpAddress);
        }));
        builder.CloseComponent();
    }

    /// <inheritdoc />
    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();

        // Not awaited, so initialization finishes and the card first renders in the Checking state
        // while the probe runs. The task is discarded, so nothing here observes its exceptions.
        _ = PollStatusAsync(_disposeCts.Token);
    }

    /// <summary>
    /// The first refresh runs before the timer is created and outside the try block. After that,
    /// each tick triggers one refresh, and cancelling the token makes WaitForNextTickAsync throw
    /// OperationCanceledException, which ends the loop.
    /// </summary>
    private async Task PollStatusAsync(CancellationToken token)
    {
        await RefreshStatusAsync(token);

        // The using declaration disposes the timer when the method returns, whether the loop ends
        // normally or by cancellation.
        using var timer = new PeriodicTimer(StatusPollInterval);

        try
        {
            while (await timer.WaitForNextTickAsync(token))
            {
                await RefreshStatusAsync(token);
            }
        }
        catch (OperationCanceledException)
        {
            // Shutting down
        }
    }

    private async Task RefreshStatusAsync(CancellationToken token)
    {
        // The linked source cancels when the component is disposed or when 3 seconds pass,
        // whichever happens first.
        using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(token);

        probeCts.CancelAfter(StatusProbeTimeout);

        var reachable = await HttpHelper.PingServerAsync(Server.IpAddress, probeCts.Token);

        // A false result from the helper, for any reason, shows as Offline; there is no path back
        // to Checking.
        _status = reachable ? ServerStatus.Online : ServerStatus.Offline;

        try
        {
            // The loop resumes on whatever thread the awaits finish on, so StateHasChanged is
            // marshalled through InvokeAsync onto the renderer's context. ObjectDisposedException
            // is caught for a component torn down mid-probe.
            await InvokeAsync(StateHasChanged);
        }
        catch (ObjectDisposedException)
        {
            // Component was disposed while the probe was in flight
        }
    }

    /// <summary>
    /// The default arm covers Checking, so a newly created card shows the checking text.
    /// </summary>
    private string StatusLabel()
    {
        return _status switch
        {
            ServerStatus.Online => LocaleHelper.Get("server_card_status_online"),
            ServerStatus.Offline => LocaleHelper.Get("server_card_status_offline"),
            _ => LocaleHelper.Get("server_card_status_checking")
        };
    }

    /// <summary>
    /// Returns the modifier that BuildCardContent adds to the "card-status" class.
    /// </summary>
    private string StatusModifier()
    {
        return _status switch
        {
            ServerStatus.Online => "card-status--online",
            ServerStatus.Offline => "card-status--offline",
            _ => "card-status--checking"
        };
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Cancel runs before Dispose so the polling loop and any linked probe see cancellation;
        // once disposed, the source can no longer be cancelled.
        _disposeCts.Cancel();
        _disposeCts.Dispose();
    }

    /// <summary>
    /// Ends the session first when the server being edited is the selected one, before the dialog
    /// even opens.
    /// </summary>
    private async Task RunEditTask()
    {
        // If the server is selected in the state, logout and dispose - this is mainly just for if the user edits the server they've logged in with and want
        // to preview it
        if (StateHelper.SelectedServer?.ServerId == Server.ServerId)
        {
            StateHelper.LogoutAndDispose();
        }

        var dialogParameters = new DialogParameters
        {
            {"Server", Server}
        };

        var dialog = await DialogService.ShowAsync<ServerEditDialog>("ServerEditDialog", dialogParameters, ConfigHelper.DialogOptions);
        var dialogResponse = await dialog.Result;

        // For a null response this comparison is false, so a missing result is treated like a
        // cancel.
        if (dialogResponse?.Canceled == false)
        {
            // The entry is found by ServerId rather than by reference. The copy reads Server after
            // the dialog closes; if Server is the same instance as the entry, the assignments
            // change nothing.
            var foundServer = ServerList.FirstOrDefault(x => x.ServerId == Server.ServerId);

            if (foundServer != null)
            {
                // Apply the edited values to the listed server
                foundServer.Name = Server.Name;
                foundServer.IpAddress = Server.IpAddress;
            }

            // Overwrite updated servers to config
            ConfigHelper.SetServers(ServerList);

            // Trigger parent update
            await ServerListChanged.InvokeAsync(ServerList);
        }
    }

    /// <summary>
    /// Any selected server, not only this one, is logged out before the dialog opens, so cancelling
    /// the dialog still leaves no server selected.
    /// </summary>
    private async Task RunLoginTask()
    {
        // If there's a server set in the state
        if (StateHelper.SelectedServer != null)
        {
            // Make sure the account selector page state is cleared
            StateHelper.LogoutAndDispose();
        }

        var dialogParameters = new DialogParameters
        {
            {"Server", Server}
        };

        var dialog = await DialogService.ShowAsync<ServerLoginDialog>("ServerLoginDialog", dialogParameters, ConfigHelper.DialogOptions);
        var dialogResponse = await dialog.Result;

        if (dialogResponse?.Canceled == false)
        {
            // Navigate to account selector page
            StateHelper.SetSelectedServer(Server);
            // The selected server and the allow flag are both set before NavigateTo runs.
            StateHelper.SetAllowServerPage(true);
            NavigationManager.NavigateTo("/Profiles");
        }
    }

    /// <summary>
    /// Unlike edit, the session is cleared only after the removal is confirmed.
    /// </summary>
    private async Task RunDeleteTask()
    {
        var dialogParameters = new DialogParameters
        {
            {"Server", Server}
        };

        var dialog = await DialogService.ShowAsync<ServerRemoveDialog>("ServerRemoveDialog", dialogParameters, ConfigHelper.DialogOptions);
        // As in the other handlers, a null result or a cancelled dialog leaves the list and the
        // state untouched.
        var dialogResponse = await dialog.Result;

        if (dialogResponse?.Canceled == false)
        {
            // If this server is the one set in the state, logout and dispose
            if (StateHelper.SelectedServer?.ServerId == Server.ServerId)
            {
                StateHelper.LogoutAndDispose();
            }

            // Remove server
            ServerList.Remove(Server);

            // Trigger parent update
            await ServerListChanged.InvokeAsync(ServerList);

            // Set servers
            ConfigHelper.SetServers(ServerList);
        }
    }
};
