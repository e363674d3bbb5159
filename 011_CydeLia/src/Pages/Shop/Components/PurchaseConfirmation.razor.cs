/*
 * Renders the purchase dialog for one shop block and changes its content by the Phase the parent
 * passes in. In Confirm it shows the price, a buy button that hands the offer id to OnConfirm, and
 * a back button. In later phases the footer becomes a countdown and the banner plays reveal
 * effects. The component keeps no phase state of its own: it only raises callbacks and waits for
 * the parent to move Phase on. After the first render it registers itself with script so
 * CountdownComplete and WipeEnded can be called from the page, and Dispose releases that
 * registration.
 */
namespace CydeLia.Server.Web.Pages.Shop.Components
{
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.JSInterop;
    using CydeLia.Server.Core.Models.Eft.Game;
    using CydeLia.Server.Core.Services.Commerce;

    /// <summary>
    /// Purchase transaction dialog: confirm banner and countdown/transfer shared state.
    /// </summary>
    public class PurchaseConfirmation : ComponentBase, IDisposable
    {
        /// <summary>
        /// Held from the first render until Dispose. Script reaches the [JSInvokable] methods below
        /// through this reference, so it has to stay alive while the dialog is shown.
        /// </summary>
        private DotNetObjectReference<PurchaseConfirmation>? _self;

        [Inject] private IJSRuntime JS { get; set; } = null!;
        [Inject] private TarcoinStoreService TarcoinStoreService { get; set; } = null!;
        /// <summary>
        /// The "en" default applies only when no value is cascaded. Whatever value does arrive,
        /// including null, goes straight to Localise.
        /// </summary>
        [CascadingParameter(Name = "ShopLanguage")] public string? Language { get; set; } = "en";

        [Parameter, EditorRequired] public required ShopBlock Block { get; set; }
        /// <summary>
        /// Quantity being bought. It multiplies the unit price in the footer and appears in the
        /// title of countable blocks.
        /// </summary>
        [Parameter] public int Count { get; set; } = 1;
        [Parameter] public ShopPrice? Price { get; set; }
        /// <summary>
        /// When false, the buy button is disabled with a tooltip, the currency icon turns to the
        /// red accent colour and the price gets its short modifier class.
        /// </summary>
        [Parameter] public bool CanBuy { get; set; }
        /// <summary>
        /// Drives every branch of the render: the title key, which videos and overlays appear, and
        /// whether the footer shows the price or the countdown.
        /// </summary>
        [Parameter] public PurchasePhase Phase { get; set; }
        [Parameter] public EventCallback<string> OnConfirm { get; set; }
        [Parameter] public EventCallback OnCancel { get; set; }

        // Raised when the reveal video ends or fails to play.
        [Parameter] public EventCallback OnAccepted { get; set; }

