using Microsoft.AspNetCore.Components;

namespace CydeLia.Launcher.Pages;

/// <summary>The settings panels; the Linux panel only on Linux. Each row saves its setting at once.</summary>
[Route("/Settings")]
public partial class Settings : ComponentBase
{
}
