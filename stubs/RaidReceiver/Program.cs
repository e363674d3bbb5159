// Runs the raid review receiver stand-in: RaidReceiver [--port 7828] [--out frames.jsonl]
using RaidReceiver;

int port = 7828;
string outPath = null;
for (int i = 0; i < args.Length - 1; i++)
{
    if (args[i] == "--port") port = int.Parse(args[++i]);
    else if (args[i] == "--out") outPath = args[++i];
}

TextWriter output = outPath == null ? Console.Out : new StreamWriter(outPath, append: true) { AutoFlush = true };
using var receiver = new Receiver(port, line => { output.WriteLine(line); output.Flush(); });
receiver.Start();
Console.Error.WriteLine($"raid review receiver listening on ws://127.0.0.1:{port}/ (Ctrl+C to stop)");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
await stop.Task;
