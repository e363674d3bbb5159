// A stand-in for the game client's executable (not the game): it starts, reads the arguments the
// launcher passes (-token=<profile id> -config={'BackendUrl':...}), logs them to Logs/standin-game.log
// in its working folder and on the console, and does what the game does at start for a profile with
// no character: it finds the profile in the backend's /launcher/v2/profiles (Nickname "unknown" is no
// character) and asks the backend to make one, POST /client/game/profile/create {side "Usec", nickname
// = the username}, with the token as the session (cookie PHPSESSID) and any certificate taken, as the
// launchers do; a failed call is logged. Then it stays up a moment (ALDEREL_STANDIN_GAME_SECONDS, 5
// by default) and exits: 0, or 1 when the token or the backend address is missing.
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

string? token = args.FirstOrDefault(a => a.StartsWith("-token="))?["-token=".Length..];
string? config = args.FirstOrDefault(a => a.StartsWith("-config="))?["-config=".Length..];
string? backend = config is null ? null : Regex.Match(config, @"'BackendUrl'\s*:\s*'([^']*)'").Groups[1].Value;

string line = $"{DateTime.Now:O} started token={token} backend={backend} args={string.Join(' ', args)}";
Console.WriteLine(line);
Directory.CreateDirectory("Logs");
File.AppendAllText(Path.Combine("Logs", "standin-game.log"), line + Environment.NewLine);

if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(backend))
{
    Console.Error.WriteLine("Missing -token or the BackendUrl in -config");
    return 1;
}

try
{
    using var client = new HttpClient(new SocketsHttpHandler { SslOptions = { RemoteCertificateValidationCallback = (_, _, _, _) => true } })
    {
        BaseAddress = new Uri(backend),
        Timeout = TimeSpan.FromSeconds(10)
    };
    client.DefaultRequestHeaders.Add("Cookie", $"PHPSESSID={token}");
    var profile = (await client.GetFromJsonAsync<ProfilesAnswer>("/launcher/v2/profiles"))?.Response.FirstOrDefault(p => p.ProfileId == token);
    if (profile is { Nickname: "unknown" })
    {
        using var answer = await client.PostAsJsonAsync("/client/game/profile/create", new { side = "Usec", nickname = profile.Username });
        Log($"character create: {(int)answer.StatusCode} {await answer.Content.ReadAsStringAsync()}");
    }
}
catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or UriFormatException)
{
    Log($"no character made: {e.Message}");
}

int seconds = int.TryParse(Environment.GetEnvironmentVariable("ALDEREL_STANDIN_GAME_SECONDS"), out int s) ? s : 5;
Thread.Sleep(TimeSpan.FromSeconds(seconds));
File.AppendAllText(Path.Combine("Logs", "standin-game.log"), $"{DateTime.Now:O} closed{Environment.NewLine}");
return 0;

static void Log(string text)
{
    Console.WriteLine(text);
    File.AppendAllText(Path.Combine("Logs", "standin-game.log"), $"{DateTime.Now:O} {text}{Environment.NewLine}");
}

record ProfilesAnswer(List<MiniProfile> Response);

record MiniProfile(string ProfileId, string Username, string Nickname);
