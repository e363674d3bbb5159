using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CydeLia.Core.ALDEREL;
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;
using CydeLia.Launcher;
using CydeLia.Launcher.Controls;
using CydeLia.Server.StandIn;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

[assembly: AvaloniaTestApplication(typeof(CydeLia.Launcher.Avalonia.Tests.TestApp))]
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerTest)]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CydeLia.Launcher.Avalonia.Tests;

using Server = CydeLia.Core.Configuration.Server;

/// <summary>The launcher's own App on the headless platform, drawn by Skia as on a desktop.</summary>
public static class TestApp
{
    /// <summary>
    /// UseHeadlessDrawing = false makes Skia actually render, so layout and text measurement give
    /// real sizes, which Tap's centre-point maths and the width assertions rely on. The default
    /// family points at the Inter font added by WithInterFont, so text measurement does not depend
    /// on fonts installed on the machine.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .WithInterFont().With(new FontManagerOptions { DefaultFamilyName = "fonts:Inter#Inter" });
}

/// <summary>
/// What a machine with the game holds, made once: the game folder with the stand-in game, a Wine
/// prefix, a Proton build, umu-run (a script that runs what it is given) and an opener for links
/// (xdg-open, a script that notes the address it is given).
/// </summary>
public static class Machine
{
    /// <summary>
    /// One temporary root per test process; every other Machine path and every NewFolder result
    /// lives beneath it.
    /// </summary>
    public static readonly string Root = Directory.CreateTempSubdirectory("launcher-avalonia-").FullName;
    public static readonly string Game = Path.Join(Root, "game");
    public static readonly string Prefix = Path.Join(Root, "prefix");
    public static readonly string ProtonFolder = Path.Join(Root, "proton");
    /// <summary>
    /// Configured by absolute path in OpenAsync. It sits in Root/bin next to the fake xdg-open, and
    /// that folder is prepended to PATH below.
    /// </summary>
    public static readonly string Umu = Path.Join(Root, "bin", "umu-run");
    /// <summary>
    /// Each link given to the fake xdg-open is appended here as one line, and Opened reads the
    /// lines back.
    /// </summary>
    public static readonly string OpenedLinks = Path.Join(Root, "opened.txt");

