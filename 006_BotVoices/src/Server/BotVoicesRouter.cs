/*
 * Exposes six routes that turn client requests into calls on the service held by the injected
 * host, with results serialized using the service's wire options. Config, status and reload take
 * no body. The line route reads typed fields directly, while talk and dialogue/audio unwrap a JSON
 * string nested in the body and deserialize it with the read options.
 */
using System.Text.Json;
using System.Threading.Tasks;
using BotVoices.Shared;
using CydeLia.DI.Annotations;
using CydeLia.Server.Core.DI;
using CydeLia.Server.Core.Models.Common;
using CydeLia.Server.Core.Models.Eft.Common;
using CydeLia.Server.Core.Utils;

namespace BotVoices.Server;

// The client-facing routes: POST bodies arrive as JSON strings, answers are returned as JSON.
[Injectable(TypePriority = 400010)]
public sealed class BotVoicesRouter : StaticRouter
{
    /// <summary>
    /// Each handler reads host.Service when a request runs, not when the router is built. A null
    /// body on the line route gives null voice and text and variant 0.
    /// </summary>
    public BotVoicesRouter(JsonUtil jsonUtil, BotVoicesHost host) : base(jsonUtil,
    [
        new RouteAction<EmptyRequestData>("/botvoices/config",
            (url, info, sessionId, output, ct) => new ValueTask<string>(host.Service.ClientConfigJson)),

        new RouteAction<LineRequestData>("/botvoices/line",
            async (url, info, sessionId, output, ct) => JsonSerializer.Serialize(
                await host.Service.GetLineAsync(new LineRequest
                {
                    Voice = info?.Voice,
                    Text = info?.Text,
                    Variant = info?.Variant ?? 0
                }, ct), BotVoicesService.WireOptions)),

        new RouteAction<PayloadRequestData>("/botvoices/talk",
            async (url, info, sessionId, output, ct) =>
            {
                // A missing Json string becomes "{}", which deserializes to a TalkRequest with
                // default values; malformed JSON still throws JsonException.
                var request = JsonSerializer.Deserialize<TalkRequest>(info?.Json ?? "{}", BotVoicesService.ReadOptions);
                return JsonSerializer.Serialize(await host.Service.TalkAsync(request, ct), BotVoicesService.WireOptions);
            }),

        new RouteAction<PayloadRequestData>("/botvoices/dialogue/audio",
            async (url, info, sessionId, output, ct) =>
            {
                var request = JsonSerializer.Deserialize<DialogueAudioRequest>(info?.Json ?? "{}", BotVoicesService.ReadOptions);
                // A body of "null" deserializes to null, so request?.LineId passes a null id on.
                return JsonSerializer.Serialize(await host.Service.DialogueAudioAsync(request?.LineId, ct), BotVoicesService.WireOptions);
            }),

        new RouteAction<EmptyRequestData>("/botvoices/status",
            (url, info, sessionId, output, ct) => new ValueTask<string>(
                JsonSerializer.Serialize(host.Service.Status(), BotVoicesService.WireOptions))),

        new RouteAction<EmptyRequestData>("/botvoices/reload",
            (url, info, sessionId, output, ct) =>
            {
                // Reload runs synchronously, so the fixed ok reply is sent only after it returns
                // without throwing.
                host.Service.Reload();
                return new ValueTask<string>("{\"status\":\"ok\"}");
            })
    ])
    {
    }
}
