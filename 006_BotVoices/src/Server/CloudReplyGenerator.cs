/*
 * Produces a bot's spoken reply by sending the DialogueContext prompts to the Anthropic Messages
 * API, and falls back to NotConfiguredGenerator when ResolveKey finds no key. The key is looked up
 * again on every Name read and every ReplyAsync call. A key that is added or changed in the
 * config, the environment or the file therefore takes effect without a restart, and the cached
 * client is rebuilt whenever the resolved key differs from the one it was built with.
 */
using Anthropic;
using Anthropic.Core;
using Anthropic.Models.Beta.Messages;
using BotVoices.Shared;

namespace BotVoices.Server;

/// <summary>
/// Replies with Claude.
///
/// The key is resolved, in order: the config file, an environment variable,
/// then a one-line file in the mod folder. Without a key the canned lines are used.
/// </summary>
public sealed class CloudReplyGenerator : IReplyGenerator
{
    private readonly string _modDir;
    private readonly Func<BotVoicesConfig> _config;
    private readonly NotConfiguredGenerator _canned;
    private readonly Action<string> _warn;

    private AnthropicClient _client;
    private string _clientKey;
    /// <summary>
    /// Set on the first reply made without a key, so the missing-key warning is logged once per
    /// instance rather than on every shout.
    /// </summary>
    private bool _warnedNoKey;

    public CloudReplyGenerator(string modDir, Func<BotVoicesConfig> config, Action<string> warn)
    {
        _modDir = modDir;
        _config = config;
        _warn = warn;
        _canned = new NotConfiguredGenerator(_config);
    }

    public string Name => ResolveKey() != null ? $"claude ({_config().Dialogue.Llm.Model})" : "canned (no API key)";

    private string ResolveKey()
    {
        var llm = _config().Dialogue.Llm;
        if (!string.IsNullOrWhiteSpace(llm.ApiKey))
        {
            return llm.ApiKey.Trim();
        }

        if (!string.IsNullOrWhiteSpace(llm.ApiKeyEnv))
        {
            var fromEnv = Environment.GetEnvironmentVariable(llm.ApiKeyEnv);
            if (!string.IsNullOrWhiteSpace(fromEnv))
            {
                return fromEnv.Trim();
            }
        }

        // This is the last fallback: an IOException is swallowed, so an unreadable file counts as
        // no key, and a file holding only whitespace is ignored as well.
        var keyFile = Path.Combine(_modDir, "llm-key.txt");
        try
        {
            if (File.Exists(keyFile))
            {
                var text = File.ReadAllText(keyFile).Trim();
                if (text.Length > 0)
                {
                    return text;
                }
            }
        }
        catch (IOException)
        {
        }

        return null;
    }

    public async Task<string> ReplyAsync(DialogueContext ctx, CancellationToken ct)
    {
        var key = ResolveKey();
        if (key == null)
        {
            if (!_warnedNoKey)
            {
                _warnedNoKey = true;
                _warn("no LLM API key - bots will speak canned lines. Add one to the config, set " +
                      _config().Dialogue.Llm.ApiKeyEnv + ", or put it in " + Path.Combine(_modDir, "llm-key.txt"));
            }
            return await _canned.ReplyAsync(ctx, ct);
        }

        // One client is reused while the key stays the same, and a rotated key replaces it on the
        // next call.
        if (_client == null || _clientKey != key)
        {
            _client = new AnthropicClient(new ClientOptions { ApiKey = key });
            _clientKey = key;
        }

        var llm = _config().Dialogue.Llm;

        var request = new MessageCreateParams
        {
            Model = llm.Model,
            MaxTokens = llm.MaxTokens,
            System = ctx.SystemPrompt(),
            Messages = [new() { Role = Role.User, Content = ctx.UserPrompt() }],
        };

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The request is cancelled after TimeoutMs milliseconds or when the caller's token fires,
        // whichever comes first.
        cts.CancelAfter(llm.TimeoutMs);

        var message = await _client.Beta.Messages.Create(request, cts.Token);

        // Only text blocks are kept, joined with single spaces, and a reply with no text blocks
        // yields an empty string.
        var blocks = message.Content.Select(b => b.Value);
        return string.Join(" ", blocks.OfType<BetaTextBlock>().Select(t => t.Text));
    }
}
