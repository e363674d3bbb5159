namespace BotVoices.Server;

/// <summary>
/// Turns what a player shouted into what the bot says back.
/// </summary>
public interface IReplyGenerator
{
    string Name { get; }

    Task<string> ReplyAsync(DialogueContext ctx, CancellationToken ct);
}
