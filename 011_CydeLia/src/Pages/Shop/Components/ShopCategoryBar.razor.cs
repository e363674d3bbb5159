/*
 * Renders the navigation row above a shop category. It holds a two-line header with the parent
 * caption over the current title, an empty middle block, and an optional Back link on the right.
 * All three inputs are optional strings, and an empty Parent or BackUrl is treated the same as
 * null.
 */
namespace CydeLia.Server.Web.Pages.Shop.Components
{
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Rendering;

    /// <summary>
    /// Secondary-category title row (`s-category-header`) — parent caption + current title,
    /// optional Back button.
    /// </summary>
    public class ShopCategoryBar : ComponentBase
    {
        [Parameter] public string? Parent { get; set; }
        [Parameter] public string? Title { get; set; }
        [Parameter] public string? BackUrl { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "main-layout__item-nav");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "main-layout__item-nav__block main-layout__item-nav__block-1");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "s-category-header");

            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "s-category-header__secondary");
            if (string.IsNullOrEmpty(Parent))
            {
                // Keeps the row height when there is no parent caption.
                builder.OpenElement(8, "span");
                builder.AddAttribute(9, "class", "invisible");
                // The hidden copy uses Title, so the placeholder takes the same text as the title
                // line below it.
                builder.AddContent(10, Title);
                builder.CloseElement();
            }
            else
            {
                builder.AddContent(11, Parent);
            }
            builder.CloseElement();
            builder.AddMarkupContent(12, "\n            ");

            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "class", "s-category-header__primary");
            builder.AddContent(15, Title);
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            // The middle block is always rendered empty, keeping the three-block layout even when
            // neither side has content.
            builder.AddMarkupContent(16, "\n\n    <div class=\"main-layout__item-nav__block main-layout__item-nav__block-2\"></div>\n\n    ");

            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "main-layout__item-nav__block main-layout__item-nav__block-3");
            // This spacer is emitted whether or not a Back link follows.
            builder.AddMarkupContent(19, "<div class=\"mr-3\"></div>");
            // The link is rendered only for a non-empty BackUrl. It is a plain anchor, so
            // navigation goes through the href rather than a callback, and its label is fixed text
            // that is not localised.
            if (!string.IsNullOrEmpty(BackUrl))
            {
                builder.OpenElement(20, "a");
                builder.AddAttribute(21, "class", "btn btn--secondary btn--size--med catalog-item-nav__back-btn");
                builder.AddAttribute(22, "href", BackUrl);
                builder.AddMarkupContent(23, "<span class=\"btn-text\">Back</span>\n                <div class=\"texture btn-texture\" style=\"background-image: url(/files/shop/ExpansionsHub_MainButton_172_Background_1.png);\"></div>");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }
    }
}
