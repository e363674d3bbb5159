/*
 * Renders one labelled value as a div holding two MudText elements: the label in
 * secondary-coloured button typography, then the value in body2 typography. The value text gets
 * the "database-mono" class only when the model's IsMono flag is set, so only the value switches
 * font and the label styling stays the same.
 */
using MudBlazor;

namespace CydeLia.Server.Web.Components.Database;

public class DatabaseDetailValueCard : Microsoft.AspNetCore.Components.ComponentBase
{
    /// <summary>
    /// The detail value to render.
    /// </summary>
    [Microsoft.AspNetCore.Components.Parameter]
    public CydeLia.Server.Web.Models.Database.DatabaseDetailValue Value { get; set; } = new CydeLia.Server.Web.Models.Database.DatabaseDetailValue(string.Empty, string.Empty, false);

    /// <summary>
    /// Gets the CSS class for detail values that should use a monospace font.
    /// </summary>
    private string? TextClass
    {
        get
        {
            // When IsMono is false this yields null, so MudText receives no extra class at all
            // rather than an empty class name.
            return Value.IsMono ? "database-mono" : null;
        }
    }
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // The integer passed first to each builder call is a sequence number that Blazor's diffing
        // uses to match nodes between renders, so each one must stay unique and constant for its
        // position.
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "database-detail-value");
        __builder.OpenComponent<MudBlazor.MudText>(2);
        __builder.AddComponentParameter(3, "Typo", (object)(MudBlazor.Typo.button));
        __builder.AddComponentParameter(4, "Color", (object)(MudBlazor.Color.Secondary));
        __builder.AddAttribute(5, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.AddContent(6, Value.Label);
        }
        ));
        __builder.CloseComponent();
        // This whitespace is emitted as literal markup between the two text components, keeping
        // them separated as text in the output.
        __builder.AddMarkupContent(7, "\n    ");
        __builder.OpenComponent<MudBlazor.MudText>(8);
        __builder.AddComponentParameter(9, "Typo", (object)(MudBlazor.Typo.body2));
        __builder.AddComponentParameter(10, "Class", (object)(TextClass));
        __builder.AddAttribute(11, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.AddContent(12, Value.Value);
        }
        ));
        __builder.CloseComponent();
        __builder.CloseElement();
    }
}
