/*
 * Renders the tools page inside its MudBlazor layout and walks the MongoId generator through
 * generating, copying, marking ids used and clearing. The quantity is set through the numeric
 * field's ValueChanged and each button is clicked. Every result is awaited by polling the row
 * count.
 */
using Bunit;
using CydeLia.Server.Web.Layout;
using Microsoft.AspNetCore.Components;
using CydeLia.Server.Web.Pages.Tools;
using CydeLia.Server.Web.Services;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using MudBlazor.Services;

namespace CydeLia.Server.Web.Tests;

public class ToolsTests
{
    [Fact]
    public async Task GeneratesCopiesMarksUsedAndClearsMongoIds()
    {
        await using var context = new BunitContext();
        context.Services.AddMudServices();
        context.Services.AddSingleton<WebLocalizationService>();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        // Answers the clipboard call for any arguments, so the copy succeeds and the call is
        // recorded for the check below.
        var copy = context.JSInterop.SetupVoid("navigator.clipboard.writeText", _ => true);
        copy.SetVoidResult();
        // In its layout, as the router shows it (the layout holds MudBlazor's providers).
        var page = context.Render(builder =>
        {
            builder.OpenComponent<LayoutView>(0);
            builder.AddAttribute(1, nameof(LayoutView.Layout), typeof(BaseMudBlazorLayout));
            builder.AddAttribute(2, nameof(LayoutView.ChildContent), (RenderFragment)(content =>
            {
                content.OpenComponent<ToolsPage>(0);
                content.CloseComponent();
            }));
            builder.CloseComponent();
        });
        // Taken as the first integer numeric field on the page.
        var quantity = page.FindComponent<MudNumericField<int>>();

        async Task Generate(int count)
        {
            await page.InvokeAsync(() => quantity.Instance.ValueChanged.InvokeAsync(count));
            page.Find(".tools-generate-button").Click();
        }

        // MudBlazor's buttons run their handlers asynchronously: wait for each result.
        void Rows(int count) => page.WaitForAssertion(() => Assert.Equal(count, page.FindAll(".tools-id-row").Count));

        await Generate(5);
        Rows(5);

        await Generate(250);
        // Asking for 250 adds only 100 rows to the 5 already shown, so one generation is capped at
        // 100: 5 + 100 = 105.
        Rows(105);

        var id = page.Find(".tools-id-row .tools-mongo-id").TextContent;
        // An id is 24 lowercase hex characters.
        Assert.Matches("^[0-9a-f]{24}$", id);
        // Clicking a row copies its id to the clipboard and marks the row used.
        page.Find(".tools-id-row").Click();
        page.WaitForAssertion(() => Assert.Single(page.FindAll(".tools-id-row-used")));
        Assert.Equal(id, copy.VerifyInvoke("navigator.clipboard.writeText").Arguments[0]);

        // The toolbar button removes only the used rows, 105 − 1 = 104, and the second action
        // button below then clears the rest.
        page.Find(".tools-section-toolbar button").Click();
        Rows(104);
        Assert.Empty(page.FindAll(".tools-id-row-used"));

        page.FindAll(".tools-actions button")[1].Click();
        Rows(0);
        Assert.Contains("No MongoIds generated yet", page.Find(".tools-empty-state").TextContent);
    }
}
