/*
 * Sets up a bUnit context with the SAIN page services over a private temporary mod folder seeded
 * from the shipped default presets. Tests read and write custom preset files through its helpers.
 * UseFeed writes a settings file that points the release service at a loopback URL, which either
 * answers with FeedJson or has no listener.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using MudBlazor.Services;
using SAIN.Preset.Shared.Preset;
using SAINServerMod.Generators;
using SAINServerMod.Services;
using SAINServerMod.Utils;
using SAINServerMod.Web.Services;
using SAINServerMod.Web.Updates;

namespace SAINServerModWeb.Tests;

/// <summary>
/// The SAIN pages' services over a mod folder of their own (a copy of the shipped default presets), and a
/// loopback release feed whose answer a test sets.
/// </summary>
public sealed class SainPagesContext : BunitContext
{
    /// <summary>
    /// A GUID in the name keeps the folders of tests that run in parallel apart.
    /// </summary>
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "sain-tests-" + Guid.NewGuid().ToString("N"));
    private HttpListener? _feed;

    public SainPagesContext()
    {
        var defaults = Path.Combine(Folder, "Presets", "Default");
        Directory.CreateDirectory(defaults);
        // The defaults are copied from the test build output, so each test edits its own copies
        // and never the shipped files.
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "SAIN", "Presets", "Default")))
            File.Copy(file, Path.Combine(defaults, Path.GetFileName(file)));

        // Loose mode answers MudBlazor's JavaScript calls with defaults instead of failing on
        // calls that were never set up.
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddMudServices();
        Services.AddSingleton(new PresetService(Folder));
        Services.AddSingleton<SainPresetEditService>();
        Services.AddSingleton<PresetGenerationService>();
        Services.AddSingleton(new GitHubReleaseService(Folder));
        // MudBlazor's select and other popover components render their content through this
        // provider, so it must be rendered before the pages.
        Render<MudPopoverProvider>();
    }

    /// <summary>
    /// Read on every request, so a test may change the answer between loads.
    /// </summary>
    public string FeedJson { get; set; } = "[]";

    public string CustomFile(string name) => Path.Combine(Folder, "Presets", "Custom", name + ".json");

    public SAINPresetBundle ReadCustom(string name) => SAINJsonUtil.Deserialize<SAINPresetBundle>(File.ReadAllText(CustomFile(name)));

    public void WriteCustom(string name, string fromDefault)
    {
        // A custom preset starts as a copy of a default one and is renamed inside the bundle to
        // match its file.
        var bundle = SAINJsonUtil.Deserialize<SAINPresetBundle>(File.ReadAllText(Path.Combine(Folder, "Presets", "Default", fromDefault + ".json")));
        bundle.Info.Name = name;
        Directory.CreateDirectory(Path.GetDirectoryName(CustomFile(name))!);
        File.WriteAllText(CustomFile(name), SAINJsonUtil.Serialize(bundle));
    }

    /// <summary>Points the mod's settings at a loopback feed answering <see cref="FeedJson"/>, or at a closed port.</summary>
    public void UseFeed(bool reachable)
    {
        var port = FreePort();
        // Each call picks a new free port; after an earlier reachable call, that listener stays
        // open on the old port while settings.json names the new one.
        File.WriteAllText(Path.Combine(Folder, "settings.json"), $$"""{ "ReleaseFeedUrl": "http://127.0.0.1:{{port}}/releases" }""");
        // With no listener on that port, requests to the feed fail to connect.
        if (!reachable)
            return;

        _feed = new HttpListener();
        _feed.Prefixes.Add($"http://127.0.0.1:{port}/");
        _feed.Start();
        _ = Task.Run(async () =>
        {
            while (_feed.IsListening)
            {
                // Every request gets FeedJson as JSON, whatever its path.
                var context = await _feed.GetContextAsync();
                var body = Encoding.UTF8.GetBytes(FeedJson);
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
    }

    private static int FreePort()
    {
        // Port 0 lets the system pick an unused loopback port, which is read and then released so
        // the feed can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    protected override async ValueTask DisposeAsyncCore()
    {
        _feed?.Close();
        await base.DisposeAsyncCore();
        // IO errors during cleanup are ignored so that disposal does not fail the test.
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}
