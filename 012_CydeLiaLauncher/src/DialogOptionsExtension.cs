using MudBlazor;
using CydeLia.Core.Helpers;

namespace CydeLia.Launcher;

/// <summary>
/// The options every launcher dialog opens with. They are MudBlazor's, so they live here and not
/// in the core library's ConfigHelper, where the pages look for them.
/// </summary>
public static class DialogOptionsExtension
{
    extension(ConfigHelper configHelper)
    {
        public DialogOptions DialogOptions => new()
        {
            Position = DialogPosition.Center,
            MaxWidth = MaxWidth.Small,
            FullWidth = true,
            NoHeader = true,
            CloseButton = false,
            BackgroundClass = "dialog-backdrop"
        };
    }
}
