/*
 * Starts the server in process for one test. It listens on a free loopback port, uses a fresh
 * temporary data folder and loads mods from the build output. It exposes an HttpClient aimed at
 * that port and the app's service container. Disposal stops the app and deletes the folder.
 */
using System.Net;
using System.Net.Sockets;
using CydeLia.Server.StandIn;
using Microsoft.AspNetCore.Builder;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ServerMods.Tests;

/// <summary>The stand-in server started on a free loopback port with the test's data folder and the built mods.</summary>
public sealed class TestServer : IAsyncDisposable
{
    public static string ModsDirectory => Path.Combine(AppContext.BaseDirectory, "mods");

    public WebApplication App { get; private set; }
    public HttpClient Http { get; private set; }
    public string DataDirectory { get; } = Directory.CreateTempSubdirectory("servermods-").FullName;

    public static async Task<TestServer> StartAsync(Action<string> prepareData = null)
    {
        var server = new TestServer();
        // The callback runs before the app is built, so any files it writes are there when the
        // server reads the data folder.
        prepareData?.Invoke(server.DataDirectory);
        // Binding to port 0 makes the OS choose a free port. The listener is stopped at once so
        // the server can bind that port, leaving a short gap in which another process could take
        // it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        server.App = await StandInServer.BuildAsync(["--port", port.ToString(), "--data", server.DataDirectory,
            "--mods", ModsDirectory, "--Logging:LogLevel:Default", "Warning"]);
        await server.App.StartAsync();
        server.Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
        return server;
    }

    /// <summary>
    /// Resolves the service from the running app's container, so tests see the same instance the
    /// endpoints use.
    /// </summary>
    public T Get<T>() => (T)App.Services.GetService(typeof(T));

    public async ValueTask DisposeAsync()
    {
        Http?.Dispose();
        await App.StopAsync();
        await App.DisposeAsync();
        // Recursive delete removes the profiles and anything else the server wrote during the
        // test.
        Directory.Delete(DataDirectory, true);
    }
}
