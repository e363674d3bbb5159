/*
 * Lays out shop blocks on a grid. Each block's size comes from its aspect ratio, and Rows is
 * derived from those sizes. ItemStyle turns a block's position and size into CSS offsets in grid
 * units. After every render, the shopLayoutMosaic script is invoked.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using CydeLia.Server.Core.Models.Eft.Game;

namespace CydeLia.Server.Web.Pages.Shop.Components;

public partial class ShopMosaic : ComponentBase
{
    [Parameter, EditorRequired]
    public required List<ShopBlock> Blocks { get; set; }

    [Parameter, EditorRequired]
    public required Dictionary<string, ShopPrice> Prices { get; set; }

    [Parameter]
    public string? Token { get; set; }

    [Parameter]
    public int Balance { get; set; }

    [Parameter]
    public HashSet<string>? PurchasedOffers { get; set; }

    [Parameter]
    public EventCallback<string> OnBuy { get; set; }

    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// Grid height is the lowest bottom edge of any block. For example, a block at Y 2 with height
    /// 3 ends at row 5. An empty list gives 0.
    /// </summary>
    private int Rows => Blocks.Count == 0 ? 0 : Blocks.Max(block => block.Position.Y + Size(block).Height);

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs after every render, not only the first, so the layout script sees each re-rendered
        // grid.
        await JS.InvokeVoidAsync("shopLayoutMosaic");
    }

    private static string ItemStyle(ShopBlock block)
    {
        (int width, int height) = Size(block);

        var styles = new List<string>();
        // Zero offsets and sizes of 1 emit no declaration, leaving those properties to the
        // stylesheet.
        if (block.Position.X > 0)
        {
            styles.Add($"left: calc({block.Position.X} * var(--gs-column-width));");
        }

        if (block.Position.Y > 0)
        {
            styles.Add($"top: calc({block.Position.Y} * var(--gs-cell-height));");
        }

        if (width > 1)
        {
            styles.Add($"width: calc({width} * var(--gs-column-width));");
        }

        if (height > 1)
        {
            styles.Add($"height: calc({height} * var(--gs-cell-height));");
        }

        return string.Join(" ", styles);
    }

    private static (int Width, int Height) Size(ShopBlock block)
    {
        string[] ratio = (block.AspectRatio ?? "1:1").Split(':');
        // The second part of the ratio is the width and the first is the height, so "3:2" gives
        // width 2 and height 3. Malformed parts fall back to 1, and values below 1 are raised to
        // 1.
        int width = ratio.Length == 2 && int.TryParse(ratio[1], out int w) ? Math.Max(1, w) : 1;
        int height = ratio.Length == 2 && int.TryParse(ratio[0], out int h) ? Math.Max(1, h) : 1;
        return (width, height);
    }
}
