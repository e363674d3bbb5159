// The game-server stand-in: a plain host that loads the mods from the mods folder the way the
// real server does (IModMetadata, [Injectable] types in TypePriority order, IOnLoad hooks),
// dispatches StaticRouter routes over POST by exact URL, for the session of the PHPSESSID cookie,
// and serves ImageRouter files over GET.
// Settings (command line --name value, or environment STANDIN_name): port (6969), data (./user), mods (<data>/mods),
// https (false; true serves https with the server's own self-signed certificate, as the launchers expect).
using CydeLia.Common.Models.Logging;
using CydeLia.Server.Core.Models.Common;
using CydeLia.Server.Core.Routers;
using CydeLia.Server.Core.Servers;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.StaticFiles;

namespace CydeLia.Server.StandIn;

public static partial class StandInServer
{
    public static async Task Main(string[] args)
    {
        var app = await BuildAsync(args);
        await app.RunAsync();
    }

    /// <summary>Builds the server: loads the mods, registers their types, maps the routes and runs the load hooks.</summary>
    public static async Task<WebApplication> BuildAsync(string[] args)
    {
        // The application name is the server's own, also when a test host starts it (static web assets are found by it).
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ApplicationName = typeof(StandInServer).Assembly.GetName().Name });
        builder.Configuration.AddEnvironmentVariables("STANDIN_");
        var settings = new ServerSettings();
        settings.Port = builder.Configuration.GetValue("port", settings.Port);
        settings.DataDirectory = Path.GetFullPath(builder.Configuration["data"] ?? settings.DataDirectory);
        settings.ModsDirectory = Path.GetFullPath(builder.Configuration["mods"] ?? Path.Combine(settings.DataDirectory, "mods"));
        var scheme = builder.Configuration.GetValue("https", false) ? "https" : "http";
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, settings.Port, listen =>
        {
            if (scheme == "https") listen.UseHttps(ServerCertificate(settings.DataDirectory));
        }));

        var mods = ModLoader.LoadMods(settings.ModsDirectory, Console.WriteLine);
        builder.Services.AddSingleton(settings);
        builder.Services.AddSingleton<IReadOnlyList<LoadedMod>>(mods);
        ModLoader.RegisterInjectables(builder.Services, [typeof(SaveServer).Assembly, .. mods.SelectMany(m => m.Assemblies)]);
        AddWeb(builder, mods); // the web join (services)

        var app = builder.Build();
        app.Use(GameRoutesAsync);
        MapLauncherRoutes(app); // launcher routes
        MapCharacterRoutes(app); // the game's character creation
        UseWeb(app, mods); // the web join (pages)

        await ModLoader.RunOnLoadAsync(app.Services);
        app.Lifetime.ApplicationStopping.Register(() => app.Services.GetRequiredService<SaveServer>().SaveAsync().GetAwaiter().GetResult());
        app.Services.GetRequiredService<IAlderelLogger<ServerSettings>>()
            .Success($"Server on {scheme}://127.0.0.1:{settings.Port}, data {settings.DataDirectory}, {mods.Count} mod(s)");
        return app;
    }

    /// <summary>Implemented in the web join's own file: adds the web UI's services.</summary>
    static partial void AddWeb(WebApplicationBuilder builder, IReadOnlyList<LoadedMod> mods);

    /// <summary>Implemented in the web join's own file: maps the web UI.</summary>
    static partial void UseWeb(WebApplication app, IReadOnlyList<LoadedMod> mods);

    /// <summary>Implemented in LauncherRoutes.cs: maps the launchers' HTTP calls.</summary>
    static partial void MapLauncherRoutes(WebApplication app);

    /// <summary>Implemented in CharacterRoutes.cs: makes a profile's characters when the game asks.</summary>
    static partial void MapCharacterRoutes(WebApplication app);

    /// <summary>The server's certificate, <data>/certs/certificate.pem with its key; made self-signed on first start.</summary>
    private static X509Certificate2 ServerCertificate(string dataDirectory)
    {
        var certPath = Path.Combine(dataDirectory, "certs", "certificate.pem");
        var keyPath = Path.Combine(dataDirectory, "certs", "private.key");
        if (!File.Exists(certPath) || !File.Exists(keyPath))
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            Directory.CreateDirectory(Path.GetDirectoryName(certPath)!);
            File.WriteAllText(certPath, cert.ExportCertificatePem());
            File.WriteAllText(keyPath, rsa.ExportRSAPrivateKeyPem());
        }

        return X509Certificate2.CreateFromPemFile(certPath, keyPath);
    }

    private static readonly FileExtensionContentTypeProvider ContentTypes = new();

    /// <summary>POST: the StaticRouter route of exactly this URL, for the session of the PHPSESSID cookie; GET: an ImageRouter file. Else on to the next handler (404 when none).</summary>
    private static async Task GameRoutesAsync(HttpContext context, RequestDelegate next)
    {
        var url = context.Request.Path.Value ?? "/";
        if (HttpMethods.IsPost(context.Request.Method))
        {
            var body = await new StreamReader(context.Request.Body).ReadToEndAsync(context.RequestAborted);
            var session = context.Request.Cookies["PHPSESSID"]; // the caller's session, its profile id, as the game sends it
            var answer = await ModLoader.DispatchAsync(context.RequestServices, url, body,
                MongoId.IsValidMongoId(session) ? new MongoId(session) : default, context.RequestAborted);
            if (answer != null)
            {
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(answer, context.RequestAborted);
                return;
            }

            context.Request.Body = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(body));
        }
        else if (HttpMethods.IsGet(context.Request.Method)
                 && context.RequestServices.GetRequiredService<ImageRouter>().GetImagePath(url) is { } file && File.Exists(file))
        {
            context.Response.ContentType = ContentTypes.TryGetContentType(file, out var type) ? type : "application/octet-stream";
            await context.Response.SendFileAsync(file, context.RequestAborted);
            return;
        }

        await next(context);

        // An unknown URL answers 404 as the game server does, also where a GET-only page of the web UI would answer 405.
        if (context.Response.StatusCode == StatusCodes.Status405MethodNotAllowed && !context.Response.HasStarted)
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
        }
    }
}
