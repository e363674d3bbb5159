// A stand-in for the game client's executable (not the game): it starts, reads the arguments the
// launcher passes (-token=<profile id> -config={'BackendUrl':...}), logs them to Logs/standin-game.log
// in its working folder and on the console, stays up a moment (ALDEREL_STANDIN_GAME_SECONDS, 5 by
// default) and exits: 0, or 1 when the token or the backend address is missing.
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

int seconds = int.TryParse(Environment.GetEnvironmentVariable("ALDEREL_STANDIN_GAME_SECONDS"), out int s) ? s : 5;
Thread.Sleep(TimeSpan.FromSeconds(seconds));
File.AppendAllText(Path.Combine("Logs", "standin-game.log"), $"{DateTime.Now:O} closed{Environment.NewLine}");
return 0;
