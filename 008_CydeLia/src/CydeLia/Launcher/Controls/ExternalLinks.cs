/*
 * Opens an absolute http or https link with the system's default handler; anything else is
 * ignored, and so is any failure to launch.
 */
using System;
using System.Diagnostics;

namespace CydeLia.Launcher.Controls;

public static class ExternalLinks
{
    public static void Open(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return;
        }

        try
        {
            // Shell execution lets the operating system choose the handler for the URL.
            Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true });
        }
        catch (Exception)
        {
            // No handler took the link; fail quietly.
        }
    }
}
