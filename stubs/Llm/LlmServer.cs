// A stand-in for the messages endpoint of the LLM service that BotVoices' CloudReplyGenerator calls with the
// Anthropic client; the client is pointed here on loopback by the ANTHROPIC_BASE_URL environment variable.
// There is no language model behind it: the reply is put together from the prompt it gets (the bot's name
// and personality from the system prompt, who shouted and what from the user turn), cut to the asked word
// count. Called members only: POST /v1/messages (x-api-key required), answering one text block.
// Start: llm-server --host 127.0.0.1 --port 8179
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Stubs.Llm;

public static class LlmServer
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        string Arg(string name, string dflt) { int i = Array.IndexOf(args, name); return i >= 0 && i + 1 < args.Length ? args[i + 1] : dflt; }
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://{Arg("--host", "127.0.0.1")}:{Arg("--port", "8179")}");
        var app = builder.Build();
        int n = 0;
        app.MapPost("/v1/messages", async (HttpRequest r) =>
        {
            if (string.IsNullOrEmpty(r.Headers["x-api-key"]))
                return Results.Json(new { type = "error", error = new { type = "authentication_error", message = "x-api-key header is required" } }, statusCode: 401);
            using var doc = await JsonDocument.ParseAsync(r.Body);
            var q = doc.RootElement;
            var system = q.TryGetProperty("system", out var s) ? Text(s) : "";
            var user = q.GetProperty("messages").EnumerateArray().Where(m => m.GetProperty("role").GetString() == "user").Select(m => Text(m.GetProperty("content"))).LastOrDefault() ?? "";
            var reply = Reply(system, user);
            return Results.Json(new
            {
                id = "msg_stub_" + Interlocked.Increment(ref n), type = "message", role = "assistant",
                model = q.GetProperty("model").GetString(),
                content = new[] { new { type = "text", text = reply } },
                stop_reason = "end_turn", stop_sequence = (string)null,
                usage = new { input_tokens = (system.Length + user.Length) / 4, output_tokens = reply.Split(' ').Length }
            });
        });
        return app;
    }

    private static string Text(JsonElement e) => e.ValueKind == JsonValueKind.String ? e.GetString()
        : string.Join(" ", e.EnumerateArray().Where(b => b.TryGetProperty("text", out _)).Select(b => b.GetProperty("text").GetString()));

    /// <summary>A reply built from the prompt: the shout thrown back, then the bot's name and personality.</summary>
    private static string Reply(string system, string user)
    {
        string Find(string text, string pattern, string dflt) { var m = Regex.Match(text, pattern); return m.Success ? m.Groups[1].Value.Trim() : dflt; }
        var name = Find(system, @"You are ([^,]+),", "a bot");
        var style = Find(system, @"Personality: ([^.]*)\.", "");
        var maxWords = int.Parse(Find(system, @"at most (\d+) words", "18"));
        var speaker = Find(user, @"^(.+?) \(", "you");
        var said = Find(user, "They said: \"(.*)\"", null);
        var reply = said == null
            ? $"Speak up, {speaker}, {name} can't hear you."
            : $"You say {said.TrimEnd('.', '!', '?')}? Big words, {speaker}. I am {name}, {style}.";
        var words = reply.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return string.Join(' ', words.Take(maxWords));
    }
}
