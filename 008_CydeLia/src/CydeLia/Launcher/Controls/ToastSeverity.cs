namespace CydeLia.Launcher.Controls;

public enum ToastSeverity
{
    Normal,
    Info,
    Success,
    Warning,
    Error
}
