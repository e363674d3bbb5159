namespace CydeLia.Server.Web.Pages.Shop.Components
{
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.JSInterop;
    using CydeLia.Server.Core.Models.Eft.Game;

    /// <summary>
    /// Offer media gallery: one image on its own layer, thumbnails on a rail.
    /// A switch cross-fades the layer and plays the switch sounds; a sound entry is played for a couple of seconds.
    /// </summary>
    public class ProductGallery : ComponentBase
    {
        private int _shown;
        private bool _visible;
        private bool _video;
        private bool _switching;
        private TaskCompletionSource? _settled;

        [Parameter, EditorRequired]
        public required List<ShopDemonstrationItem> Images { get; set; }

        [Inject] private IJSRuntime JS { get; set; } = null!;

        // Index of the selected image thumb; -1 when none.
        private int _selected = -1;

        // Thumb being previewed with a Sound entry — no committed image switch.
        private int _previewing = -1;

        private ShopDemonstrationItem Current => _shown < Images.Count
            ? Images[_shown]
            : new ShopDemonstrationItem();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "product-gallery");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "product-gallery__viewer");

            var mainClass = "product-gallery__main-img " + (_visible ? "product-gallery__main-img--visible" : null);
            builder.OpenElement(4, "img");
            builder.AddAttribute(5, "class", mainClass);
            builder.AddAttribute(6, "src", Current.Url ?? Current.ImageUrl);
            builder.AddAttribute(7, "alt", "");
            builder.AddAttribute(8, "draggable", "false");
            builder.AddAttribute(9, "onload", EventCallback.Factory.Create<ProgressEventArgs>(this, OnImageSettled));
            builder.AddAttribute(10, "onerror", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.ErrorEventArgs>(this, OnImageSettled));
            builder.SetKey(_shown);
            builder.CloseElement();

            if (_video)
            {
                builder.AddMarkupContent(11, "<video class=\"product-gallery__video\" src=\"/files/shop/Animation_NOISE_BG_EKRAN.webm\" autoplay muted playsinline loop draggable=\"false\"></video>");
            }

            var showThumbs = Images.Count > 1 || (Images.Count == 1 && !IsImage(Images[0]));
            if (showThumbs)
            {
                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "product-gallery__thumbs");

                for (var i = 0; i < Images.Count; i++)
                {
                    var index = i;
                    var active = _selected == index || _previewing == index;
                    var thumb = Images[index];

                    builder.OpenElement(14, "div");
                    builder.AddAttribute(15, "class", "product-gallery__thumb " + (active ? "product-gallery__thumb--active" : null));
                    builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnThumbClick(index)));

                    builder.OpenElement(17, "img");
                    builder.AddAttribute(18, "src", thumb.ThumbUrl);
                    builder.AddAttribute(19, "loading", "lazy");
                    builder.AddAttribute(20, "class", "w-full h-full object-cover");
                    builder.AddAttribute(21, "alt");
                    builder.AddAttribute(22, "draggable", "false");
                    builder.CloseElement();

                    if (thumb.Type == "Sound")
                    {
                        builder.AddMarkupContent(23, "<img class=\"textures-icon product-gallery__thumb__icon\" src=\"/files/shop/ExpansionsHub_Gallery_Icon_Sound.png\" alt draggable=\"false\">");
                    }

                    builder.AddMarkupContent(24, "<div class=\"product-gallery__thumb__vignette\"></div>");
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        protected override void OnInitialized()
        {
            _selected = Images.Count > 0 && IsImage(Images[0]) ? 0 : -1;
        }

        private static bool IsImage(ShopDemonstrationItem item) => item.Type == "Image";

        private async Task OnThumbClick(int index)
        {
            var item = Images[index];

            if (IsImage(item))
            {
                await SwitchTo(index);
                return;
            }

            if (item.Type != "Sound" || string.IsNullOrEmpty(item.Sound))
            {
                return;
            }

            _previewing = index;
            _ = JS.InvokeVoidAsync("shopPlaySoundPreview", item.Sound).AsTask();
            StateHasChanged();

            // Hands off after a couple of seconds.
            await Task.Delay(2000);

            if (_previewing == index)
            {
                _previewing = -1;
                StateHasChanged();
            }
        }

        /// <summary>
        /// The image reports both when it loads and when it fails; a running switch waits on that report,
        /// otherwise the image is shown unless a switch is still in progress.
        /// </summary>
        private void OnImageSettled()
        {
            if (_settled is not null)
            {
                _settled.TrySetResult();
                return;
            }

            if (!_switching)
            {
                _visible = true;
            }
        }

        /// <summary>
        /// Veil the image and cover the stage with the noise video, swap, then re-show
        /// the image once the new one has loaded.
        /// </summary>
        private async Task SwitchTo(int index)
        {
            if (index == _selected || _switching)
            {
                return;
            }

            _switching = true;
            _video = true;
            _visible = false;

            _ = JS.InvokeVoidAsync("shopSound", "OfferViewSwitchClick").AsTask();
            _ = JS.InvokeVoidAsync("shopSound", "OfferViewSwitchAnimationStart").AsTask();
            StateHasChanged();

            // Let the veil go up before the image is swapped.
            await Task.Delay(300);

            _settled = new TaskCompletionSource();
            _shown = index;
            _selected = index;
            StateHasChanged();

            // Hold the video until the new image has loaded or failed; give up after five seconds.
            await Task.WhenAny(_settled.Task, Task.Delay(5000));
            _settled = null;

            _video = false;
            StateHasChanged();

            // Give the video a frame to leave before the new image fades in.
            await Task.Delay(32);
            _visible = true;
            StateHasChanged();

            // Let the fade finish before the next switch.
            await Task.Delay(300);
            _switching = false;
        }
    }
}
