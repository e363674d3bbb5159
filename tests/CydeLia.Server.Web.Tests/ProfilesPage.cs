/*
 * Builds the test setup for the server's profiles page. It creates a temporary data folder holding
 * one profile file and builds a server over that folder with StandInServer.BuildAsync. A separate
 * bUnit context then borrows that server's singletons, so the page and the server work on the same
 * objects. OpenAsync creates and fills an instance. The helpers find ProfileTable and
 * ProfileRecordDetailsModal and invoke their EventCallbacks on the renderer. ReadFile shows what
 * reached disk. DisposeAsync releases the context, then the server, then deletes the folder.
 */
using Bunit;
using CydeLia.Server.Core.Helpers.Commerce;
using CydeLia.Server.Core.Helpers.Profile;
using CydeLia.Server.Core.Models.Alderel.Tables;
using CydeLia.Server.Core.Servers;
using CydeLia.Server.Core.Services.Profile;
using CydeLia.Server.Core.Utils;
using CydeLia.Server.Core.Utils.Cloners;
using CydeLia.Server.StandIn;
using CydeLia.Server.Web.Components.Profiles;
using CydeLia.Server.Web.Layout;
using CydeLia.Server.Web.Models.Profiles;
using CydeLia.Server.Web.Pages;
using CydeLia.Server.Web.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using MudBlazor.Services;

namespace CydeLia.Server.Web.Tests;

/// <summary>
/// The profiles page in its layout, on the services of a stand-in server (not listening) whose data folder
/// holds the test profile "alice".
/// </summary>
public sealed class ProfilesPage : IAsyncDisposable
{
    public const string AliceId = "64c1a4f3c5d2e1a9b8c7e001";

    /// <summary>
    /// A fresh GUID per instance gives each setup its own data folder under the system temp path.
    /// </summary>
    private readonly string _data = Path.Combine(Path.GetTempPath(), "web-profiles-" + Guid.NewGuid().ToString("N"));
    private WebApplication _server = null!;
    private BunitContext _context = null!;

    public IRenderedComponent<IComponent> Page { get; private set; } = null!;

    public string ProfilesDirectory => Path.Combine(_data, "profiles");

    public IServiceProvider ServerServices => _server.Services;

    /// <summary>
    /// Last throws if no snackbar has been shown yet, so call this only after an action that
    /// reports.
    /// </summary>
    public string LastMessage => _context.Services.GetRequiredService<ISnackbar>().ShownSnackbars.Last().Message;

    /// <summary>Closes the shown messages (MudBlazor shows a few at a time and queues the rest).</summary>
    public void ClearMessages() => _context.Services.GetRequiredService<ISnackbar>().Clear();

    public static async Task<ProfilesPage> OpenAsync()
    {
        var page = new ProfilesPage();
        Directory.CreateDirectory(page.ProfilesDirectory);
        // The profile file is copied from the test output's data folder before the server is
        // built, so the server finds it in its data folder.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "data", AliceId + ".json"), Path.Combine(page.ProfilesDirectory, AliceId + ".json"));
        // The arguments pass port 0 and the temporary data folder.
        page._server = await StandInServer.BuildAsync(["--port", "0", "--data", page._data]);

        page._context = new BunitContext();
        var services = page._context.Services;
        services.AddMudServices();
        services.AddSingleton<WebLocalizationService>();
        // Each listed type is registered as the very instance the server resolved. Edits made
        // through the page therefore reach the server's SaveServer and tables, not a second copy
        // built by the test container.
        foreach (var type in new[]
                 {
                     typeof(SaveServer), typeof(JsonUtil), typeof(HashUtil), typeof(ICloner), typeof(RewardHelper), typeof(PrestigeHelper),
                     typeof(ProfileHelper), typeof(TradersTable), typeof(TemplateTable), typeof(HideoutTable), typeof(GlobalTable),
                     typeof(CreateProfileService)
                 })
        {
            services.AddSingleton(type, page._server.Services.GetRequiredService(type));
        }

        page._context.JSInterop.Mode = JSRuntimeMode.Loose;
        // The page is rendered inside BaseMudBlazorLayout through LayoutView, as the app renders
        // it, rather than on its own.
        page.Page = page._context.Render(builder =>
        {
            builder.OpenComponent<LayoutView>(0);
            builder.AddAttribute(1, nameof(LayoutView.Layout), typeof(BaseMudBlazorLayout));
            builder.AddAttribute(2, nameof(LayoutView.ChildContent), (RenderFragment)(content =>
            {
                content.OpenComponent<ProfileControlPage>(0);
                content.CloseComponent();
            }));
            builder.CloseComponent();
        });
        return page;
    }

    public IReadOnlyList<ProfileSummary> Profiles => Page.FindComponent<ProfileTable>().Instance.Profiles;

    public ProfileSummary Profile(string username) => Profiles.Single(profile => profile.Username == username);

    /// <summary>
    /// Invokes the chosen table callback with the row for the given username, on the renderer.
    /// Profile throws unless exactly one row has that username.
    /// </summary>
    public Task Table(Func<ProfileTable, EventCallback<ProfileSummary>> action, string username) =>
        Page.InvokeAsync(() => action(Page.FindComponent<ProfileTable>().Instance).InvokeAsync(Profile(username)));

    /// <summary>Selects the profile in the table and waits for its details.</summary>
    public async Task<ProfileDetails> OpenDetailsAsync(string username)
    {
        await Table(table => table.SelectedProfileChanged, username);
        // Details load after the selection, so this retries for up to five seconds until the modal
        // shows the selected username.
        Page.WaitForAssertion(() => Assert.Equal(username, Modal.Instance.Details?.Summary.Username), TimeSpan.FromSeconds(5));
        return Modal.Instance.Details!;
    }

    public IRenderedComponent<ProfileRecordDetailsModal> Modal => Page.FindComponent<ProfileRecordDetailsModal>();

    public Task SaveEditsAsync(ProfileEditModel model) => Page.InvokeAsync(() => Modal.Instance.OnSaveEdit.InvokeAsync(model));

    /// <summary>
    /// The request always targets AliceId, with the given level and full-wipe flag.
    /// </summary>
    public Task GrantPrestigeAsync(int level, bool fullWipe) =>
        Page.InvokeAsync(() => Modal.Instance.OnGrantPrestige.InvokeAsync(new ProfilePrestigeGrantRequest(AliceId, level, fullWipe)));

    public string ReadFile(string id = AliceId) => File.ReadAllText(Path.Combine(ProfilesDirectory, id + ".json"));

    public async ValueTask DisposeAsync()
    {
        // The context is disposed before the server whose singletons it borrows. The folder is
        // deleted last, with its contents.
        await _context.DisposeAsync();
        await _server.DisposeAsync();
        Directory.Delete(_data, true);
    }
}
