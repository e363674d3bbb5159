using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace CydeLia.Core.Helpers;

/// <summary>
/// Puts files on the Windows clipboard as Explorer's Copy does (CF_HDROP), so they can be pasted
/// into a chat or a folder. Windows only.
/// </summary>
public class WindowsClipboard
{
    private const int CF_HDROP = 15;
    private const int DropFilesSize = 20;

    public void CopyFiles(string[] paths)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Files can be put on the clipboard on Windows only.");
        }

        // DROPFILES (offset of the list, a point, two flags; wide names) and then the paths, each
        // ending in a null, the list ending in one more.
        byte[] names = Encoding.Unicode.GetBytes(string.Concat(paths.Select(p => Path.GetFullPath(p) + '\0')) + '\0');
        var block = new byte[DropFilesSize + names.Length];
        BitConverter.GetBytes(DropFilesSize).CopyTo(block, 0);
        BitConverter.GetBytes(1).CopyTo(block, 16);
        names.CopyTo(block, DropFilesSize);

        IntPtr memory = GlobalAlloc(0x0042, block.Length); // GMEM_MOVEABLE | GMEM_ZEROINIT
        if (memory == IntPtr.Zero)
        {
            throw new Win32Exception();
        }

        Marshal.Copy(block, 0, GlobalLock(memory), block.Length);
        GlobalUnlock(memory);

        if (!Open())
        {
            GlobalFree(memory);
            throw new Win32Exception();
        }

        try
        {
            EmptyClipboard();
            if (SetClipboardData(CF_HDROP, memory) == IntPtr.Zero)
            {
                GlobalFree(memory);
                throw new Win32Exception();
            }
        }
        finally
        {
            CloseClipboard();
        }
    }

    // Another program may hold the clipboard for a moment.
    private static bool Open()
    {
        for (var attempt = 0; attempt < 10; attempt++)
        {
            if (OpenClipboard(IntPtr.Zero))
            {
                return true;
            }

            Thread.Sleep(50);
        }

        return false;
    }

    [DllImport("user32.dll", SetLastError = true)] private static extern bool OpenClipboard(IntPtr owner);
    [DllImport("user32.dll")] private static extern bool EmptyClipboard();
    [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr SetClipboardData(int format, IntPtr memory);
    [DllImport("user32.dll")] private static extern bool CloseClipboard();
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr GlobalAlloc(int flags, nint bytes);
    [DllImport("kernel32.dll")] private static extern IntPtr GlobalLock(IntPtr memory);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(IntPtr memory);
    [DllImport("kernel32.dll")] private static extern IntPtr GlobalFree(IntPtr memory);
}
