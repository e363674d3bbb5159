// Stand-in for CydeLia.Server.Core's in-game Tarcoin store (called members only): the catalog (menu
// tree, pages of blocks, offers, prices, texts) comes from database/shop.json; each profile's balance
// and purchases are kept in the profile.
using System.Text.Json;
using System.Text.Json.Serialization;
using CydeLia.DI.Annotations;
using CydeLia.Server.Core.DI;
using CydeLia.Server.Core.Models.Common;
using CydeLia.Server.Core.Routers;
using CydeLia.Server.Core.Models.Eft.Game;
using CydeLia.Server.Core.Models.Eft.Profile;
using CydeLia.Server.Core.Servers;
using CydeLia.Server.Core.Utils;
using CydeLia.Server.StandIn;

namespace CydeLia.Server.Core.Models.Eft.Game
{
    public partial class ShopMenuItem
    {
        public MongoId Id { get; set; }
        public string? ParentId { get; set; }
        public MongoId? PageId { get; set; }
        public string NameKey { get; set; } = string.Empty;
        public string? IconUrl { get; set; }
        public string? SelectedIconUrl { get; set; }
        public string? SoundTheme { get; set; }
        public List<string> Labels { get; set; } = [];
    }

    public partial class ShopPage
    {
        public List<ShopBlock> Blocks { get; set; } = [];
    }

    public partial class ShopBlock
    {
        public MongoId OfferId { get; set; }
        public string NameKey { get; set; } = string.Empty;
        public string? SubtitleKey { get; set; }
        public string? AdditionalSubtitleKey { get; set; }
        public string? AdditionalSubtitleLabelKey { get; set; }
        public bool Countable { get; set; }
        public int ItemsCount { get; set; } = 1;
        public List<string> Images { get; set; } = [];
        public string? PurchasePopupImage { get; set; }
        public List<string> Tags { get; set; } = [];

        /// <summary>"TC" for Tarcoins; an offer sold another way shows its price caption.</summary>
        public string Currency { get; set; } = "TC";

        /// <summary>"rows:columns" on the mosaic grid.</summary>
        public string? AspectRatio { get; set; }
        public ShopBlockPosition Position { get; set; } = new();
    }

    public partial class ShopBlockPosition
    {
        public int X { get; set; }
        public int Y { get; set; }
    }

    public partial class ShopOffer
    {
        public MongoId Id { get; set; }
        public string? DescriptionKey { get; set; }
        public bool ShowBundleComposition { get; set; }
        public bool ShowRelatedOffers { get; set; }
        public List<ShopOfferItem> Items { get; set; } = [];
        public List<ShopDemonstrationItem> DemonstrationItems { get; set; } = [];
        public List<ShopRelatedOffer> RelatedOffers { get; set; } = [];
    }

    public partial class ShopOfferItem
    {
        public MongoId? OfferId { get; set; }
        public string NameKey { get; set; } = string.Empty;
        public string? DescriptionKey { get; set; }
        public List<ShopDemonstrationItem> Images { get; set; } = [];
    }

    public partial class ShopRelatedOffer
    {
        public MongoId Id { get; set; }
        public string NameKey { get; set; } = string.Empty;
        public string? DescriptionKey { get; set; }
        public List<ShopDemonstrationItem> Images { get; set; } = [];
    }

    public partial class ShopDemonstrationItem
    {
        /// <summary>"Image", "Video" or "Sound".</summary>
        public string Type { get; set; } = "Image";
        public string? Url { get; set; }
        public string? ImageUrl { get; set; }
        public string? ThumbUrl { get; set; }
        public string? Sound { get; set; }
    }

    public partial class ShopPrice
    {
        public MongoId Id { get; set; }
        public int Amount { get; set; }
        public int AmountWithDiscount { get; set; }
    }

    public enum ShopPurchaseOutcome
    {
        Accepted,
        UnknownProfile,
        UnknownOffer,
        AlreadyOwned,
        NotEnoughFunds
    }

    public static partial class ShopPurchaseOutcomeExtensions
    {
        /// <summary>The notification texts' key: common.notification.&lt;key&gt;.summary/detail.</summary>
        public static string NotificationKey(this ShopPurchaseOutcome outcome) => outcome switch
        {
            ShopPurchaseOutcome.Accepted => "purchaseAccepted",
            ShopPurchaseOutcome.UnknownProfile => "unknownProfile",
            ShopPurchaseOutcome.UnknownOffer => "unknownOffer",
            ShopPurchaseOutcome.AlreadyOwned => "alreadyOwned",
            _ => "notEnoughFunds"
        };
    }

    public partial class ShopPurchaseReceipt
    {
        public ShopPurchaseOutcome Outcome { get; set; }
        public string TransactionId { get; set; } = string.Empty;
    }

    /// <summary>The catalog file.</summary>
    public partial class ShopCatalog
    {
        public int StartingBalance { get; set; }
        public List<ShopMenuItem> Menu { get; set; } = [];
        public Dictionary<string, ShopPage> Pages { get; set; } = [];
        public Dictionary<string, ShopOffer> Offers { get; set; } = [];
        public List<ShopPrice> Prices { get; set; } = [];

        /// <summary>Language → text key → text.</summary>
        public Dictionary<string, Dictionary<string, string>> Locales { get; set; } = [];
    }
}

