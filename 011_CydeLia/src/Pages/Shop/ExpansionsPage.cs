/*
 * Renders a store page for one session token: a header with the balance, a category rail, and
 * either a mosaic of offer blocks for the selected menu page or a single offer's purchase panel
 * when the route carries an offer id. OnParametersSet loads the session's balance and purchased
 * offers from the token, the language from the "code" query, and the menu. It picks a first
 * category from the "pageId" query or the first usable root, then resolves any offer named in the
 * route. A purchase runs through a confirmation overlay whose phase moves from Confirm to Transfer
 * to Reveal to Accepted and back to Confirm. Child components and JavaScript callbacks drive each
 * step, and a flow counter stops a late timer from closing a newer purchase.
 */
using System.IO;
using System.Web;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using CydeLia.Server.Core.Models.Common;
using CydeLia.Server.Core.Models.Eft.Game;
using CydeLia.Server.Core.Services.Commerce;
using CydeLia.Server.Web.Layout;
using CydeLia.Server.Web.Pages.Shop.Components;

namespace CydeLia.Server.Web.Pages.Shop;

[Layout(typeof(EmptyLayout))]
[Route("/shop/{Token}")]
[Route("/shop/{Token}/catalog-item/{OfferId}")]
public class ExpansionsPage : ComponentBase
{
    /// <summary>
    /// Set only when the route token is not blank; CanAfford and BuyAsync check IsEmpty before any
    /// purchase path.
    /// </summary>
    private MongoId _sessionId;
    private int _balance;
    /// <summary>
    /// Taken from the "code" query string and defaults to "en"; it is cascaded to children as
    /// "ShopLanguage" and carried into every catalog link.
    /// </summary>
    private string _language = "en";
    /// <summary>
    /// Offer ids as strings, so lookups compare against OfferId.ToString().
    /// </summary>
    private HashSet<string> _purchased = new();
    private List<ShopMenuItem> _menu = [];
    private ShopMenuItem? _selected;
    /// <summary>
    /// Root menu item whose children are passed to the rail as the open branch; for a child
    /// category this is its parent.
    /// </summary>
    private ShopMenuItem? _openRoot;
    private List<ShopBlock> _blocks = [];
    /// <summary>
    /// Keyed by each price's Id string, covering only the offers on the currently shown blocks.
    /// </summary>
    private Dictionary<string, ShopPrice> _prices = new();
    /// <summary>
    /// While non-null, the purchase confirmation overlay is rendered over the page.
    /// </summary>
    private ShopBlock? _confirming;
    private PurchasePhase _phase;
    private ShopPurchaseReceipt? _receipt;
    /// <summary>
    /// Bumped when a purchase starts and when a flow completes, so a delayed completion holding an
    /// older value does nothing.
    /// </summary>
    private int _purchaseFlow;
    private ShopPrice? _confirmPrice;
    /// <summary>
    /// Always 1 for blocks that are not Countable; see Confirm.
    /// </summary>
    private int _confirmCount = 1;
    /// <summary>
    /// Route-driven state for the single-offer view; _openBlock being non-null switches the body
    /// from mosaic to purchase panel.
    /// </summary>
    private ShopBlock? _openBlock;
    private ShopOffer? _openOffer;
    private ShopPrice? _openPrice;

