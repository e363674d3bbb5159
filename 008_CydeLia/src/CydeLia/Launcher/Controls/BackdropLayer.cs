namespace CydeLia.Launcher.Controls;

/// <summary>Which blurred backdrop a glass panel samples: the page's, or the one under the dialog scrim.</summary>
public enum BackdropLayer
{
    Page,
    Dialog
}
