using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace CydeLia.Launcher.Platform;

/// <summary>
/// Opens web pages in the user's own browser rather than in the launcher's window. The layout
/// hands it to the page's registerBrowserBridge script, which sends clicks on outside links here.
/// </summary>
public class BrowserBridge
{
    private readonly ILogger<BrowserBridge> _logger;

    public BrowserBridge(ILogger<BrowserBridge> logger)
    {
        _logger = logger;
    }

    [JSInvokable]
    public void OpenExternal(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Unable to open {Url} in the browser: {Error}", url, ex.Message);
        }
    }
}
