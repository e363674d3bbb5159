/*
 * Renders a quantity stepper with increase and decrease buttons and mouse-wheel control, keeping
 * requests between Min and Max. It never assigns Value itself. Buttons and wheel both go through
 * Step, which raises ValueChanged with the clamped number. The display moves only when the parent
 * passes the new Value back, as with two-way binding.
 */
namespace CydeLia.Server.Web.Pages.Shop.Components
{
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.JSInterop;

    /// <summary>
    /// Clamped numeric stepper with +/- buttons and wheel adjustment.
    /// </summary>
    public class SCounter : ComponentBase
    {
        [Inject] private IJSRuntime JS { get; set; } = null!;
        [Parameter] public int Value { get; set; } = 1;
        [Parameter] public int Min { get; set; } = 1;
        [Parameter] public int Max { get; set; } = int.MaxValue;
        [Parameter] public EventCallback<int> ValueChanged { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "s-counter");
            builder.AddAttribute(2, "onwheel", EventCallback.Factory.Create<WheelEventArgs>(this, Wheel));
            // Wheel default and propagation are suppressed, so scrolling over the counter changes
            // the number instead of scrolling the page or a parent element.
            builder.AddEventPreventDefaultAttribute(3, "onwheel", true);
            builder.AddEventStopPropagationAttribute(4, "onwheel", true);
            builder.AddMarkupContent(5, "<div class=\"texture absolute inset-0\" style=\"background-image: url(/files/shop/ExpansionsHub_PaymentCounter_Background.png); background-size: cover; background-position: center center; background-repeat: no-repeat;\"></div>\n    ");

            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "class", "button btn-grid-overlay button--dark button--sm button--square s-counter__button s-counter__button--increase");
            // Disabled at the bounds. Step clamps as well, so a click at the limit still raises
            // nothing.
            builder.AddAttribute(8, "disabled", Value >= Max);
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Step(1)));
            builder.AddMarkupContent(10, "<span class=\"button__content\"><span class=\"button__label\"><img class=\"textures-icon\" src=\"/files/shop/ExpansionsHub_PaymentCounter_Icon_1.png\" alt></span></span>");
            builder.CloseElement();
            builder.AddMarkupContent(11, "\n    ");

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "s-counter__value");
            builder.AddAttribute(14, "aria-live", "polite");
            builder.AddAttribute(15, "aria-atomic", "true");
            builder.AddContent(16, Value);
            builder.CloseElement();
            builder.AddMarkupContent(17, "\n    ");

            builder.OpenElement(18, "button");
            builder.AddAttribute(19, "class", "button btn-grid-overlay button--dark button--sm button--square s-counter__button s-counter__button--decrease");
            builder.AddAttribute(20, "disabled", Value <= Min);
            builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Step(-1)));
            builder.AddMarkupContent(22, "<span class=\"button__content\"><span class=\"button__label\"><img class=\"textures-icon\" src=\"/files/shop/ExpansionsHub_PaymentCounter_Icon_3.png\" alt></span></span>");
            builder.CloseElement();

            builder.CloseElement();
        }

        private Task Step(int delta)
        {
            // Math.Max(Min, Max) keeps the upper bound at least Min, because Math.Clamp throws
            // when its minimum exceeds its maximum; with Min 1 and Max 0, every step clamps to 1.
            // With Value 5, Max 5 and delta +1, the result is 5 and no callback is raised.
            var next = Math.Clamp(Value + delta, Min, Math.Max(Min, Max));
            return next != Value ? ValueChanged.InvokeAsync(next) : Task.CompletedTask;
        }

        private async Task Wheel(WheelEventArgs args)
        {
            // Scrolling up (negative DeltaY) counts as +1 and scrolling down as -1, one step per
            // event whatever the delta size. A zero delta does nothing.
            var delta = args.DeltaY < 0 ? 1 : args.DeltaY > 0 ? -1 : 0;
            // The bound is checked before the sound plays, so a wheel at the limit stays silent.
            // The buttons play no sound in this component.
            if (delta == 0 || (delta > 0 ? Value >= Max : Value <= Min))
            {
                return;
            }

            // Fire-and-forget: the step does not wait for the sound to finish.
            _ = JS.InvokeVoidAsync("shopSound", "PlusButtonClick").AsTask();
            await Step(delta);
        }
    }
}
