namespace CydeLia.Launcher.Models;

public enum ServerStatus
{
    Checking,
    Online,
    Offline
}
