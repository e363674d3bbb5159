using BotVoices.Shared;

namespace BotVoices.Server;

/// <summary>
/// Used when no LLM is available, so the mod still does something sensible.
///
/// A fixed pool of lines per persona, taken in rotation.
/// </summary>
public sealed class NotConfiguredGenerator : IReplyGenerator
{
    private readonly Func<BotVoicesConfig> _config;
    private int _n;

    public NotConfiguredGenerator(Func<BotVoicesConfig> config)
    {
        _config = config;
    }

    public string Name => "canned (no API key)";

    public Task<string> ReplyAsync(DialogueContext ctx, CancellationToken ct)
    {
        var dialogue = _config().Dialogue;
        if (ctx.Persona != null && dialogue.CannedReplies.TryGetValue(ctx.Persona, out var pool) && pool is { Count: > 0 })
        {
            return Task.FromResult(pool[Interlocked.Increment(ref _n) % pool.Count]);
        }

        return Task.FromResult(dialogue.NotConfiguredLine);
    }
}
