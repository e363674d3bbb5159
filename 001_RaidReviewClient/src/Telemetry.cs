/*
 * Serializes each recorded event into a JSON envelope of an action name plus a payload string,
 * queues it, and lets one background loop drain the queue over a WebSocket. Send can be called
 * from any thread. The loop connects, announces itself with WS_CONNECTED, then forwards queued
 * text in order, retrying the connection every five seconds. Per-action counts and the connection
 * flag feed the periodic log line.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Logging;

namespace RaidReviewClient;

// Sends every event to the recording sidecar over WebSocket. The socket is
// opened when the sender starts and reopened if it drops; while the sidecar is
// not up, events wait in the queue and are counted.
internal static class Telemetry
{
    /// <summary>
    /// Serialized envelopes, oldest first; they survive disconnects and are sent after the next
    /// successful connect.
    /// </summary>
    static readonly ConcurrentQueue<string> Queue = new();
    static readonly SemaphoreSlim Signal = new(0);
    static Uri _uri;
    internal static readonly ConcurrentDictionary<string, long> Counts = new();
    internal static volatile bool Connected;
    internal static long Sent;

    /// <summary>
    /// Keys are sorted, so counts LOOT 3 and POSITION 120 give "LOOT=3 POSITION=120".
    /// </summary>
    internal static string CountSummary() => string.Join(" ",
        Counts.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key}={kv.Value}"));

    internal static void Start(string url)
    {
        _uri = new Uri(url);
        _ = Task.Run(RunAsync);
    }

    internal static void Send(string action, object payload)
    {
        if (!RaidReviewPlugin.EnableRecording.Value) return;

        Counts.AddOrUpdate(action, 1, (_, v) => v + 1);

        // The payload is serialized by its runtime type and nested as a string, so the receiver
        // parses two JSON layers.
        var envelope = new
        {
            action,
            payload = JsonSerializer.Serialize(payload, payload.GetType())
        };

        Queue.Enqueue(JsonSerializer.Serialize(envelope));
        Signal.Release();
    }

    static async Task RunAsync()
    {
        bool warned = false;
        while (true)
        {
            using ClientWebSocket ws = new();
            try
            {
                await ws.ConnectAsync(_uri, CancellationToken.None);
                Connected = true;
                warned = false;
                RaidReviewPlugin.Logger.LogInfo($"[RAID-REVIEW] WebSocket connected to {_uri}");

                await SendText(ws, "WS_CONNECTED");

                while (ws.State == WebSocketState.Open)
                {
                    // Each Send releases once, so the count can run ahead of the queue and extra
                    // wakeups find it empty; the ten-second timeout makes the loop recheck the
                    // socket state even without traffic.
                    await Signal.WaitAsync(TimeSpan.FromSeconds(10));
                    // Peek before dequeue: if SendText throws, the message stays at the head and
                    // is resent after reconnecting.
                    while (Queue.TryPeek(out var text))
                    {
                        await SendText(ws, text);
                        Queue.TryDequeue(out _);
                        Interlocked.Increment(ref Sent);
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs only the first failure of an outage; a successful connect resets the flag.
                if (!warned)
                {
                    warned = true;
                    RaidReviewPlugin.Logger.LogWarning($"[RAID-REVIEW] WebSocket {_uri} unavailable ({ex.Message}); retrying every 5 s");
                }
            }

            Connected = false;
            await Task.Delay(5000);
        }
    }

    static Task SendText(ClientWebSocket ws, string text) =>
        ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None);
}
