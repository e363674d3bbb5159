/*
 * Root component whose whole render tree is a single Routes component, with no parameters or
 * markup.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace CydeLia.Launcher;

public class App : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<Routes>(0);
        __builder.CloseComponent();
    }
}
