/*
 * Shares one loaded plug-in, one receiver and one log across all tests of the raid class. Received
 * lines are kept in arrival order. Session picks a player's raids out of them by the session ids
 * of that player's START frames, polling until the wanted number of END frames has arrived. Parse
 * handles two frame shapes: a bare string for connection notices, and an object whose payload is
 * itself JSON text.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using BepInEx;
using EFT;
using GameHost;
using RaidReceiver;
using RaidReviewClient;

namespace RaidReviewClient.Tests;

// Loads the plug-in once, as the chainloader does, with its websocket port set in its config
// file to a free loopback port. A first raid ("offline") is played before the receiver starts;
// then the receiver records every frame.
public sealed class RaidFixture : IDisposable
{
    /// <summary>
    /// Raw lines from the receiver in arrival order; Log gathers the text of the chainloader's log
    /// events.
    /// </summary>
    public readonly ConcurrentQueue<string> Lines = new();
    public readonly ConcurrentQueue<string> Log = new();
    private readonly Receiver _receiver;

    public RaidFixture()
    {
        var root = Directory.CreateTempSubdirectory("raidreview").FullName;
        // Points the plug-in's paths at the temporary root, so its config file is read from there.
        Paths.SetGameRoot(root);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(Path.Combine(Paths.ConfigPath, "jalnelin.raidreview.cfg"), $"[Server]\n2. Server WS Port = {port}\n");

        Chainloader.Load(new[] { typeof(RaidReviewPlugin).Assembly }, (_, e) => Log.Enqueue(e.ToString()));
        var offline = RaidScene.Load("woods", "offline", EPlayerSide.Bear);
        offline.Start();
        // The first raid runs for one second with no receiver listening, so its frames must wait.
        // The short run after unloading lets the plug-in finish the raid.
        Chainloader.Run(1f, false);
        offline.End(ExitStatus.Killed, null);
        offline.Unload();
        Chainloader.Run(0.2f, false);

        _receiver = new Receiver(port, Lines.Enqueue);
        _receiver.Start();
    }

    public record Frame(string Action, JsonElement Payload);

    // The frames of the main player's raids, in the order received, once their count of ENDs has arrived.
    public List<Frame> Session(string profileId, int raids = 1)
    {
        var until = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            // Connection notices carry no payload and are dropped here, before SessionOf, which
            // would throw on an empty element.
            var all = Lines.Select(Parse).Where(f => f.Action != "WS_CONNECTED").ToList();
            var sessions = all.Where(f => f.Action == "START" && f.Payload.GetProperty("profileId").GetString() == profileId).Select(f => SessionOf(f.Payload)).ToList();
            var frames = all.Where(f => sessions.Contains(SessionOf(f.Payload))).ToList();
            // Returns once the count of END frames reaches raids, for example two for a player who
            // raided twice; after 20 s it throws.
            if (frames.Count(f => f.Action == "END") >= raids) return frames;
            if (DateTime.UtcNow > until) throw new TimeoutException($"no END for {profileId}; got {frames.Count} frames");
            Thread.Sleep(50);
        }
    }

    public static Frame Parse(string line)
    {
        var root = JsonDocument.Parse(line).RootElement;
        return root.ValueKind == JsonValueKind.String
            ? new Frame(root.GetString(), default)
            : new Frame(root.GetProperty("action").GetString(), JsonDocument.Parse(root.GetProperty("payload").GetString()).RootElement);
    }

    private static string SessionOf(JsonElement payload) =>
        (payload.ValueKind == JsonValueKind.Array ? payload[0] : payload).GetProperty("sessionId").GetString();

    public void Dispose() => _receiver.Dispose();
}
