/*
 * Renders a flat header panel with a title, a one-line description and three count tiles computed
 * from the Profiles parameter: the total number of profiles, how many have HasCharacter set and
 * how many have IsWiped set. The render method builds one nested tree of MudBlazor paper, stack,
 * icon and text components, passing each inner level to its parent component as a ChildContent
 * render fragment. The counts are not cached: they are recomputed from the current list whenever
 * the header renders, so a parent updates them by passing a new or changed list and letting the
 * header render again.
 */
using Microsoft.AspNetCore.Components;
using CydeLia.Server.Web.Models.Profiles;

namespace CydeLia.Server.Web.Components.Profiles
{
    /// <summary>
    ///     Summarizes the local profile control state and key profile counts.
    /// </summary>
    public class ProfileControlHeader : ComponentBase
    {
        /// <summary>
        /// Supplied by the parent and only read here. The empty default means a header used without
        /// this parameter shows 0 in all three tiles.
        /// </summary>
        [Parameter]
        public IReadOnlyList<ProfileSummary> Profiles { get; set; } = [];

        /// <inheritdoc cref="ComponentBase.BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder)" />
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // Every builder call below carries a constant sequence number that is unique within
            // this method. The renderer matches frames across renders by these numbers, so a new
            // frame needs a number not used elsewhere, and reusing or reshuffling numbers can make
            // the diff pair up the wrong frames.
            __builder.OpenComponent<global::MudBlazor.MudPaper>(0);
            // Component parameters must be added directly after OpenComponent and before any child
            // frames, because RenderTreeBuilder throws if an attribute follows content. New
            // parameters therefore belong in this group. Elevation 0 leaves the panel flat, so its
            // look comes from the CSS classes.
            __builder.AddComponentParameter(1, nameof(global::MudBlazor.MudPaper.Elevation), 0);
            __builder.AddComponentParameter(2, nameof(global::MudBlazor.MudPaper.Class), (object)("profiles-header alderel-panel pa-5"));
            // ChildContent is a RenderFragment delegate that MudPaper invokes while rendering its
            // own body. Everything inside runs during that child render and reads this component's
            // Profiles at that moment. Each nesting level needs its own builder parameter name
            // because a C# lambda parameter cannot reuse the name of an enclosing one.
            __builder.AddAttribute(3, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
                __builder2.OpenComponent<global::MudBlazor.MudStack>(4);
                __builder2.AddComponentParameter(5, nameof(global::MudBlazor.MudStack.Row), true);
                __builder2.AddComponentParameter(6, nameof(global::MudBlazor.MudStack.AlignItems), (global::MudBlazor.AlignItems?)global::MudBlazor.AlignItems.Center);
                // SpaceBetween on a horizontal stack pushes the title column to the left edge and
                // the stat row to the right edge of the panel.
                __builder2.AddComponentParameter(7, nameof(global::MudBlazor.MudStack.Justify), (global::MudBlazor.Justify?)global::MudBlazor.Justify.SpaceBetween);
                __builder2.AddComponentParameter(8, nameof(global::MudBlazor.MudStack.Class), (object)("profiles-header-content"));
                __builder2.AddAttribute(9, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                    __builder3.OpenComponent<global::MudBlazor.MudStack>(10);
                    __builder3.AddComponentParameter(11, nameof(global::MudBlazor.MudStack.Spacing), 1);
                    __builder3.AddAttribute(12, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                        __builder4.OpenComponent<global::MudBlazor.MudStack>(13);
                        __builder4.AddComponentParameter(14, nameof(global::MudBlazor.MudStack.Row), true);
                        __builder4.AddComponentParameter(15, nameof(global::MudBlazor.MudStack.AlignItems), (global::MudBlazor.AlignItems?)global::MudBlazor.AlignItems.Center);
                        __builder4.AddComponentParameter(16, nameof(global::MudBlazor.MudStack.Spacing), 3);
                        __builder4.AddComponentParameter(17, nameof(global::MudBlazor.MudStack.Class), (object)("profiles-title-row"));
                        __builder4.AddAttribute(18, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) => {
                            __builder5.OpenComponent<global::MudBlazor.MudIcon>(19);
                            // The icon is passed as raw SVG inner markup rather than a named icon
                            // constant. MudIcon places the string inside its svg element, so it
                            // must remain valid SVG fragment text.
                            __builder5.AddComponentParameter(20, nameof(global::MudBlazor.MudIcon.Icon), (object)("<g><path d=\"M0,0h24v24H0V0z\" fill=\"none\"/></g><g><g><circle cx=\"10\" cy=\"8\" r=\"4\"/><path d=\"M10.67,13.02C10.45,13.01,10.23,13,10,13c-2.42,0-4.68,0.67-6.61,1.82C2.51,15.34,2,16.32,2,17.35V20h9.26 C10.47,18.87,10,17.49,10,16C10,14.93,10.25,13.93,10.67,13.02z\"/><path d=\"M20.75,16c0-0.22-0.03-0.42-0.06-0.63l1.14-1.01l-1-1.73l-1.45,0.49c-0.32-0.27-0.68-0.48-1.08-0.63L18,11h-2l-0.3,1.49 c-0.4,0.15-0.76,0.36-1.08,0.63l-1.45-0.49l-1,1.73l1.14,1.01c-0.03,0.21-0.06,0.41-0.06,0.63s0.03,0.42,0.06,0.63l-1.14,1.01 l1,1.73l1.45-0.49c0.32,0.27,0.68,0.48,1.08,0.63L16,21h2l0.3-1.49c0.4-0.15,0.76-0.36,1.08-0.63l1.45,0.49l1-1.73l-1.14-1.01 C20.72,16.42,20.75,16.22,20.75,16z M17,18c-1.1,0-2-0.9-2-2s0.9-2,2-2s2,0.9,2,2S18.1,18,17,18z\"/></g></g>"));
                            __builder5.AddComponentParameter(21, nameof(global::MudBlazor.MudIcon.Color), global::MudBlazor.Color.Warning);
                            __builder5.AddComponentParameter(22, nameof(global::MudBlazor.MudIcon.Size), global::MudBlazor.Size.Large);
                            __builder5.CloseComponent();
                            // Keeps the whitespace text node that sits between these siblings in
                            // markup, so the rendered DOM matches the markup layout.
                            __builder5.AddMarkupContent(23, "\n                ");
                            __builder5.OpenComponent<global::MudBlazor.MudText>(24);
                            __builder5.AddComponentParameter(25, nameof(global::MudBlazor.MudText.Typo), global::MudBlazor.Typo.h3);
                            __builder5.AddAttribute(26, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder6) => {
                                __builder6.AddContent(27, "Profile control");
                            }
                            ));
                            __builder5.CloseComponent();
                        }
                        ));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(28, "\n            ");
                        __builder4.OpenComponent<global::MudBlazor.MudText>(29);
                        __builder4.AddComponentParameter(30, nameof(global::MudBlazor.MudText.Typo), global::MudBlazor.Typo.body2);
                        __builder4.AddAttribute(31, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) => {
                            // Static text only: the header has no callbacks, so none of the listed
                            // actions is performed here.
                            __builder5.AddContent(32, "Create, inspect, save, reload, and remove local ALDEREL profiles.");
                        }
                        ));
                        __builder4.CloseComponent();
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(33, "\n\n        ");
                    __builder3.OpenComponent<global::MudBlazor.MudStack>(34);
                    __builder3.AddComponentParameter(35, nameof(global::MudBlazor.MudStack.Row), true);
                    __builder3.AddComponentParameter(36, nameof(global::MudBlazor.MudStack.Spacing), 2);
                    __builder3.AddComponentParameter(37, nameof(global::MudBlazor.MudStack.Class), (object)("profiles-stat-stack"));
                    __builder3.AddAttribute(38, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                        // The three tiles share the same caption-over-value pattern and CSS
                        // classes. Only the caption and the counted condition differ, so a new
                        // tile copies this block with fresh sequence numbers.
                        __builder4.OpenComponent<global::MudBlazor.MudPaper>(39);
                        __builder4.AddComponentParameter(40, nameof(global::MudBlazor.MudPaper.Elevation), 0);
                        __builder4.AddComponentParameter(41, nameof(global::MudBlazor.MudPaper.Class), (object)("profiles-stat alderel-panel pa-3"));
                        __builder4.AddAttribute(42, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) => {
                            __builder5.OpenComponent<global::MudBlazor.MudText>(43);
                            __builder5.AddComponentParameter(44, nameof(global::MudBlazor.MudText.Typo), global::MudBlazor.Typo.caption);
                            __builder5.AddAttribute(45, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder6) => {
                                __builder6.AddContent(46, "Profiles");
                            }
                            ));
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(47, "\n                ");
                            __builder5.OpenComponent<global::MudBlazor.MudText>(48);
                            __builder5.AddComponentParameter(49, nameof(global::MudBlazor.MudText.Typo), global::MudBlazor.Typo.h5);
                            __builder5.AddAttribute(50, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder6) => {
                                // Uses the list's Count property, a single read with no
                                // enumeration. N0 formats with the current culture's group
                                // separator and no decimals, so 1234 profiles show as 1,234 under
                                // an en-US culture, and an empty list shows 0.
                                __builder6.AddContent(51, Profiles.Count.ToString("N0"));
                            }
                            ));
                            __builder5.CloseComponent();
                        }
                        ));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(52, "\n            ");
                        __builder4.OpenComponent<global::MudBlazor.MudPaper>(53);
                        __builder4.AddComponentParameter(54, nameof(global::MudBlazor.MudPaper.Elevation), 0);
                        __builder4.AddComponentParameter(55, nameof(global::MudBlazor.MudPaper.Class), (object)("profiles-stat alderel-panel pa-3"));
                        __builder4.AddAttribute(56, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) => {
                            __builder5.OpenComponent<global::MudBlazor.MudText>(57);
                            __builder5.AddComponentParameter(58, nameof(global::MudBlazor.MudText.Typo), global::MudBlazor.Typo.caption);
                            __builder5.AddAttribute(59, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder6) => {
                                __builder6.AddContent(60, "Created");
                            }
                            ));
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(61, "\n                ");
                            __builder5.OpenComponent<global::MudBlazor.MudText>(62);
                            __builder5.AddComponentParameter(63, nameof(global::MudBlazor.MudText.Typo), global::MudBlazor.Typo.h5);
                            __builder5.AddAttribute(64, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder6) => {
                                // The LINQ Count overload walks the whole list and counts profiles
                                // whose HasCharacter is true. For five profiles with HasCharacter
                                // true, false, true, true, false, the tile shows 3. This pass and
                                // the wiped pass run independently, so a profile is counted in
                                // every tile whose condition it meets.
                                __builder6.AddContent(65, Profiles.Count(profile => profile.HasCharacter).ToString("N0"));
                            }
                            ));
                            __builder5.CloseComponent();
                        }
                        ));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(66, "\n            ");
                        __builder4.OpenComponent<global::MudBlazor.MudPaper>(67);
                        __builder4.AddComponentParameter(68, nameof(global::MudBlazor.MudPaper.Elevation), 0);
                        __builder4.AddComponentParameter(69, nameof(global::MudBlazor.MudPaper.Class), (object)("profiles-stat alderel-panel pa-3"));
                        __builder4.AddAttribute(70, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) => {
                            __builder5.OpenComponent<global::MudBlazor.MudText>(71);
                            __builder5.AddComponentParameter(72, nameof(global::MudBlazor.MudText.Typo), global::MudBlazor.Typo.caption);
                            __builder5.AddAttribute(73, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder6) => {
                                __builder6.AddContent(74, "Wiped");
                            }
                            ));
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(75, "\n                ");
                            __builder5.OpenComponent<global::MudBlazor.MudText>(76);
                            __builder5.AddComponentParameter(77, nameof(global::MudBlazor.MudText.Typo), global::MudBlazor.Typo.h5);
                            __builder5.AddAttribute(78, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder6) => {
                                // A second full pass over the list, counting IsWiped. Together
                                // with the Created tile, each render walks the list twice, so the
                                // cost grows linearly with the number of profiles.
                                __builder6.AddContent(79, Profiles.Count(profile => profile.IsWiped).ToString("N0"));
                            }
                            ));
                            __builder5.CloseComponent();
                        }
                        ));
                        __builder4.CloseComponent();
                    }
                    ));
                    __builder3.CloseComponent();
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            // Closes the outermost paper. Every OpenComponent above is matched by a CloseComponent
            // on the same builder within its own fragment, and an unmatched pair leaves the frame
            // tree unbalanced.
            __builder.CloseComponent();
        }
    }
}
