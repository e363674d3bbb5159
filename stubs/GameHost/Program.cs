// The host example: GameHost [--game DIR (default: $TMPDIR/cydelia-game)] [--fast] [--stay SECONDS] PLUGIN.dll...
// Installs the plug-ins under DIR/BepInEx/plugins, loads them like the chainloader, shows the
// trader screen in the main menu, plays the example raid frame by frame and returns to the
// menu, ticking the plug-ins' components all along; --stay keeps the menu running until that
// many seconds have passed since the start.
using System.Diagnostics;
using GameHost;

string game = Path.Combine(Path.GetTempPath(), "cydelia-game");
bool realtime = true;
double stay = 0;
var pluginPaths = new List<string>();
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--game": game = args[++i]; break;
        case "--fast": realtime = false; break;
        case "--stay": stay = double.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture); break;
        default: pluginPaths.Add(args[i]); break;
    }
}
if (pluginPaths.Count == 0)
{
    Console.Error.WriteLine("usage: GameHost [--game DIR] [--fast] [--stay SECONDS] PLUGIN.dll...");
    return 2;
}

var clock = Stopwatch.StartNew();
void Say(string text) => Console.WriteLine($"[host] {text}");

var assemblies = Chainloader.Install(game, pluginPaths);
Say($"game root {Path.GetFullPath(game)}; loading {assemblies.Count} plug-in assemblies");
var plugins = Chainloader.Load(assemblies, (_, e) => Console.WriteLine(e));
Say($"{plugins.Count} plug-ins loaded");

Chainloader.Run(1f, realtime);
var traders = TraderScreen.Build(12);
Say($"main menu: trader screen with 12 traders ({12 * TraderScreen.CardWidth:0} units of cards)");
traders.Show();
Chainloader.Run(0.5f, realtime);
traders.Show();

ExampleRaid.Play("pmc-main", realtime, Say);

Chainloader.Run(1.5f, realtime);
while (clock.Elapsed.TotalSeconds < stay)
    Chainloader.Run(1f, realtime: true);
Say("game closed");
return 0;