namespace CydeLia.Server.Core.Models.Eft.Profile
{
    public partial class AlderelData
    {
        public int? TarcoinBalance { get; set; }
        public List<string>? PurchasedOffers { get; set; }
    }
}

namespace CydeLia.Server.Core.Services.Commerce
{
    [Injectable]
    public partial class TarcoinStoreService(ServerSettings settings, JsonUtil jsonUtil, SaveServer saveServer)
    {
        private readonly SemaphoreSlim _purchaseLock = new(1, 1);
        private ShopCatalog? _catalog;

        private ShopCatalog Catalog => _catalog ??= LoadCatalog();

        public int GetBalance(MongoId sessionId)
        {
            var data = saveServer.GetProfile(sessionId)?.AlderelData;
            return data?.TarcoinBalance ?? (saveServer.GetProfile(sessionId) == null ? 0 : Catalog.StartingBalance);
        }

        public HashSet<string> GetPurchasedOffers(MongoId sessionId) =>
            [.. saveServer.GetProfile(sessionId)?.AlderelData?.PurchasedOffers ?? []];

        public List<ShopMenuItem> GetMenu() => Catalog.Menu;

        public ShopPage? GetPage(string pageId) => Catalog.Pages.GetValueOrDefault(pageId);

        public IEnumerable<ShopPrice> GetPrices(IEnumerable<string> offerIds) =>
            offerIds.Select(id => Catalog.Prices.FirstOrDefault(price => price.Id.ToString() == id)).OfType<ShopPrice>();

        public ShopOffer? GetOffer(string offerId) => Catalog.Offers.GetValueOrDefault(offerId);

        /// <summary>The text of a key in the language, else in English, else the key itself.</summary>
        public string Localise(string? key, string language)
        {
            if (string.IsNullOrEmpty(key))
            {
                return string.Empty;
            }

            return Catalog.Locales.GetValueOrDefault(language)?.GetValueOrDefault(key)
                   ?? Catalog.Locales.GetValueOrDefault("en")?.GetValueOrDefault(key)
                   ?? key;
        }

        /// <summary>Takes the price of count offers from the balance and records the purchase, unless it can't.</summary>
        public async Task<ShopPurchaseReceipt> TryPurchaseAsync(MongoId sessionId, string offerId, int count)
        {
            await _purchaseLock.WaitAsync();
            try
            {
                var profile = saveServer.GetProfile(sessionId);
                if (profile == null)
                {
                    return new ShopPurchaseReceipt { Outcome = ShopPurchaseOutcome.UnknownProfile };
                }

                var block = Catalog.Pages.Values.SelectMany(page => page.Blocks).FirstOrDefault(b => b.OfferId.ToString() == offerId);
                var price = GetPrices([offerId]).FirstOrDefault();
                if (block == null || price == null)
                {
                    return new ShopPurchaseReceipt { Outcome = ShopPurchaseOutcome.UnknownOffer };
                }

                var purchased = GetPurchasedOffers(sessionId);
                if (!block.Countable && purchased.Contains(offerId))
                {
                    return new ShopPurchaseReceipt { Outcome = ShopPurchaseOutcome.AlreadyOwned };
                }

                var quantity = block.Countable ? Math.Max(1, count) : 1;
                var balance = GetBalance(sessionId);
                var cost = price.AmountWithDiscount * quantity;
                if (cost > balance)
                {
                    return new ShopPurchaseReceipt { Outcome = ShopPurchaseOutcome.NotEnoughFunds };
                }

                profile.AlderelData ??= new AlderelData();
                profile.AlderelData.TarcoinBalance = balance - cost;
                profile.AlderelData.PurchasedOffers = [.. purchased.Append(offerId).Distinct()];
                await saveServer.SaveProfileAsync(sessionId);
                return new ShopPurchaseReceipt { Outcome = ShopPurchaseOutcome.Accepted, TransactionId = new MongoId().ToString() };
            }
            finally
            {
                _purchaseLock.Release();
            }
        }

        private ShopCatalog LoadCatalog()
        {
            var path = new[] { settings.DataDirectory, AppContext.BaseDirectory }
                .Select(dir => Path.Combine(dir, "database", "shop.json"))
                .FirstOrDefault(File.Exists);
            return (path == null ? null : jsonUtil.Deserialize<ShopCatalog>(File.ReadAllText(path))) ?? new ShopCatalog();
        }
    }

    /// <summary>Serves the shop's media (files/shop/ of the data folder, else beside the server) under /files/shop/.</summary>
    [Injectable(TypePriority = 1)]
    public partial class ShopFilesLoad(ServerSettings settings, ImageRouter imageRouter) : IOnLoad
    {
        public Task OnLoadAsync(CancellationToken cancellationToken)
        {
            foreach (var dir in new[] { AppContext.BaseDirectory, settings.DataDirectory }.Select(dir => Path.Combine(dir, "files", "shop")).Where(Directory.Exists))
            {
                foreach (var file in Directory.GetFiles(dir))
                {
                    imageRouter.AddRoute("/files/shop/" + Path.GetFileNameWithoutExtension(file), file);
                }
            }

            return Task.CompletedTask;
        }
    }
}
