/*
 * Exposes one HTTP route, /casino/sendmoney, which mails a stack of currency to the calling player
 * as a system message. The route table is built by a static method before any instance exists, so
 * the constructor stores itself in a static field, and the static handler reads the logger, save
 * server and mail service from there. A request passes its checks in order: request present,
 * profile id and positive amount, session matches profile, profile saved. Each failure returns a
 * JSON object with success false and an error text instead of throwing.
 */
using CydeLia.DI.Annotations;
using CydeLia.Server.Core.DI;
using CydeLia.Server.Core.Models.Common;
using CydeLia.Server.Core.Models.Eft.Profile;
using CydeLia.Server.Core.Models.Alderel.Dialog;
using CydeLia.Server.Core.Models.Utils;
using CydeLia.Server.Core.Servers;
using CydeLia.Server.Core.Services;
using CydeLia.Server.Core.Services.Commerce;
using CydeLia.Server.Core.Utils;
using CydeLia.Common.Models.Logging;
using Item = CydeLia.Server.Core.Models.Eft.Common.Tables.Item;
using Upd = CydeLia.Server.Core.Models.Eft.Common.Tables.Upd;
using System.Text.Json;

namespace CasinoAPI;

[Injectable(TypePriority = int.MaxValue)]
public class CasinoStaticRouter : StaticRouter
{
    /// <summary>
    /// Holds the most recently constructed router; while it is null the handler answers "Mod not
    /// initialized".
    /// </summary>
    private static CasinoStaticRouter? _instance;
    private readonly IAlderelLogger<CasinoStaticRouter> _logger;
    private readonly SaveServer _saveServer;
    private readonly MailSendService _mailSendService;
    private readonly JsonUtil _jsonUtil;
    
    public CasinoStaticRouter(
        JsonUtil jsonUtil,
        HttpResponseUtil httpResponseUtil,
        IAlderelLogger<CasinoStaticRouter> logger,
        SaveServer saveServer,
        MailSendService mailSendService) 
        : base(jsonUtil, GetCustomRoutes())
    {
        _jsonUtil = jsonUtil;
        _logger = logger;
        _saveServer = saveServer;
        _mailSendService = mailSendService;
        // Must be set before any request arrives, because the static handler has no other way to
        // reach the injected services.
        _instance = this;
        
        _logger.Success("[Casino API] Casino API mod loaded (ALDEREL 5.0 port)");
    }
    
    /// <summary>
    /// Static because it is evaluated as an argument to the base constructor, before this
    /// instance's fields are assigned.
    /// </summary>
    private static List<RouteAction> GetCustomRoutes() =>
    [
        new RouteAction<SendMoneyRequestData>(
            "/casino/sendmoney",
            async (url, info, sessionId, output, cancellationToken) =>
            {
                return await HandleSendMoney(url, info, sessionId);
            })
    ];
    
    private static async ValueTask<string> HandleSendMoney(string url, SendMoneyRequestData requestData, MongoId sessionId)
    {
        if (_instance == null)
        {
            return JsonSerializer.Serialize(new { success = false, error = "Mod not initialized" });
        }
        
        // Copied to a local so that the rest of the handler, including the catch block, uses one
        // instance even if the static field is replaced meanwhile.
        var instance = _instance;
        
        // Any exception raised below, for example while building a MongoId from the request
        // strings, is caught and returned as the error text.
        try
        {
            // Uses null-conditional access so that logging a null request cannot throw before the
            // null check below.
            instance._logger.Info($"[Casino API] Received sendmoney request: {requestData?.ProfileId}, Amount: {requestData?.Amount}");
            
            if (requestData == null)
            {
                instance._logger.Error("[Casino API] Request data is null");
                return JsonSerializer.Serialize(new { success = false, error = "Invalid request data" });
            }
            
            var profileId = requestData.ProfileId;
            var amount = requestData.Amount;
            var currency = requestData.Currency ?? "5449016a4bdc2d6f028b456f";  // RUB currency template
            
            // Rejects a null or empty profile id and any amount of zero or less; no upper bound is
            // applied here.
            if (string.IsNullOrEmpty(profileId) || amount <= 0)
            {
                instance._logger.Error("[Casino API] Missing profileId or invalid amount");
                return JsonSerializer.Serialize(new { success = false, error = "Missing profileId or amount" });
            }

            // Only the caller's own profile is paid: the session is the profile id of the player who asks
            if (sessionId != new MongoId(profileId))
            {
                instance._logger.Error($"[Casino API] Session {sessionId} may not send to profile {profileId}");
                return JsonSerializer.Serialize(new { success = false, error = "Profile does not match the session" });
            }
            
            instance._logger.Info($"[Casino API] Sending {amount} rubles via mail to profile {profileId}");
            
            // Check if profile exists
            var profile = instance._saveServer.GetProfile(new MongoId(profileId));
            // Checked before the item is built, so nothing is mailed to an id that has no saved
            // profile.
            if (profile == null)
            {
                instance._logger.Error($"[Casino API] Profile not found: {profileId}");
                return JsonSerializer.Serialize(new { success = false, error = "Profile not found" });
            }
            
            // Create the currency item - ensure proper initialization
            var currencyItem = new Item
            {
                Id = new MongoId(),
                Template = new MongoId(currency),
                Upd = new Upd
                {
                    StackObjectsCount = amount
                },
                ParentId = new MongoId().ToString(),  // Convert MongoId to string
                SlotId = "main"
            };
            
            // Send via mail system - parameters: mongoid, message, itemlist, timeToExpire, changedEvents
            var message = $"Your casino winnings of {amount:N0} rubles have been deposited. Congratulations!";
            
            // The whole amount goes out as a single stack: Amount 50000 gives one item with
            // StackObjectsCount 50000, and the N0 format in the text shows it with group
            // separators, such as "50,000" under an English culture.
            instance._mailSendService.SendSystemMessageToPlayer(
                new MongoId(profileId),        // sessionId
                message,                       // message text
                new() { currencyItem },      // items list
                604800,                        // timeToExpire (7 days in seconds)
                null                           // changedEvents
            );
            
            instance._logger.Success($"[Casino API] Successfully sent {amount} rubles via mail to profile {profileId}");
            
            // Failures also come back as an ordinary string response, so callers tell the outcomes
            // apart by the success flag.
            return JsonSerializer.Serialize(new { 
                success = true, 
                amount,
                profileId,
                method = "mail_system",
                message
            });
        }
        catch (Exception ex)
        {
            // The exception message is both logged and returned to the caller in the error field.
            instance._logger.Error($"[Casino API] Error sending money via mail: {ex.Message}");
            return JsonSerializer.Serialize(new { success = false, error = ex.Message });
        }
    }
}

// Request data class
public class SendMoneyRequestData : IRequestData
{
    /// <summary>
    /// Must be a string that MongoId accepts; it is compared with the session and used as the mail
    /// recipient.
    /// </summary>
    public string? ProfileId { get; set; }
    public int Amount { get; set; }
    /// <summary>
    /// Optional template id; when null, the handler falls back to its built-in default.
    /// </summary>
    public string? Currency { get; set; }
}
