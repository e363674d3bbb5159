/*
 * Renders the store page against a StandInServer's TarcoinStoreService, with alice's profile in a
 * fresh data folder, and drives purchases through the card and dialog callbacks. The server is
 * built but not started. Only its store service is registered in the bUnit container, so purchases
 * land in the temporary profile file. The tests check the balance text, the catalog cards, the
 * phases of the purchase dialog and the JavaScript calls the page makes.
 */
using Bunit;
using CydeLia.Server.Core.Services.Commerce;
using CydeLia.Server.StandIn;
using CydeLia.Server.Web.Pages.Shop;
using CydeLia.Server.Web.Pages.Shop.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace CydeLia.Server.Web.Tests;

public class ShopTests
{
    /// <summary>
    /// The starter kit is the first card and costs 500 here (2,000 falls to 1,500); the bundle is
    /// the fourth card and costs more than alice holds.
    /// </summary>
    private const string StarterKit = "65a0b1c2d3e4f5a6b7c80015";
    private const string LegendaryBundle = "65a0b1c2d3e4f5a6b7c80019";

    /// <summary>The store page on the services of a stand-in server (not listening) whose data folder holds "alice".</summary>
    private static async Task<(BunitContext Context, IRenderedComponent<ExpansionsPage> Page, string Data)> OpenAsync(string path, string token)
    {
        var data = Path.Combine(Path.GetTempPath(), "web-shop-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(data, "profiles"));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "data", ProfilesPage.AliceId + ".json"), Path.Combine(data, "profiles", ProfilesPage.AliceId + ".json"));
        var server = await StandInServer.BuildAsync(["--port", "0", "--data", data]);

        var context = new BunitContext();
        context.Services.AddSingleton(server.Services.GetRequiredService<TarcoinStoreService>());
        // Loose mode lets unconfigured JavaScript calls return defaults while bUnit still records
        // them in Invocations.
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        // Sets the current URL before the page renders.
        context.Services.GetRequiredService<NavigationManager>().NavigateTo(path);
        var page = context.Render<ExpansionsPage>(parameters => parameters
            .Add(p => p.Token, token)
            .Add(p => p.OfferId, path.Contains("/catalog-item/") ? path.Split('/')[^1] : null));
        return (context, page, data);
    }

    [Fact]
    public async Task ShowsTheCatalogAndBuysThroughTheConfirmationPhases()
    {
        var (context, page, data) = await OpenAsync("/shop/" + ProfilesPage.AliceId, ProfilesPage.AliceId);
        await using var _ = context;

        Assert.Equal("2,000", page.Find(".user-balance__value").TextContent);
        Assert.Equal(["Featured", "Cosmetics"], page.FindAll(".category-tree__root-label").Select(label => label.TextContent.Trim()));
        Assert.Equal(4, page.FindAll(".product-card").Count);
        Assert.Contains("-25%", page.FindAll(".product-card")[1].TextContent);

        await page.InvokeAsync(() => page.FindComponents<ProductCard>()[0].Instance.OnBuy.InvokeAsync(StarterKit));
        var dialog = page.FindComponent<PurchaseConfirmation>();
        Assert.Equal(PurchasePhase.Confirm, dialog.Instance.Phase);
        page.Find(".purchase-confirm__actions .btn--primary").Click();
        // Confirming signs the transaction through JavaScript asynchronously, so the test waits up
        // to ten seconds for that call before checking for the Transfer phase.
        page.WaitForAssertion(() => Assert.Single(context.JSInterop.Invocations["shopSignTransaction"]), TimeSpan.FromSeconds(10));
        Assert.Equal(PurchasePhase.Transfer, dialog.Instance.Phase);

        // The remaining phases advance as these callbacks run: the countdown leads to Reveal, the
        // wipe to Accepted, and acceptance closes the dialog.
        await page.InvokeAsync(dialog.Instance.CountdownComplete);
        Assert.Equal(PurchasePhase.Reveal, dialog.Instance.Phase);
        await page.InvokeAsync(dialog.Instance.WipeEnded);
        Assert.Equal(PurchasePhase.Accepted, dialog.Instance.Phase);
        await page.InvokeAsync(() => dialog.Instance.OnAccepted.InvokeAsync());

        Assert.Empty(page.FindComponents<PurchaseConfirmation>());
        Assert.Equal("1,500", page.Find(".user-balance__value").TextContent);
        Assert.Contains("product-card--purchased", page.FindAll(".product-card")[0].ClassName);
        // The purchase is persisted: the offer id appears in alice's profile file.
        Assert.Contains(StarterKit, File.ReadAllText(Path.Combine(data, "profiles", ProfilesPage.AliceId + ".json")));
    }

    [Fact]
    public async Task APurchaseOverTheBalanceIsRefusedWithItsNotification()
    {
        var (context, page, _) = await OpenAsync("/shop/" + ProfilesPage.AliceId, ProfilesPage.AliceId);
        await using var __ = context;

        await page.InvokeAsync(() => page.FindComponents<ProductCard>()[3].Instance.OnBuy.InvokeAsync(LegendaryBundle));
        var dialog = page.FindComponent<PurchaseConfirmation>();
        // CanBuy is false for an offer over the balance, yet OnConfirm is called directly to reach
        // the refusal path.
        Assert.False(dialog.Instance.CanBuy);
        await page.InvokeAsync(() => dialog.Instance.OnConfirm.InvokeAsync(LegendaryBundle));

        // The refusal raises exactly one notification with its title and text, and leaves the
        // dialog in Confirm and the balance unchanged.
        var notify = Assert.Single(context.JSInterop.Invocations["shopNotify"]);
        Assert.Equal(["Not enough TarCoins", "Your balance does not cover this purchase."], notify.Arguments);
        Assert.Equal(PurchasePhase.Confirm, dialog.Instance.Phase);
        Assert.Equal("2,000", page.Find(".user-balance__value").TextContent);
    }

    [Fact]
    public async Task AnUnknownOfferShowsTheCatalogAndAnUnknownPlayerHasNoTarcoins()
    {
        var unknownPlayer = "0123456789abcdef01234567";
        // Neither the player nor the offer exists: the page shows the full catalog without a
        // purchase panel, and a balance of 0.
        var (context, page, _) = await OpenAsync($"/shop/{unknownPlayer}/catalog-item/ffffffffffffffffffffffff", unknownPlayer);
        await using var ___ = context;

        Assert.Empty(page.FindComponents<CatalogItemPurchasePanel>());
        Assert.Equal(4, page.FindAll(".product-card").Count);
        Assert.Equal("0", page.Find(".user-balance__value").TextContent);
    }
}
