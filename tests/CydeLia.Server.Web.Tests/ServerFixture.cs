/*
 * Provides a running StandInServer for HTTP tests. It creates a temporary data folder, optionally
 * seeds it with alice's profile and an http.json naming the web user, picks a free loopback port
 * and starts the server there. Tests build clients with CreateClient and sign in with SignInAsync,
 * which replays the form that the sign-in page renders. DisposeAsync stops the server and deletes
 * the folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using CydeLia.Server.StandIn;
using Microsoft.AspNetCore.Builder;

namespace CydeLia.Server.Web.Tests;

/// <summary>The stand-in server, started with the web join on a free loopback port and a data folder whose http.json names the web user.</summary>
public class ServerFixture : IAsyncLifetime
{
    /// <summary>
    /// Both are written into http.json as the default user; SignInAsync posts Username with
    /// whichever password the test passes.
    /// </summary>
    public const string Username = "admin";
    public const string Password = "s3cret-pass";

    /// <summary>
    /// A new folder for each fixture instance, so fixtures do not share data.
    /// </summary>
    private readonly string _data = Path.Combine(Path.GetTempPath(), "web-tests-" + Guid.NewGuid().ToString("N"));
    private WebApplication? _app;

    public Uri BaseAddress { get; private set; } = null!;

    /// <summary>False: the data folder starts empty, and the server reads the configs shipped beside it.</summary>
    protected virtual bool Seeded => true;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(_data);
        if (Seeded)
        {
            Directory.CreateDirectory(Path.Combine(_data, "configs"));
            Directory.CreateDirectory(Path.Combine(_data, "profiles"));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "data", ProfilesPage.AliceId + ".json"), Path.Combine(_data, "profiles", ProfilesPage.AliceId + ".json"));
            // The $$ raw string keeps the JSON braces literal and interpolates only the
            // double-brace values.
            await File.WriteAllTextAsync(Path.Combine(_data, "configs", "http.json"),
                $$"""{ "webAuthenticationConfig": { "allowDefaultUserFromAnyIp": false, "defaultUser": { "username": "{{Username}}", "password": "{{Password}}" } } }""");
        }

        // Binding port 0 lets the operating system choose a free port; the listener is then
        // stopped so the server can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        _app = await StandInServer.BuildAsync(["--port", port.ToString(), "--data", _data]);
        await _app.StartAsync();
        BaseAddress = new Uri($"http://127.0.0.1:{port}");
    }

    /// <summary>
    /// Redirects are not followed, so tests can inspect them, and the cookie container carries the
    /// antiforgery and sign-in cookies between requests.
    /// </summary>
    public HttpClient CreateClient() =>
        new(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() }) { BaseAddress = BaseAddress };

    /// <summary>Opens the sign-in page and posts its form, as the browser does.</summary>
    public async Task<HttpResponseMessage> SignInAsync(HttpClient client, string loginUrl, string password)
    {
        var page = await client.GetStringAsync(loginUrl);
        // Reads a hidden input's value when its name attribute comes before value in the same tag,
        // and decodes HTML entities; an absent field yields an empty string.
        string Field(string name) => WebUtility.HtmlDecode(Regex.Match(page, $"name=\"{name}\"[^>]*value=\"([^\"]*)\"").Groups[1].Value);

        return await client.PostAsync(ALDERELWeb.SignInPath, new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["__RequestVerificationToken"] = Field("__RequestVerificationToken"),
            ["returnUrl"] = Field("returnUrl"),
            ["failureUrl"] = Field("failureUrl"),
            ["username"] = Username,
            ["password"] = password
        }));
    }

    public async Task DisposeAsync()
    {
        if (_app != null)
        {
            await _app.DisposeAsync();
        }

        Directory.Delete(_data, true);
    }
}
