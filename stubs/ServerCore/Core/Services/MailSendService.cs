// Stand-in for CydeLia.Server.Core's MailSendService (called members only): puts a system
// message, with its items, into the profile's mail and saves the profile.
using CydeLia.Common.Models.Logging;
using CydeLia.DI.Annotations;
using CydeLia.Server.Core.Models.Alderel.Dialog;
using CydeLia.Server.Core.Models.Common;
using CydeLia.Server.Core.Models.Eft.Common.Tables;
using CydeLia.Server.Core.Models.Eft.Profile;
using CydeLia.Server.Core.Servers;
using CydeLia.Server.Core.Utils;

namespace CydeLia.Server.Core.Services
{
    [Injectable]
    public partial class MailSendService(SaveServer saveServer, TimeUtil timeUtil, IAlderelLogger<MailSendService> logger)
    {
        /// <summary>The sender id of system messages.</summary>
        public static readonly MongoId SystemSenderId = new("000000000000000000000001");

        public void SendSystemMessageToPlayer(MongoId sessionId, string message, List<Item>? items = null,
            long? maxStorageTimeSeconds = null, List<object>? profileChangeEvents = null)
        {
            var profile = saveServer.GetProfile(sessionId);
            if (profile == null)
            {
                logger.Error($"Mail not sent: profile {sessionId} not found");
                return;
            }

            profile.DialogueRecords ??= [];
            if (!profile.DialogueRecords.TryGetValue(SystemSenderId, out var dialogue))
            {
                profile.DialogueRecords[SystemSenderId] = dialogue = new Dialogue { Id = SystemSenderId, Type = MessageType.SystemMessage };
            }

            var mail = new Message
            {
                Id = new MongoId(),
                UserId = SystemSenderId,
                MessageType = MessageType.SystemMessage,
                DateTime = timeUtil.GetTimeStamp(),
                Text = message
            };

            if (items is { Count: > 0 })
            {
                // Root items (whose parent is not among the items) go into the message's own stash.
                var stash = new MongoId();
                var ids = items.Select(i => i.Id.ToString()).ToHashSet();
                foreach (var item in items.Where(i => i.ParentId == null || !ids.Contains(i.ParentId)))
                {
                    item.ParentId = stash.ToString();
                    item.SlotId = "main";
                }

                mail.Items = new MessageItems { Stash = stash, Data = items };
                mail.HasRewards = true;
                mail.MaxStorageTime = maxStorageTimeSeconds;
            }

            dialogue.Messages.Add(mail);
            saveServer.SaveProfileAsync(sessionId).GetAwaiter().GetResult();
        }
    }
}

namespace CydeLia.Server.Core.Services.Commerce
{
    /// <summary>The Tarcoin shop (its members are written with the web UI's stand-in parts, under Web/).</summary>
    public partial class TarcoinStoreService;
}
