/*
 * Backs a shop purchase panel, turning the block, optional offer and purchase flags it receives
 * into lists and CSS strings for rendering. When the offer id changes, OnParametersSet resets the
 * tab flag and sets Count back to 1, using _shownOfferId to remember which offer that state
 * belongs to. Contents and GalleryImages read the current offer and fall back to an empty list or
 * the block's images. After each render a JavaScript carousel layout function is invoked.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using CydeLia.Server.Core.Models.Eft.Game;
using CydeLia.Server.Core.Services.Commerce;

namespace CydeLia.Server.Web.Pages.Shop.Components;

public partial class CatalogItemPurchasePanel : ComponentBase
{
    [Parameter, EditorRequired]
    public required ShopBlock Block { get; set; }

    [Parameter]
    public ShopOffer? Offer { get; set; }

    [Parameter]
    public ShopPrice? Price { get; set; }

    [Parameter]
    public string Token { get; set; }

    [Parameter]
    public string? Category { get; set; }

    [Parameter]
    public bool CanBuy { get; set; }

    [Parameter]
    public bool Purchased { get; set; }

    [Parameter]
    public HashSet<string>? PurchasedOffers { get; set; }

    [Parameter]
    public EventCallback<int> OnBuy { get; set; }

    private bool _linkedTab;

    /// <summary>
    /// Null when no offer is shown, so going from no offer to no offer never triggers a reset.
    /// </summary>
    private string? _shownOfferId;

    [Inject]
    private TarcoinStoreService TarcoinStoreService { get; set; } = null!;

    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    [CascadingParameter(Name = "ShopLanguage")]
    public string Language { get; set; } = "en";

    private int Count { get; set; } = 1;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs after every render, not only the first, since firstRender is never checked.
        await JS.InvokeVoidAsync("shopLayoutCarousels");
    }

    protected override void OnParametersSet()
    {
        // a different edition is showing -> back to its own contents, and the price asks for 1 again
        var offerId = Offer?.Id.ToString();
        if (offerId != _shownOfferId)
        {
            _shownOfferId = offerId;
            _linkedTab = false;
            Count = 1;
        }
    }

    // the "Edition contents": what the purchase actually includes
    private List<ShopRelatedOffer> Contents()
    {
        if (Offer is null || !Offer.ShowBundleComposition)
        {
            return [];
        }

        // Items without an OfferId are dropped, so an offer with three items of which two carry an
        // id lists two entries.
        return Offer.Items
            .Where(item => item.OfferId.HasValue)
            .Select(item => new ShopRelatedOffer
            {
                Id = item.OfferId!.Value,
                NameKey = item.NameKey,
                DescriptionKey = item.DescriptionKey,
                Images = item.Images,
            })
            .ToList();
    }

    private List<ShopDemonstrationItem> GalleryImages()
    {
        if (Offer is not null && Offer.DemonstrationItems.Count > 0)
        {
            return Offer.DemonstrationItems;
        }

        // A single fallback image serves as both the full view and the thumbnail.
        var image = Block.PurchasePopupImage ?? Block.Images.FirstOrDefault();
        if (image is not null)
        {
            return [new ShopDemonstrationItem { Url = image, ThumbUrl = image }];
        }

        return [];
    }

    private static string TabState(int count, bool active)
    {
        // An empty tab is hidden even when active: TabState(0, true) gives the hidden class, and
        // TabState(2, false) gives an empty string.
        if (count == 0)
        {
            return "s-tab-view__tab--hidden";
        }
        return active ? "s-tab-view__tab--active" : "";
    }

    // tint with the stock icons
    // https://developer.mozilla.org/en-US/docs/Web/CSS/Reference/Properties/mask-image
    // https://developer.mozilla.org/en-US/docs/Web/CSS/Reference/Properties/background-color
    private static string TintedIcon(string file, string colour = "rgb(176, 186, 193)")
    {
        // For "cart.svg" the icon is url(/files/shop/cart.svg), used as a mask so that
        // background-color becomes the visible tint.
        var icon = $"url(/files/shop/{file})";
        return $"-webkit-mask-image: {icon}; mask-image: {icon}; background-color: {colour};";
    }
}
