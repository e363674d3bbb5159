/*
 * Renders the shop's category sidebar as a two-level tree. The top row has one
 * CategoryTreeRootButton for each Menu item without a ParentId. The panel below has one
 * CategoryTreeNode for each item in Children, which the parent supplies rather than this code
 * deriving it from Menu. CategoryTree works out each root's active flag from Selected and passes
 * OnSelectRoot to the roots and OnSelect to the nodes, so every click reports the clicked
 * ShopMenuItem back to the parent. Both child components localise their labels through
 * TarcoinStoreService, using the cascaded "ShopLanguage" value, or "en" when nothing is cascaded.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using CydeLia.Server.Core.Models.Eft.Game;
using CydeLia.Server.Core.Services.Commerce;

namespace CydeLia.Server.Web.Pages.Shop.Components;

/// <summary>
/// Builds the markup by hand with RenderTreeBuilder, so every OpenElement must be matched by a
/// CloseElement in reverse order. The sequence numbers are fixed literals so the diff can match
/// frames between renders.
/// </summary>
public class CategoryTree : ComponentBase
{
    /// <summary>
    /// A flat list in which roots have a null ParentId and a child points to its parent through
    /// ParentId, which holds the parent's Id as a string.
    /// </summary>
    [Parameter, EditorRequired] public required List<ShopMenuItem> Menu { get; set; }

    [Parameter] public ShopMenuItem? Selected { get; set; }

    [Parameter] public EventCallback<ShopMenuItem> OnSelectRoot { get; set; }

    [Parameter] public EventCallback<ShopMenuItem> OnSelect { get; set; }

    /// <summary>
    /// Defaults to an empty list, so the panel shows the arrow placeholder until the parent
    /// supplies children.
    /// </summary>
    [Parameter] public List<ShopMenuItem> Children { get; set; } = [];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "aside");
        builder.AddAttribute(1, "class", "catalog-shell__sidebar");
        builder.AddMarkupContent(2, "<div class=\"catalog-shell__sidebar-header\">Categories</div>\n\n    ");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "category-tree relative main-drop-shadow");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "category-tree__roots");
        // Roots appear in Menu order. Each root rescans the whole Menu for its children, so the
        // work grows with roots times items.
        foreach (var tab in Menu.Where(item => item.ParentId == null))
        {
            // The match is on strings, so a root with Id 5 owns the items whose ParentId is "5".
            // Only direct children are collected, not deeper descendants.
            var tabChildren = Menu.Where(item => item.ParentId == tab.Id.ToString()).ToList();
            // A root lights up when it is itself selected or when the selected item is one of its
            // direct children. For example, selecting a child whose ParentId is "5" marks root 5
            // active.
            var isActive = tab.Id == Selected?.Id || tabChildren.Any(child => child.Id == Selected?.Id);

            // Sequence 7 repeats on every iteration and no key is set, so root components are
            // matched to tabs by position across renders.
            builder.OpenComponent<CategoryTreeRootButton>(7);
            builder.AddComponentParameter(8, nameof(CategoryTreeRootButton.Tab), tab);
            builder.AddComponentParameter(9, nameof(CategoryTreeRootButton.Active), isActive);
            // Roots report through OnSelectRoot, not OnSelect, so the parent can tell a root click
            // from a child click.
            builder.AddComponentParameter(10, nameof(CategoryTreeRootButton.OnSelect), OnSelectRoot);
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.AddMarkupContent(11, "\n\n        ");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "panel-with-overlay flex-1");
        builder.AddMarkupContent(14, "<div class=\"panel-bg-with-grid\"></div>\n\n            ");

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "panel-with-overlay__scroll");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "category-tree__content");
        // The placeholder replaces the node list only when it is empty. In that case the foreach
        // below renders nothing.
        if (Children.Count == 0)
        {
            builder.AddMarkupContent(19, "<div class=\"category-tree__state-message-arrow\"><span class=\"arrow\"><span class=\"arrow-line\"></span>\n                                <svg xmlns=\"http://www.w3.org/2000/svg\" width=\"9\" height=\"11\" viewBox=\"0 0 9 11\" fill=\"none\" class=\"arrow-head\"><path fill-rule=\"evenodd\" clip-rule=\"evenodd\" d=\"M0.490005 10.99L0 10.106L6.987 5.995V4.995L0 0.884L0.490005 0L8.987 4.995V5.995L0.490005 10.99Z\" fill=\"white\"></path></svg></span></div>");
        }

        foreach (var child in Children)
        {
            builder.OpenComponent<CategoryTreeNode>(20);
            builder.AddComponentParameter(21, nameof(CategoryTreeNode.Node), child);
            // Unlike the root flag, a node is active only on an exact Id match with Selected.
            builder.AddComponentParameter(22, nameof(CategoryTreeNode.Active), child.Id == Selected?.Id);
            builder.AddComponentParameter(23, nameof(CategoryTreeNode.OnSelect), OnSelect);
            builder.CloseComponent();
        }
        builder.CloseElement();

        // These closes end, in order, the scroll div, the overlay panel, the category-tree div and
        // the aside. They mirror the opens above.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}

/// <summary>
/// One child row. Clicking it sends its Node to OnSelect.
/// </summary>
public class CategoryTreeNode : ComponentBase
{
    [Parameter, EditorRequired] public required ShopMenuItem Node { get; set; }

    [Parameter] public bool Active { get; set; }

    [Parameter] public EventCallback<ShopMenuItem> OnSelect { get; set; }

    [Inject] private TarcoinStoreService TarcoinStoreService { get; set; } = default!;

    [CascadingParameter(Name = "ShopLanguage")] public string Language { get; set; } = "en";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "category-tree-node");

        builder.OpenElement(2, "button");
        // When the node is inactive, the null appends nothing and leaves only a trailing space in
        // the class.
        builder.AddAttribute(3, "class", "category-tree-node__button btn-grid-overlay " + (Active ? "category-tree-node__button--active" : null));
        // Passing this as receiver ties the callback to this component. The lambda reads Node when
        // clicked, so it sends the node from the latest render.
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSelect.InvokeAsync(Node)));

        // Without an IconUrl the row shows a "-" marker, so every row keeps a leading glyph.
        if (!string.IsNullOrEmpty(Node.IconUrl))
        {
            builder.OpenElement(5, "img");
            builder.AddAttribute(6, "class", "category-tree__node-icon");
            builder.AddAttribute(7, "src", Node.IconUrl);
            builder.AddAttribute(8, "alt");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(9, "<span class=\"category-tree-node__marker\">-</span>");
        }

        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "category-tree-node__label");
        builder.AddContent(12, TarcoinStoreService.Localise(Node.NameKey, Language));
        builder.CloseElement();

        builder.AddMarkupContent(13, "\n        ");

        builder.OpenElement(14, "span");
        builder.AddAttribute(15, "class", "category-tree-node__state-icons");
        builder.AddAttribute(16, "aria-hidden", "true");
        // Only the exact uppercase labels "NEW" and "FREE" get icons, so "new" or any other label
        // is skipped. The class suffix is lowercased, giving for example "...state-icon--free".
        foreach (var label in Node.Labels.Where(label => label is "NEW" or "FREE"))
        {
            builder.OpenElement(17, "img");
            builder.AddAttribute(18, "class", "textures-icon category-tree-node__state-icon category-tree-node__state-icon--" + label.ToLowerInvariant());
            builder.AddAttribute(19, "src", ShopFormat.MarkerTexture(label));
            builder.AddAttribute(20, "alt");
            builder.AddAttribute(21, "draggable", "false");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }
}

/// <summary>
/// One top-row tab. Its icon, label and state markers change with Active, and a click sends Tab to
/// OnSelect.
/// </summary>
public class CategoryTreeRootButton : ComponentBase
{
    [Parameter, EditorRequired] public required ShopMenuItem Tab { get; set; }

    [Parameter] public bool Active { get; set; }

    [Parameter] public EventCallback<ShopMenuItem> OnSelect { get; set; }

    [Inject] private TarcoinStoreService TarcoinStoreService { get; set; } = default!;

    [CascadingParameter(Name = "ShopLanguage")] public string Language { get; set; } = "en";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "category-tree__root-button btn-grid-overlay " + (Active ? "category-tree__root-button--active" : "category-tree__root-button--default"));
        builder.AddAttribute(3, "data-sound-theme", Tab.SoundTheme);
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSelect.InvokeAsync(Tab)));

        // The icon is rendered only when IconUrl is set. SelectedIconUrl replaces it only while
        // the tab is active and is itself non-empty; otherwise the normal icon is kept.
        if (!string.IsNullOrEmpty(Tab.IconUrl))
        {
            var iconUrl = Active && !string.IsNullOrEmpty(Tab.SelectedIconUrl) ? Tab.SelectedIconUrl : Tab.IconUrl;

            builder.OpenElement(5, "img");
            builder.AddAttribute(6, "class", "category-tree__root-icon");
            builder.AddAttribute(7, "src", iconUrl);
            builder.AddAttribute(8, "alt", TarcoinStoreService.Localise(Tab.NameKey, Language));
            builder.AddAttribute(9, "draggable", "false");
            builder.CloseElement();
        }

        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "category-tree__root-footer z-10");
        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "category-tree__root-label");
        builder.AddContent(14, TarcoinStoreService.Localise(Tab.NameKey, Language));
        builder.CloseElement();
        builder.CloseElement();

        // The marker block is omitted entirely for tabs with no labels.
        if (Tab.Labels.Count > 0)
        {
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "category-state-markers");
            builder.AddAttribute(17, "aria-hidden", "true");

            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "category-state-markers__grid");

            // At most two labels are shown: the first goes on top and the second at the bottom.
            // For example, labels ["NEW","FREE","SALE"] show NEW on top and FREE at the bottom,
            // and SALE is dropped.
            var markerCount = Math.Min(2, Tab.Labels.Count);
            for (var index = 0; index < markerCount; index++)
            {
                // The lowercased form is used only for class names. MarkerTexture receives the
                // label with its original casing.
                var label = Tab.Labels[index].ToLowerInvariant();
                var position = index == 0 ? "top" : "bottom";
                var texture = ShopFormat.MarkerTexture(Tab.Labels[index]);

                builder.OpenElement(20, "span");
                builder.AddAttribute(21, "class", "category-state-markers__glow category-state-markers__glow--" + label + " category-state-markers__glow--" + position);
                builder.CloseElement();

                // The glow span is always emitted, but the icon appears only when MarkerTexture
                // returns a texture.
                if (texture != null)
                {
                    builder.OpenElement(22, "img");
                    builder.AddAttribute(23, "class", "textures-icon category-state-markers__icon category-state-markers__icon--" + label + " category-state-markers__icon--" + position);
                    builder.AddAttribute(24, "src", texture);
                    builder.AddAttribute(25, "alt");
                    builder.AddAttribute(26, "draggable", "false");
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
