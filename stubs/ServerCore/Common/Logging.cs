// Stand-in for CydeLia.Common's logger (called members only): writes to the console.
using CydeLia.DI.Annotations;

namespace CydeLia.Common.Models.Logging;

public partial interface IAlderelLogger<T>
{
    void Success(string data);
    void Info(string data);
    void Warning(string data);
    void Error(string data, Exception? ex = null);
}

[Injectable]
public partial class AlderelLogger<T> : IAlderelLogger<T>
{
    private static readonly object Lock = new();

    public void Success(string data) => Write(ConsoleColor.Green, "SUCCESS", data);
    public void Info(string data) => Write(ConsoleColor.Gray, "INFO", data);
    public void Warning(string data) => Write(ConsoleColor.Yellow, "WARNING", data);
    public void Error(string data, Exception? ex = null) => Write(ConsoleColor.Red, "ERROR", ex == null ? data : data + Environment.NewLine + ex);

    private static void Write(ConsoleColor color, string level, string data)
    {
        lock (Lock)
        {
            var old = Console.ForegroundColor;
            Console.ForegroundColor = color;
            Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {level} {typeof(T).Name}: {data}");
            Console.ForegroundColor = old;
        }
    }
}
