/*
 * Code-behind for the /Info page; it only injects the locale helper.
 */
using Microsoft.AspNetCore.Components;

using CydeLia.Core.Helpers;

namespace CydeLia.Launcher.Pages;

[Route("/Info")]
public partial class Info : ComponentBase
{
    [Inject]
    private LocaleHelper LocaleHelper { get; set; } = default!;
}