    /// <summary>
    /// Runs once, before the first use of any Machine member, so the folders, scripts and copied
    /// game exist before any test configures the launcher with them.
    /// </summary>
    static Machine()
    {
        Directory.CreateDirectory(Path.Join(Root, "bin"));
        Directory.CreateDirectory(Prefix);
        // The folder Proton-Test with an empty proton file inside is the version that OpenAsync
        // selects, and ProtonFolder is added as its search path.
        Directory.CreateDirectory(Path.Join(ProtonFolder, "Proton-Test"));
        File.WriteAllText(Path.Join(ProtonFolder, "Proton-Test", "proton"), "");
        // exec "$@" replaces the shell with whatever command and arguments umu-run is given, so a
        // launch through it starts the target directly.
        Script(Umu, "exec \"$@\"");
        // The fake opener does not open anything; it appends its first argument to OpenedLinks,
        // where tests poll for it.
        Script(Path.Join(Root, "bin", "xdg-open"), $"echo \"$1\" >> '{OpenedLinks}'");
        // Prepending Root/bin lets lookups by name find these scripts before any real ones, for
        // this process and for the processes it starts.
        Environment.SetEnvironmentVariable("PATH", Path.Join(Root, "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        // Set on this process, so it is inherited by the game process the launcher starts.
        Environment.SetEnvironmentVariable("ALDEREL_STANDIN_GAME_SECONDS", "2");

        Directory.CreateDirectory(Game);
        File.Copy(Path.Join(AppContext.BaseDirectory, "EscapeFromTarkov"), Path.Join(Game, Paths.GameExecutable));
        // Binary 111 101 101 is read, write and execute for the owner, and read and execute for
        // group and others (0755), which makes the copy executable.
        File.SetUnixFileMode(Path.Join(Game, Paths.GameExecutable), (UnixFileMode)0b111_101_101);
        foreach (var file in new[] { "EscapeFromTarkov.dll", "EscapeFromTarkov.runtimeconfig.json", "EscapeFromTarkov.deps.json" })
        {
            File.Copy(Path.Join(AppContext.BaseDirectory, file), Path.Join(Game, file));
        }
    }

    /// <summary>
    /// A GUID in N format (32 hex digits, no dashes) keeps repeated names apart. For example,
    /// NewFolder("config") twice gives two distinct config-&lt;hex&gt; folders under Root.
    /// </summary>
    public static string NewFolder(string name) => Directory.CreateDirectory(Path.Join(Root, $"{name}-{Guid.NewGuid():N}")).FullName;

    /// <summary>
    /// Returns an empty array while nothing has been opened, so callers can poll with Contains
    /// before the file exists.
    /// </summary>
    public static string[] Opened() => File.Exists(OpenedLinks) ? File.ReadAllLines(OpenedLinks) : [];

    private static void Script(string path, string body)
    {
        // A sh shebang followed by the body; the mode set next lets the script run directly by
        // path.
        File.WriteAllText(path, $"#!/bin/sh\n{body}\n");
        File.SetUnixFileMode(path, (UnixFileMode)0b111_101_101);
    }
}

/// <summary>The stand-in game server on a free loopback port, with two editions and no mods.</summary>
public sealed class StandIn : IAsyncDisposable
{
    /// <summary>
    /// One static client shared by every StandIn instance and every test.
    /// </summary>
    private static readonly HttpClient Http = new();
    private readonly WebApplication _app;

    private StandIn(WebApplication app, string address)
    {
        _app = app;
        Address = address;
    }

    public string Address { get; }

    /// <summary>
    /// Each call writes a fresh data folder with two profile templates and one English locale
    /// entry, then starts the server in-process on a free loopback port.
    /// </summary>
    public static async Task<StandIn> StartAsync()
    {
        string data = Machine.NewFolder("server");
        Directory.CreateDirectory(Path.Join(data, "database", "locales", "global"));
        // The keys under profiles are the editions the server offers; the create-profile test
        // picks Edge Of Darkness and expects its en.json text as the description.
        File.WriteAllText(Path.Join(data, "database", "templates.json"), """{ "profiles": { "Standard": {}, "Edge Of Darkness": {} } }""");
        File.WriteAllText(Path.Join(data, "database", "locales", "global", "en.json"), """{ "Edge Of Darkness": "More room, more money" }""");

        // Port 0 asks the OS for a free port; the number is read and the listener stopped so the
        // server can bind that same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        // Off the UI thread: the server's own awaits must not wait for the window's dispatcher.
        return await Task.Run(async () =>
        {
            // Only warnings and above are logged by the server.
            var app = await StandInServer.BuildAsync(["--port", port.ToString(), "--data", data, "--Logging:LogLevel:Default", "Warning"]);
            await app.StartAsync();
            // This address is what tests compare against State.SelectedServer and against the
            // backend value in the game log.
            return new StandIn(app, $"http://127.0.0.1:{port}");
        });
    }

    /// <summary>Makes a profile the way another launcher would; returns its id.</summary>
    public Task<string> RegisterAsync(string username, string edition = "Standard") => Task.Run(async () =>
    {
        // The response body is not read. Success shows only in the lookup below, where First
        // throws if no profile has that username.
        using var answer = await Http.PutAsJsonAsync($"{Address}/launcher/v2/register", new { Edition = edition, Username = username });
        // First picks the earliest profile with the username, so if the name already existed, the
        // returned id is that of the existing profile.
        return (await ProfilesAsync()).First(p => p.Username == username).ProfileId;
    });

    public Task<List<MiniProfile>> ProfilesAsync() => Task.Run(async () =>
    {
        var answer = await Http.GetFromJsonAsync<JsonElement>($"{Address}/launcher/v2/profiles");
        // Web defaults match property names without regard to case when filling MiniProfile; the
        // list sits under the response property.
        return answer.GetProperty("response").Deserialize<List<MiniProfile>>(new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
    });

    public Server AsServer(string name = "Stand-in") => new() { ServerId = name, Name = name, IpAddress = Address };

    public async ValueTask DisposeAsync() => await Task.Run(async () =>
    {
        // Stopping gets two seconds before the token cancels, then the app is disposed either way.
        using var patience = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        await _app.StopAsync(patience.Token);
        await _app.DisposeAsync();
    });
}

/// <summary>Each test gets its own settings folder and App (one per test), and drives the real window.</summary>
public abstract class LauncherTest
{
    /// <summary>
    /// Runs before each test body, so all config written by OpenAsync and by the test lands in a
    /// new folder and never sees another test's settings.
    /// </summary>
    protected LauncherTest()
    {
        Paths.ConfigFolder = Machine.NewFolder("config");
    }

    /// <summary>
    /// Resolves from the launcher's own service container, so values set through these helpers are
    /// the ones the window reads.
    /// </summary>
    protected static T Get<T>() where T : notnull => App.Services.GetRequiredService<T>();

    protected static string L(string key) => Get<LocaleHelper>().Get(key);

    /// <summary>
    /// Button captions are matched in upper case, so ButtonWith is given the upper-cased localized
    /// string.
    /// </summary>
    protected static string Upper(string key) => L(key).ToUpperInvariant();

    protected static ConfigHelper Config => Get<ConfigHelper>();

    protected static StateHelper State => Get<StateHelper>();

    /// <summary>Opens the main window as the App does, on a machine whose Linux settings are set up.</summary>
    protected static async Task<MainWindow> OpenAsync(params Server[] servers)
    {
        // The Linux settings are written before the window is created. The given servers are
        // appended after the saved ones, so on a fresh config OpenAsync(a, b) gives Local, then a,
        // then b.
        Config.SetLinuxPrefixPath(Machine.Prefix);
        Config.SetLinuxUmuPath(Machine.Umu);
        Config.AddLinuxProtonSearchPath(Machine.ProtonFolder);
        Config.SetLinuxProtonVersion("Proton-Test");
        Config.SetServers([.. Config.GetServers(), .. servers]);

        var window = new MainWindow();
        window.Show();
        // Returns as soon as the page host shows any page; callers then wait for a specific page
        // with PageAsync.
        await Until(() => Page<Control>(window) is not null);
        return window;
    }

    protected static T? Page<T>(MainWindow window) where T : class =>
        window.FindControl<ContentControl>("PageHost")!.Content as T;

    protected static T? Dialog<T>(MainWindow window) where T : class =>
        window.FindControl<ContentControl>("DialogHost")!.Content as T;

    protected static async Task<T> PageAsync<T>(MainWindow window) where T : class
    {
        // Also waits for the dialog host to be empty, so a page under an open progress or confirm
        // dialog is not returned. The layout pass gives controls real bounds before they are
        // tapped.
        await Until(() => Page<T>(window) is not null && Dialog<Control>(window) is null);
        window.UpdateLayout();
        return Page<T>(window)!;
    }

    protected static async Task<T> DialogAsync<T>(MainWindow window) where T : class
    {
        await Until(() => Dialog<T>(window) is not null);
        window.UpdateLayout();
        return Dialog<T>(window)!;
    }

    /// <summary>
    /// Polls on the test thread. Each round runs queued UI jobs, then waits 20 ms, so bindings and
    /// awaited launcher work can advance. On timeout the current toasts go into the message,
    /// showing what the launcher reported.
    /// </summary>
    protected static async Task Until(Func<bool> done, int milliseconds = 15000)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.ElapsedMilliseconds > milliseconds)
            {
                throw new TimeoutException("The launcher did not get there in time; toasts: " + string.Join(" | ", Toasts()));
            }

            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// First throws when no descendant has that name, so a missing control fails the test at the
    /// lookup.
    /// </summary>
    protected static T Find<T>(Visual root, string name) where T : Control =>
        root.GetVisualDescendants().OfType<T>().First(c => c.Name == name);

    /// <summary>
    /// Needs an exact TextBlock text match inside a button that is effectively visible, so hidden
    /// buttons with the same caption are skipped.
    /// </summary>
    protected static Button ButtonWith(Visual root, string text) =>
        root.GetVisualDescendants().OfType<Button>()
            .First(b => b.IsEffectivelyVisible && b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text));

    /// <summary>A mouse click at the middle of the control, as a user makes it.</summary>
    protected static void Tap(Control control)
    {
        // Scrolls into view and lays out so Bounds are current, then converts the control's centre
        // to top-level coordinates. The move comes before the press, as with a real pointer, and
        // jobs run after the release so the click's handlers have finished when Tap returns.
        control.BringIntoView();
        var top = TopLevel.GetTopLevel(control)!;
        top.UpdateLayout();
        Dispatcher.UIThread.RunJobs();
        var point = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), top)!.Value;
        top.MouseMove(point, RawInputModifiers.None);
        top.MouseDown(point, MouseButton.Left, RawInputModifiers.None);
        top.MouseUp(point, MouseButton.Left, RawInputModifiers.None);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Clicks into the field and types.</summary>
    protected static void Type(Control field, string text)
    {
        Tap(field);
        // The tap has focused the field, so the text input goes to it and is added to whatever
        // text it already holds.
        TopLevel.GetTopLevel(field)!.KeyTextInput(text);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Takes every TextBlock under the toast host, so a toast with several lines yields several
    /// entries; null text becomes an empty string.
    /// </summary>
    protected static List<string> Toasts() =>
        ToastHost.Current!.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").ToList();
}
