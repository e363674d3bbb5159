/*
 * Renders the side panel for the currently chosen profile. It shows a heading, then either a
 * prompt to pick a profile from the table when Profile is null, or the profile's username, id,
 * status and edition chips and a delete area. The typed confirmation text is held by the parent
 * through the DeleteConfirmation and DeleteConfirmationChanged pair, and the parent also decides
 * CanDelete. This component only disables the delete button from that flag and forwards clicks to
 * OnDelete. GetStatusColor picks the status chip colour from the profile's flags.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using CydeLia.Server.Web.Models.Profiles;

namespace CydeLia.Server.Web.Components.Profiles;

public class ProfileSelectedPanel : ComponentBase
{
    /// <summary>
    /// Raw SVG markup, passed as the MudIcon Icon value in the empty state.
    /// </summary>
    private const string EmptyStateIcon =
        "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><circle cx=\"10\" cy=\"8\" r=\"4\"/><path d=\"M10.35,14.01C7.62,13.91,2,15.27,2,18v2h9.54C9.07,17.24,10.31,14.11,10.35,14.01z\"/><path d=\"M19.43,18.02C19.79,17.43,20,16.74,20,16c0-2.21-1.79-4-4-4s-4,1.79-4,4c0,2.21,1.79,4,4,4c0.74,0,1.43-0.22,2.02-0.57 L20.59,22L22,20.59L19.43,18.02z M16,18c-1.1,0-2-0.9-2-2c0-1.1,0.9-2,2-2s2,0.9,2,2C18,17.1,17.1,18,16,18z\"/></g></g>";

    /// <summary>
    /// Raw SVG markup, used as the start icon of the delete button.
    /// </summary>
    private const string DeleteIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zm2.46-7.12l1.41-1.41L12 12.59l2.12-2.12 1.41 1.41L13.41 14l2.12 2.12-1.41 1.41L12 15.41l-2.12 2.12-1.41-1.41L10.59 14l-2.13-2.12zM15.5 4l-1-1h-5l-1 1H5v2h14V4z\"/>";

    [Parameter]
    public ProfileSummary? Profile { get; set; }

    /// <summary>
    /// Defaults to empty so the confirmation field never receives null before the parent supplies a
    /// value.
    /// </summary>
    [Parameter]
    public string DeleteConfirmation { get; set; } = string.Empty;

    /// <summary>
    /// Receives each new text from the confirmation field. Because the field is Immediate, this
    /// fires as the user types rather than when the field loses focus.
    /// </summary>
    [Parameter]
    public EventCallback<string> DeleteConfirmationChanged { get; set; }

    /// <summary>
    /// The button's Disabled value is simply the negation of this flag. Nothing in this component
    /// compares the typed text with the username.
    /// </summary>
    [Parameter]
    public bool CanDelete { get; set; }

    [Parameter]
    public EventCallback OnDelete { get; set; }

    /// <summary>
    /// Flags are checked in priority order: invalid beats wiped, and wiped beats the character
    /// check. For example, a profile with both IsInvalid and IsWiped gets Color.Error. A profile
    /// with neither flag and HasCharacter false gets Color.Info.
    /// </summary>
    private static Color GetStatusColor(ProfileSummary profile)
    {
        if (profile.IsInvalid)
        {
            return Color.Error;
        }

        if (profile.IsWiped)
        {
            return Color.Warning;
        }

        return profile.HasCharacter ? Color.Success : Color.Info;
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<MudStack>(0);
        __builder.AddComponentParameter(1, "Spacing", 3);
        __builder.AddAttribute(2, "ChildContent", (RenderFragment)(panel =>
        {
            panel.OpenComponent<MudText>(3);
            panel.AddComponentParameter(4, "Typo", Typo.h6);
            panel.AddAttribute(5, "ChildContent", (RenderFragment)(title => title.AddContent(6, "Selected profile")));
            panel.CloseComponent();

            // Returning here after the empty state keeps RenderProfile from running, because it
            // dereferences Profile with the null-forgiving operator.
            if (Profile is null)
            {
                RenderEmptyState(panel);
                return;
            }

            RenderProfile(panel);
        }));
        __builder.CloseComponent();
    }

    private static void RenderEmptyState(RenderTreeBuilder builder)
    {
        // Sequence numbers here and in RenderProfile continue from the caller's numbers. This
        // keeps the two branches distinct within the same fragment, so the renderer's diffing
        // treats switching between them as replacing content.
        builder.OpenComponent<MudStack>(7);
        builder.AddComponentParameter(8, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(9, "Justify", (Justify?)Justify.Center);
        builder.AddComponentParameter(10, "Class", "profiles-empty-state");
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudIcon>(12);
            content.AddComponentParameter(13, "Icon", EmptyStateIcon);
            content.AddComponentParameter(14, "Color", Color.Warning);
            content.AddComponentParameter(15, "Size", Size.Large);
            content.CloseComponent();
            content.AddMarkupContent(16, "\n            ");

            content.OpenComponent<MudText>(17);
            content.AddComponentParameter(18, "Typo", Typo.body2);
            content.AddComponentParameter(19, "Align", Align.Center);
            content.AddAttribute(20, "ChildContent", (RenderFragment)(text => text.AddContent(21, "Select a profile from the table.")));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderProfile(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(22);
        builder.AddComponentParameter(23, "Spacing", 2);
        builder.AddAttribute(24, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudText>(25);
            content.AddComponentParameter(26, "Typo", Typo.subtitle2);
            // The null-forgiving operator relies on the check in BuildRenderTree, which sends a
            // null Profile to the empty state instead of here.
            content.AddAttribute(27, "ChildContent", (RenderFragment)(text => text.AddContent(28, Profile!.Username)));
            content.CloseComponent();
            content.AddMarkupContent(29, "\n            ");

            content.OpenComponent<MudText>(30);
            content.AddComponentParameter(31, "Typo", Typo.caption);
            content.AddComponentParameter(32, "Class", "profiles-mono");
            content.AddAttribute(33, "ChildContent", (RenderFragment)(text => text.AddContent(34, Profile!.Id)));
            content.CloseComponent();
            content.AddMarkupContent(35, "\n\n            ");

            content.OpenComponent<MudStack>(36);
            content.AddComponentParameter(37, "Row", true);
            content.AddComponentParameter(38, "Spacing", 1);
            content.AddComponentParameter(39, "Class", "profiles-chip-row");
            content.AddAttribute(40, "ChildContent", (RenderFragment)(chips =>
            {
                chips.OpenComponent<MudChip<string>>(41);
                chips.AddComponentParameter(42, "Size", (Size?)Size.Small);
                // The status chip colour comes from GetStatusColor. The casts match the nullable
                // Size? and Color? types these chip parameters are given.
                chips.AddComponentParameter(43, "Color", (Color?)GetStatusColor(Profile!));
                chips.AddAttribute(44, "ChildContent", (RenderFragment)(chip => chip.AddContent(45, Profile!.Status)));
                chips.CloseComponent();
                chips.AddMarkupContent(46, "\n                ");

                chips.OpenComponent<MudChip<string>>(47);
                chips.AddComponentParameter(48, "Size", (Size?)Size.Small);
                chips.AddComponentParameter(49, "Color", (Color?)Color.Info);
                // The edition chip always uses Color.Info, whatever the profile's state.
                chips.AddAttribute(50, "ChildContent", (RenderFragment)(chip => chip.AddContent(51, Profile!.Edition)));
                chips.CloseComponent();
            }));
            content.CloseComponent();
            content.AddMarkupContent(52, "\n\n            ");

            // Value and ValueChanged together form a two-way binding whose text is stored by the
            // parent rather than in this component.
            content.OpenComponent<MudTextField<string>>(53);
            content.AddComponentParameter(54, "Label", "Type username to delete");
            content.AddComponentParameter(55, "Variant", Variant.Outlined);
            content.AddComponentParameter(56, "Immediate", true);
            content.AddComponentParameter(57, "Value", DeleteConfirmation);
            content.AddComponentParameter(58, "ValueChanged", DeleteConfirmationChanged);
            content.CloseComponent();
            content.AddMarkupContent(59, "\n\n            ");

            content.OpenComponent<MudButton>(60);
            content.AddComponentParameter(61, "Variant", Variant.Outlined);
            content.AddComponentParameter(62, "Color", Color.Error);
            content.AddComponentParameter(63, "StartIcon", DeleteIcon);
            // Enabling the button depends only on the parent's CanDelete flag, so the parent must
            // recompute it as the confirmation text changes.
            content.AddComponentParameter(64, "Disabled", !CanDelete);
            // OnDelete takes no arguments. Wrapping it as a MouseEventArgs callback fits the
            // button's click parameter, and the mouse arguments are not forwarded.
            content.AddComponentParameter(65, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnDelete));
            content.AddAttribute(66, "ChildContent", (RenderFragment)(label => label.AddMarkupContent(67, "\n                Delete profile\n            ")));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