    /// <summary>
    /// Ticks of the assembly file's last write time, computed once per process and appended as
    /// "?v=" to asset URLs so cached CSS and script are refetched whenever that file changes.
    /// </summary>
    private static readonly string AssetVersion = File.GetLastWriteTimeUtc(typeof(ExpansionsPage).Assembly.Location).Ticks.ToString();

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Head content adds both stylesheets and the deferred shop script, each carrying the asset
        // version.
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Web.HeadContent>(0);
        __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenElement(2, "link");
            __builder2.AddAttribute(3, "rel", "stylesheet");
            __builder2.AddAttribute(4, "href", "/CydeLia.Server.Web/css/expansions-shop.css?v=" + AssetVersion);
            __builder2.AddAttribute(5, "b-312weuew2y");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(6, "\n    ");
            __builder2.OpenElement(7, "link");
            __builder2.AddAttribute(8, "rel", "stylesheet");
            __builder2.AddAttribute(9, "href", "/CydeLia.Server.Web/css/expansions-shop-host.css?v=" + AssetVersion);
            __builder2.AddAttribute(10, "b-312weuew2y");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(11, "\n    ");
            __builder2.OpenElement(12, "script");
            __builder2.AddAttribute(13, "src", "/CydeLia.Server.Web/js/expansions-shop.js?v=" + AssetVersion);
            __builder2.AddAttribute(14, "defer");
            __builder2.AddAttribute(15, "b-312weuew2y");
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(16, "\n\n");
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(17);
        __builder.AddAttribute(18, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.AddContent(19, "Expansion Hub");
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(20, "\n\n");
        // Every child below receives the current language through this cascading value named
        // "ShopLanguage".
        __builder.OpenComponent<Microsoft.AspNetCore.Components.CascadingValue<string>>(21);
        __builder.AddComponentParameter(22, "Name", "ShopLanguage");
        __builder.AddComponentParameter(23, "Value", _language);
        __builder.AddComponentParameter(24, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenElement(25, "div");
            __builder2.AddAttribute(26, "class", "shop-page");
            __builder2.AddAttribute(27, "b-312weuew2y");
            __builder2.OpenElement(28, "div");
            __builder2.AddAttribute(29, "class", "app-bg w-screen");
            __builder2.AddAttribute(30, "b-312weuew2y");
            __builder2.AddMarkupContent(31, "<div class=\"parallax-wrapper\" b-312weuew2y><div class=\"texture parallax-background\" style=\"background-image: url(/files/shop/ExpansionsHub_Background_Paralax_Store.jpg); background-size: contain; background-position: center center; background-repeat: no-repeat; width: calc(150px + 100vw); left: -75px;\" b-312weuew2y></div></div>\n\n        ");
            __builder2.OpenElement(32, "div");
            __builder2.AddAttribute(33, "class", "loader-container");
            __builder2.AddAttribute(34, "b-312weuew2y");
            __builder2.OpenElement(35, "div");
            __builder2.AddAttribute(36, "class", "main-layout");
            __builder2.AddAttribute(37, "b-312weuew2y");
            __builder2.OpenComponent<ShopHeader>(38);
            __builder2.AddComponentParameter(39, "Balance", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(_balance));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(40, "\n                <div class=\"main-layout__global-header__border\" b-312weuew2y></div>\n\n                ");
            __builder2.OpenElement(41, "div");
            __builder2.AddAttribute(42, "class", "main-layout__body");
            __builder2.AddAttribute(43, "b-312weuew2y");
            __builder2.OpenElement(44, "div");
            __builder2.AddAttribute(45, "class", "catalog-shell main-layout__section-host");
            __builder2.AddAttribute(46, "b-312weuew2y");
            __builder2.OpenComponent<CategoryTree>(47);
            __builder2.AddComponentParameter(48, "Menu", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<List<ShopMenuItem>>(_menu));
            __builder2.AddComponentParameter(49, "Selected", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ShopMenuItem?>(_selected));
            // The branch list is recomputed on every render from _openRoot, so changing the root
            // alone updates the rail.
            __builder2.AddComponentParameter(50, "Children", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<List<ShopMenuItem>>(OpenBranch()));
            __builder2.AddComponentParameter(51, "OnSelectRoot", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<ShopMenuItem>>(EventCallback.Factory.Create<ShopMenuItem>(this, SelectRootFromRail)));
            __builder2.AddComponentParameter(52, "OnSelect", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<ShopMenuItem>>(EventCallback.Factory.Create<ShopMenuItem>(this, SelectFromRail)));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(53, "\n\n                        ");
            __builder2.OpenComponent<ShopPageHost>(54);
            __builder2.AddAttribute(55, "HeaderContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.OpenComponent<ShopCategoryBar>(56);
                __builder3.AddComponentParameter(57, "Parent", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string?>(BreadcrumbParent()));
                __builder3.AddComponentParameter(58, "Title", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(BreadcrumbTitle()));
                // A back link exists only in the single-offer view and returns to the catalog
                // route with the language kept.
                __builder3.AddComponentParameter(59, "BackUrl", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string?>(_openBlock is not null ? "/shop/" + Token + "?code=" + _language : null));
                __builder3.CloseComponent();
            }));
            __builder2.AddAttribute(60, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                // With an offer open from the route the purchase panel replaces the mosaic;
                // otherwise the mosaic of the selected page is shown.
                if (_openBlock is not null)
                {
                    __builder3.OpenComponent<CatalogItemPurchasePanel>(61);
                    __builder3.AddComponentParameter(62, "Block", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ShopBlock?>(_openBlock));
                    __builder3.AddComponentParameter(63, "Offer", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ShopOffer?>(_openOffer));
                    __builder3.AddComponentParameter(64, "Price", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ShopPrice?>(_openPrice));
                    __builder3.AddComponentParameter(65, "Token", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string?>(Token));
                    __builder3.AddComponentParameter(66, "Category", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(TarcoinStoreService.Localise(_selected?.NameKey, _language)));
                    // Affordability here is checked for one unit only, whatever count the panel
                    // later asks for.
                    __builder3.AddComponentParameter(67, "CanBuy", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(CanAfford(_openPrice, 1)));
                    // Only non-countable offers count as already owned; countable offers stay
                    // buyable after a purchase.
                    __builder3.AddComponentParameter(68, "Purchased", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_openBlock is not null && !_openBlock.Countable && _purchased.Contains(_openBlock.OfferId.ToString())));
                    __builder3.AddComponentParameter(69, "PurchasedOffers", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<HashSet<string>>(_purchased));
                    // The panel supplies a count, which Confirm clamps to 1 for non-countable
                    // blocks.
                    __builder3.AddComponentParameter(70, "OnBuy", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<int>>(EventCallback.Factory.Create<int>(this, count => Confirm(_openBlock!.OfferId.ToString(), count))));
                    __builder3.CloseComponent();
                }
                else
                {
                    __builder3.OpenComponent<ShopMosaic>(71);
                    __builder3.AddComponentParameter(72, "Blocks", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<List<ShopBlock>>(_blocks));
                    __builder3.AddComponentParameter(73, "Prices", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Dictionary<string, ShopPrice>>(_prices));
                    __builder3.AddComponentParameter(74, "Token", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string?>(Token));
                    __builder3.AddComponentParameter(75, "Balance", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(_balance));
                    __builder3.AddComponentParameter(76, "PurchasedOffers", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<HashSet<string>>(_purchased));
                    __builder3.AddComponentParameter(77, "OnBuy", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<string>>(EventCallback.Factory.Create<string>(this, offerId => Confirm(offerId, 1))));
                    // Keying by the selected category id makes the mosaic a fresh component when
                    // the category changes instead of reusing the old instance.
                    __builder3.SetKey(_selected?.Id);
                    __builder3.CloseComponent();
                }
            }));
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(78, "\n\n        <div class=\"app-glow-overlay\" b-312weuew2y></div>");
            __builder2.CloseElement();
            if (_confirming is not null)
            {
                __builder2.OpenComponent<PurchaseConfirmation>(79);
                __builder2.AddComponentParameter(80, "Block", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ShopBlock?>(_confirming));
                __builder2.AddComponentParameter(81, "Price", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ShopPrice?>(_confirmPrice));
                __builder2.AddComponentParameter(82, "Count", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(_confirmCount));
                __builder2.AddComponentParameter(83, "CanBuy", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(CanAfford(_confirmPrice, _confirmCount)));
                __builder2.AddComponentParameter(84, "Phase", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<PurchasePhase>(_phase));
                __builder2.AddComponentParameter(85, "OnConfirm", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<string>>(EventCallback.Factory.Create<string>(this, BuyAsync)));
                // Cancelling only clears _confirming and leaves _phase unchanged.
                __builder2.AddComponentParameter(86, "OnCancel", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback>(EventCallback.Factory.Create(this, () => { _confirming = null; })));
                // The overlay reports animation milestones; StartReveal and the Accepted phase
                // advance the flow, and OnAccepted finishes it.
                __builder2.AddComponentParameter(87, "OnCountdownComplete", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback>(EventCallback.Factory.Create(this, StartReveal)));
                __builder2.AddComponentParameter(88, "OnWipeEnd", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback>(EventCallback.Factory.Create(this, () => SetPurchasePhase(PurchasePhase.Accepted))));
                __builder2.AddComponentParameter(89, "OnAccepted", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback>(EventCallback.Factory.Create(this, CompletePurchaseFlow)));
                __builder2.CloseComponent();
            }
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
    }

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private TarcoinStoreService TarcoinStoreService { get; set; } = default!;

    [Parameter]
    public string? Token { get; set; }

    [Parameter]
    public string? OfferId { get; set; }

    protected override void OnParametersSet()
    {
        // A blank token leaves session id, balance and purchased set as they were.
        if (!string.IsNullOrWhiteSpace(Token))
        {
            _sessionId = new MongoId(Token);
            _balance = TarcoinStoreService.GetBalance(_sessionId);
            _purchased = TarcoinStoreService.GetPurchasedOffers(_sessionId);
        }

        // Language and page come from the query string of the current URI, not from route
        // parameters.
        var query = HttpUtility.ParseQueryString(new Uri(Navigation.Uri).Query);
        var code = query["code"];
        _language = string.IsNullOrWhiteSpace(code) ? "en" : code;
        _menu = TarcoinStoreService.GetMenu();
        // The starting category is chosen only once; later parameter updates, such as moving to
        // the catalog-item route, keep the current selection.
        if (_selected is null)
        {
            var pageId = query["pageId"];
            var target = string.IsNullOrWhiteSpace(pageId) ? null : _menu.FirstOrDefault(tab => tab.PageId?.ToString() == pageId);
            if (target is not null)
            {
                // A child target opens its parent as the root, falling back to the target itself
                // when no item has that parent id; a root target opens itself.
                _openRoot = target.ParentId is not null
                    ? _menu.FirstOrDefault(tab => tab.Id.ToString() == target.ParentId) ?? target
                    : target;
                Select(target);
            }
            else
            {
                // Fallback: the first root that has a page id whose page actually exists; if none
                // qualifies, SelectRoot returns and nothing is selected.
                SelectRoot(_menu.FirstOrDefault(tab => tab.ParentId is null &&
                                   tab.PageId is not null &&
                                   TarcoinStoreService.GetPage(tab.PageId.ToString()!) is not null));
            }
        }
        // Runs on every parameter update so the open offer follows the route's OfferId.
        LoadOffer();
    }

    /// <summary>
    /// Children are items whose ParentId equals the tab's Id string; a null tab has none.
    /// </summary>
    private List<ShopMenuItem> ChildrenOf(ShopMenuItem? tab) =>
        tab is null ? [] : _menu.Where(item => item.ParentId == tab.Id.ToString()).ToList();

    private List<ShopMenuItem> OpenBranch() => ChildrenOf(_openRoot);

    /// <summary>
    /// Choosing from the rail also leaves any open offer view so the new category's mosaic is
    /// shown.
    /// </summary>
    private void SelectRootFromRail(ShopMenuItem tab)
    {
        SelectRoot(tab);
        LeaveOpenItem();
    }

    private void SelectFromRail(ShopMenuItem tab)
    {
        Select(tab);
        LeaveOpenItem();
    }

    /// <summary>
    /// Does nothing on the plain catalog route; otherwise it clears the open offer and navigates to
    /// the catalog route, keeping the language but not a pageId, so the current selection stays.
    /// </summary>
    private void LeaveOpenItem()
    {
        if (string.IsNullOrEmpty(OfferId))
        {
            return;
        }

        _openBlock = null;
        _openOffer = null;
        Navigation.NavigateTo("/shop/" + Token + "?code=" + _language);
    }

    /// <summary>
    /// A root without its own page but with children selects its first child instead; for example a
    /// root with no PageId and children A and B selects A, while a root with a page selects itself.
    /// </summary>
    private void SelectRoot(ShopMenuItem? tab)
    {
        if (tab is null)
        {
            return;
        }

        _openRoot = tab;
        var children = ChildrenOf(tab);
        Select(tab.PageId is null && children.Count > 0 ? children[0] : tab);
    }

    /// <summary>
    /// Blocks come from the tab's page, or are empty when the tab, its page id or the page is
    /// missing; prices are then fetched for those blocks and keyed by price Id, so two prices with
    /// the same Id would make ToDictionary throw.
    /// </summary>
    private void Select(ShopMenuItem? tab)
    {
        _selected = tab;
        _blocks = tab?.PageId is null ? [] : TarcoinStoreService.GetPage(tab.PageId.ToString()!)?.Blocks ?? [];
        _prices = TarcoinStoreService.GetPrices(_blocks.Select(block => block.OfferId.ToString())).ToDictionary(price => price.Id.ToString());
    }

    /// <summary>
    /// With an offer open the parent crumb is the category name; for a child category it is the
    /// root's name; for a root category there is no parent.
    /// </summary>
    private string? BreadcrumbParent() =>
        _openBlock is not null
            ? TarcoinStoreService.Localise(_selected?.NameKey, _language)
            : _selected?.ParentId is not null
                ? TarcoinStoreService.Localise(_openRoot?.NameKey, _language)
                : null;

    /// <summary>
    /// The title is the open offer's name if any, otherwise the selected category's name.
    /// </summary>
    private string BreadcrumbTitle() =>
        _openBlock is null
            ? TarcoinStoreService.Localise(_selected?.NameKey, _language)
            : TarcoinStoreService.Localise(_openBlock.NameKey, _language);

    /// <summary>
    /// When the offer id matches no block on any menu page, _openBlock stays null and the mosaic is
    /// shown even on the catalog-item route.
    /// </summary>
    private void LoadOffer()
    {
        if (string.IsNullOrEmpty(OfferId))
        {
            _openBlock = null;
            _openOffer = null;
            return;
        }
        _openBlock = FindBlock(OfferId);
        _openOffer = TarcoinStoreService.GetOffer(OfferId);
        _openPrice = TarcoinStoreService.GetPrices([OfferId]).FirstOrDefault();
    }

    /// <summary>
    /// Needs a session and a price; for example a discounted amount of 150 with count 3 requires a
    /// balance of at least 450.
    /// </summary>
    private bool CanAfford(ShopPrice? price, int count) =>
        !_sessionId.IsEmpty && price is not null && _balance >= price.AmountWithDiscount * count;

    /// <summary>
    /// Opening the overlay needs only the block; a missing price leaves _confirmPrice null, which
    /// makes CanAfford false.
    /// </summary>
    private void Confirm(string offerId, int count)
    {
        _confirming = FindBlock(offerId);
        _confirmPrice = TarcoinStoreService.GetPrices([offerId]).FirstOrDefault();
        _confirmCount = _confirming is not null && _confirming.Countable ? count : 1;
    }

    /// <summary>
    /// Loads every menu page in menu order on each call and returns the first block whose offer id
    /// matches, so an offer on several pages resolves to the earliest page.
    /// </summary>
    private ShopBlock? FindBlock(string offerId) => _menu
        .Where(tab => tab.PageId is not null)
        .Select(tab => TarcoinStoreService.GetPage(tab.PageId.ToString()!))
        .SelectMany(page => page?.Blocks ?? [])
        .FirstOrDefault(block => block.OfferId.ToString() == offerId);

    /// <summary>
    /// Only a purchase started from the Confirm phase with a session runs, so repeated confirm
    /// clicks during a running flow are ignored.
    /// </summary>
    private async Task BuyAsync(string offerId)
    {
        if (_sessionId.IsEmpty || _phase != PurchasePhase.Confirm)
        {
            return;
        }

        // A new flow number makes any completion timer from an earlier flow a no-op, and clearing
        // _receipt keeps a failed attempt from refreshing the balance with an old receipt.
        _purchaseFlow++;
        _receipt = null;
        SetPurchasePhase(PurchasePhase.Transfer, "PurchaseTimerStart");
        // Yielding lets the Transfer phase render before the store call is awaited.
        await Task.Yield();
        var receipt = await TarcoinStoreService.TryPurchaseAsync(_sessionId, offerId, _confirmCount);
        // On any outcome other than Accepted the overlay stays open in Confirm for another try,
        // sounds stop, and a localised summary and detail built from the outcome's notification
        // key are shown through JavaScript.
        if (receipt.Outcome != ShopPurchaseOutcome.Accepted)
        {
            SetPurchasePhase(PurchasePhase.Confirm, "PurchaseAnimationStop", "PurchaseTimerStop");
            var notification = receipt.Outcome.NotificationKey();
            _ = JS.InvokeVoidAsync(
                "shopNotify",
                TarcoinStoreService.Localise("common.notification." + notification + ".summary", _language),
                TarcoinStoreService.Localise("common.notification." + notification + ".detail", _language)
            );

            return;
        }

        // Keeping the receipt tells CompletePurchaseFlow to reload balance and purchased offers;
        // after a two-second wait the transaction id is passed to the page script.
        _receipt = receipt;
        await Task.Delay(2000);
        _ = JS.InvokeVoidAsync("shopSignTransaction", receipt.TransactionId);
    }

    /// <summary>
    /// Runs only while in Transfer, so a countdown finishing after a failure or a completed flow is
    /// ignored.
    /// </summary>
    private void StartReveal()
    {
        if (_phase != PurchasePhase.Transfer)
        {
            return;
        }

        SetPurchasePhase(PurchasePhase.Reveal, "PurchaseTimerStop", "PurchaseAnimationStart");
        // Schedules completion in five seconds, tagged with the current flow number, without
        // awaiting it.
        _ = CompletePurchaseFlowAfter(_purchaseFlow, 5000);
    }

    /// <summary>
    /// Completes only if no other completion or new purchase changed the flow number meanwhile;
    /// InvokeAsync runs the completion on the component's dispatcher because the delay may resume
    /// elsewhere.
    /// </summary>
    private async Task CompletePurchaseFlowAfter(int flow, int delayMs)
    {
        await Task.Delay(delayMs);
        if (flow == _purchaseFlow)
        {
            await InvokeAsync(CompletePurchaseFlow);
        }
    }

    /// <summary>
    /// Ignored when no overlay is open or the phase is already Confirm, so the overlay's OnAccepted
    /// and the timer cannot both finish one purchase.
    /// </summary>
    private void CompletePurchaseFlow()
    {
        if (_confirming is null || _phase is PurchasePhase.Confirm)
        {
            return;
        }

        // Raising the flow number here cancels the pending five-second completion if OnAccepted
        // arrives first.
        _purchaseFlow++;
        if (_receipt is not null)
        {
            _balance = TarcoinStoreService.GetBalance(_sessionId);
            _purchased = TarcoinStoreService.GetPurchasedOffers(_sessionId);
        }

        _confirming = null;
        SetPurchasePhase(PurchasePhase.Confirm, "PurchaseTimerStop");
    }

    /// <summary>
    /// Sets the phase and schedules a render before firing each named sound in order through
    /// JavaScript without awaiting the calls.
    /// </summary>
    private void SetPurchasePhase(PurchasePhase next, params string[] sounds)
    {
        _phase = next;
        StateHasChanged();
        foreach (var sound in sounds)
        {
            _ = JS.InvokeVoidAsync("shopSound", sound);
        }
    }
}