        /// <summary>
        /// Both are raised only from script, through CountdownComplete and WipeEnded below.
        /// OnWipeEnd also requires Phase to be Reveal at that moment.
        /// </summary>
        [Parameter] public EventCallback OnCountdownComplete { get; set; }
        [Parameter] public EventCallback OnWipeEnd { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Prefers the dedicated popup image and falls back to the first gallery image. Both
            // banner layers use this same source, so with neither set both layers render with a
            // null src.
            var image = Block.PurchasePopupImage ?? Block.Images.FirstOrDefault();
            var titleKey = Phase == PurchasePhase.Confirm
                ? "features.purchase.dialog.confirmTitle"
                : "features.purchase.dialog.transferTitle";
            // Countdown and Reveal both count as revealing. This class is added to the monochrome
            // image and to the noise video; in other phases it adds nothing.
            var revealingClass = Revealing ? "purchase-banner__img--mono--revealing" : null;

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "s-dialog");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "s-dialog__mask");
            // Clicking the backdrop goes through Dismiss, which cancels only in the Confirm phase.
            // Once the transfer has started, the dialog cannot be closed this way.
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Dismiss));
            builder.CloseElement();
            // Sequence numbers are fixed per call site, and each conditional branch below has its
            // own. This lets Blazor's diff match elements across renders as Phase changes.
            builder.AddMarkupContent(5, "\n\n    ");

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "s-dialog__panel purchase-single-button__dialog-panel");

            // Header
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "s-dialog__header");
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "text-2xl");
            builder.AddContent(12, TarcoinStoreService.Localise(titleKey, Language));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(13, "\n\n        ");

            // Content: banner
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "s-dialog__content");
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "purchase-confirm");
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "purchase-banner");
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "purchase-banner__inner");
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "purchase-banner__media");

            builder.OpenElement(24, "img");
            builder.AddAttribute(25, "class", "purchase-banner__img purchase-banner__img--color");
            builder.AddAttribute(26, "src", image);
            builder.AddAttribute(27, "alt");
            builder.CloseElement();

            // Mounted only during Countdown and Reveal. Unlike the noise loop below, it has no
            // autoplay or loop attribute, and both its ended and error events route to OnAccepted.
            if (Revealing)
            {
                builder.OpenElement(28, "video");
                builder.AddAttribute(29, "class", "purchase-banner__video");
                builder.AddAttribute(30, "src", "/files/shop/Animation_STORE_2pt.webm");
                builder.AddAttribute(31, "preload", "auto");
                builder.AddAttribute(32, "muted");
                builder.AddAttribute(33, "playsinline");
                builder.AddAttribute(34, "onended", EventCallback.Factory.Create<EventArgs>(this, () => OnAccepted.InvokeAsync()));
                builder.AddAttribute(35, "onerror", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.ErrorEventArgs>(this, () => OnAccepted.InvokeAsync()));
                builder.CloseElement();
            }

            builder.OpenElement(36, "img");
            builder.AddAttribute(37, "class", "purchase-banner__img purchase-banner__img--mono " + revealingClass);
            builder.AddAttribute(38, "src", image);
            builder.AddAttribute(39, "alt");
            builder.CloseElement();

            // The moving scanline appears only in Reveal, not during Countdown. The static
            // scanlines overlay further down is present in every phase.
            if (Phase == PurchasePhase.Reveal)
            {
                builder.AddMarkupContent(40, "<div class=\"purchase-banner__scanline\"></div>");
            }

            // The looping noise layer stays in every phase except Accepted, so reaching Accepted
            // is what clears the noise off the banner.
            if (Phase != PurchasePhase.Accepted)
            {
                builder.OpenElement(41, "video");
                builder.AddAttribute(42, "class", "purchase-banner__video purchase-banner__img--mono opacity-50 " + revealingClass);
                builder.AddAttribute(43, "src", "/files/shop/Animation_NOISE_BG_EKRAN_animation_2menshecontrst.webm");
                builder.AddAttribute(44, "autoplay");
                builder.AddAttribute(45, "loop");
                builder.AddAttribute(46, "muted");
                builder.AddAttribute(47, "playsinline");
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.AddMarkupContent(48, "\n\n                        <div class=\"texture purchase-banner__vignette\" style=\"background-image: url(/files/shop/ExpansionsHub_Anim_Effects.png); mix-blend-mode: multiply; background-size: cover; background-position: center center; background-repeat: no-repeat;\"></div>\n                        <div class=\"purchase-banner__scanlines\"></div>\n\n                        ");

            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "purchase-banner__meta");
            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "purchase-banner__title");
            builder.AddContent(53, Title());
            builder.CloseElement();
            builder.AddMarkupContent(54, "\n                            ");
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "purchase-banner__subtitle");
            builder.AddContent(57, TarcoinStoreService.Localise(Block.SubtitleKey, Language));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(58, "\n\n        ");

            // Footer
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "s-dialog__footer");

            // Any phase other than Confirm shows the countdown in place of the price and buttons,
            // so buying or going back is only possible while confirming.
            if (Phase != PurchasePhase.Confirm)
            {
                // The countdown is static markup: the two-second length sits in data-countdown-ms
                // and the text starts at 00:02.000. Nothing here updates it, and its end comes
                // back through CountdownComplete.
                builder.AddMarkupContent(61, "<div class=\"purchase-confirm__transfer\"><div class=\"countdown countdown--numeric\"><span class=\"countdown__value\" data-countdown-ms=\"2000\">00:02.000</span>\n                        <div class=\"countdown__glow\"></div></div></div>");
            }
            else
            {
                // Warm text colour when affordable, red accent otherwise. The colour is set as the
                // background behind a mask of the currency icon, which is how the icon gets
                // tinted.
                var currencyColor = CanBuy ? "var(--color-text-primary-warm)" : "var(--color-accent-red)";

                builder.OpenElement(62, "div");
                builder.AddAttribute(63, "class", "purchase-confirm__footer");

                builder.OpenElement(64, "div");
                builder.AddAttribute(65, "class", "purchase-confirm__price-box");
                builder.AddMarkupContent(66, "<div class=\"texture purchase-confirm__price-box-texture\" style=\"background-image: url(/files/shop/ExpansionsHub_PriceTag_Popup_Background_Default.png);\"></div>\n\n                        ");

                builder.OpenElement(67, "div");
                builder.AddAttribute(68, "class", "purchase-confirm__price-box-currency");
                builder.OpenElement(69, "div");
                builder.AddAttribute(70, "class", "purchase-confirm__currency-wrapper");
                builder.OpenElement(71, "div");
                builder.AddAttribute(72, "class", "textures-icon textures-icon--tinted purchase-confirm__currency");
                builder.AddAttribute(73, "style", "mask-image: url(/files/shop/ExpansionsHub_Currency_TC_Icon_1.png); -webkit-mask-image: url(/files/shop/ExpansionsHub_Currency_TC_Icon_1.png); background-color: " + currencyColor + ";");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(74, "\n\n                            ");

                builder.OpenElement(75, "div");
                builder.AddAttribute(76, "class", "purchase-confirm__price-value " + (CanBuy ? null : "purchase-confirm__price-value--short"));
                // The total is the discounted unit price times Count before ShopFormat.Price
                // formats it; for example, 150 with Count 3 gives 450. With no Price, a dash is
                // shown instead.
                builder.AddContent(77, Price == null ? "—" : ShopFormat.Price(Price.AmountWithDiscount * Count));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(78, "\n\n                    ");

                builder.OpenElement(79, "div");
                builder.AddAttribute(80, "class", "purchase-confirm__actions");

                builder.OpenElement(81, "button");
                // The disabled attribute is what blocks clicks when CanBuy is false. The
                // btn--disabled class and the fixed English tooltip only change how the button
                // looks.
                builder.AddAttribute(82, "class", "btn btn--primary btn--size--lg min-w-[220px] " + (CanBuy ? null : "btn--disabled"));
                builder.AddAttribute(83, "disabled", !CanBuy);
                builder.AddAttribute(84, "title", CanBuy ? null : "Not enough TarCoins");
                // Passes the offer id as a string. The component does not change Phase itself, so
                // what happens next depends on the parent's handler.
                builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnConfirm.InvokeAsync(Block.OfferId.ToString())));
                builder.OpenElement(86, "span");
                builder.AddAttribute(87, "class", "btn-text");
                builder.AddContent(88, TarcoinStoreService.Localise("features.purchase.buttons.buy", Language));
                builder.CloseElement();
                builder.AddMarkupContent(89, "\n                            <div class=\"texture btn-texture\" style=\"background-image: url(/files/shop/ExpansionsHub_MainButton_220_Background_2.png);\"></div>");
                builder.CloseElement();
                builder.AddMarkupContent(90, "\n\n                        ");

                builder.OpenElement(91, "button");
                builder.AddAttribute(92, "class", "btn btn--secondary btn--size--lg min-w-[220px]");
                builder.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnCancel.InvokeAsync()));
                builder.OpenElement(94, "span");
                builder.AddAttribute(95, "class", "btn-text");
                builder.AddContent(96, TarcoinStoreService.Localise("features.purchase.buttons.back", Language));
                builder.CloseElement();
                builder.AddMarkupContent(97, "\n                            <div class=\"texture btn-texture\" style=\"background-image: url(/files/shop/ExpansionsHub_MainButton_220_Background_1.png);\"></div>");
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// JS interop calls belong in OnAfterRender. The firstRender guard keeps this to a single
        /// reference and a single registration across re-renders.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                _self = DotNetObjectReference.Create(this);
                await JS.InvokeVoidAsync("shopPurchaseDialog", _self);
            }
        }

        [JSInvokable]
        public Task CountdownComplete() => OnCountdownComplete.InvokeAsync();

        /// <summary>
        /// Ignored unless Phase is Reveal, so a wipe end reported in Confirm, Countdown or Accepted
        /// never reaches the parent.
        /// </summary>
        [JSInvokable]
        public Task WipeEnded() => Phase == PurchasePhase.Reveal ? OnWipeEnd.InvokeAsync() : Task.CompletedTask;

        /// <summary>
        /// _self is still null if the component is disposed before its first render, hence the
        /// null-conditional.
        /// </summary>
        public void Dispose() => _self?.Dispose();

        private string Title()
        {
            var name = TarcoinStoreService.Localise(Block.NameKey, Language);
            // Countable blocks quote the name and append the count; for example, a name of Ammo
            // with Count 3 gives "Ammo" × 3. Other blocks show the name alone.
            return Block.Countable ? $"\"{name}\" × {Count}" : name;
        }

        private bool Revealing => Phase is PurchasePhase.Countdown or PurchasePhase.Reveal;

        /// <summary>
        /// Backdrop clicks cancel only while confirming. In every later phase they complete at once
        /// and do nothing.
        /// </summary>
        private Task Dismiss() => Phase == PurchasePhase.Confirm ? OnCancel.InvokeAsync() : Task.CompletedTask;
    }
}
