/*
 * Shop display helpers. Tag and marker labels are mapped to texture paths case-insensitively, and
 * an unknown label gives null, meaning no image. Other helpers detect free and TC-priced items and
 * compute the discount percent. Numbers are formatted with invariant grouping, so the output does
 * not depend on the server's culture.
 */
using System.Globalization;
using CydeLia.Server.Core.Models.Eft.Game;

namespace CydeLia.Server.Web.Pages.Shop.Components;

/// <summary>How the shop shows prices, quantities, tags and markers.</summary>
public static class ShopFormat
{
    public const string FreeTag = "FREE";

    public static string? TagTexture(string tag) => tag.ToUpperInvariant() switch
    {
        "NEW" => "/files/shop/ExpansionsHub_Tag_New.png",
        FreeTag => "/files/shop/ExpansionsHub_Tag_Free.png",
        "SALE" => "/files/shop/ExpansionsHub_Tag_Sale.png",
        _ => null
    };

    public static string? MarkerTexture(string label) => label.ToUpperInvariant() switch
    {
        "NEW" => "/files/shop/ExpansionsHub_Marker_New.png",
        FreeTag => "/files/shop/ExpansionsHub_Marker_Free.png",
        _ => null
    };

    public static bool IsFree(IEnumerable<string> tags) => tags.Any(tag => string.Equals(tag, FreeTag, StringComparison.OrdinalIgnoreCase));

    /// <summary>The discount in whole percent, or null when the price has none.</summary>
    public static int? DiscountPercent(ShopPrice? price)
    {
        // A zero or negative amount is rejected before the division, and a discounted price equal
        // to or above the full price counts as no discount.
        if (price is null || price.Amount <= 0 || price.AmountWithDiscount >= price.Amount)
        {
            return null;
        }

        // An amount of 1000 discounted to 750 gives 25. Math.Round rounds half to even, so a 12.5%
        // discount shows as 12.
        return (int)Math.Round(100d * (price.Amount - price.AmountWithDiscount) / price.Amount);
    }

    public static bool IsTarcoinPriced(ShopBlock block) => string.Equals(block.Currency, "TC", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// For example, 1234567 becomes "1,234,567", and Quantity(3) becomes "x3".
    /// </summary>
    public static string Price(int amount) => amount.ToString("N0", CultureInfo.InvariantCulture);

    public static string Quantity(int count) => "x" + count.ToString("N0", CultureInfo.InvariantCulture);
}
