// Stand-in for the raid review server's websocket endpoint: accepts websocket connections on
// 127.0.0.1:<port> and hands on every text frame as one JSON line (a frame that is JSON as it
// came, any other text as a JSON string, e.g. "WS_CONNECTED").
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace RaidReceiver;

public sealed class Receiver : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Action<string> _write;
    private readonly CancellationTokenSource _stop = new();

    public Receiver(int port, Action<string> write)
    {
        _write = write;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(AcceptLoop);
    }

    private async Task AcceptLoop()
    {
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            if (!context.Request.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                context.Response.Close();
                continue;
            }
            _ = Task.Run(() => Receive(context));
        }
    }

    private async Task Receive(HttpListenerContext context)
    {
        try
        {
            var ws = (await context.AcceptWebSocketAsync(null)).WebSocket;
            var buffer = new byte[64 * 1024];
            var message = new MemoryStream();
            while (ws.State == WebSocketState.Open && !_stop.IsCancellationRequested)
            {
                var result = await ws.ReceiveAsync(buffer, _stop.Token);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    break;
                }
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                Write(Encoding.UTF8.GetString(message.ToArray()));
                message.SetLength(0);
            }
        }
        catch (Exception) when (_stop.IsCancellationRequested) { }
        catch (Exception e) { Console.Error.WriteLine($"receiver: client gone ({e.Message})"); }
    }

    private void Write(string text)
    {
        string line;
        try { line = JsonDocument.Parse(text).RootElement.GetRawText(); }
        catch (JsonException) { line = JsonSerializer.Serialize(text); }
        lock (_write) _write(line);
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Close();
    }
}
