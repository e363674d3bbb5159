/*
 * Shows and removes a notification-area icon from a hidden message-only window that lives on a
 * dedicated background STA thread. Configure must be called first to set the icon file and the two
 * callbacks. Show, Hide and Dispose run on the caller's thread and only post messages to that
 * window. Proc then does all the shell and menu work on the tray thread. The first Show creates
 * the thread and window; if that fails, every later Show returns without doing anything.
 */
using System.Runtime.InteropServices;

namespace CydeLia.Core.Helpers;

/// <summary>
/// The launcher's icon in the Windows notification area, shown while the window is closed to the
/// tray: a click opens the launcher again, the right-click menu offers Open and Exit. It runs its
/// own hidden message window on its own thread, so it needs no UI toolkit. Elsewhere it does nothing.
/// </summary>
public sealed class TrayHelper : IDisposable
{
    /// <summary>
    /// Custom messages in the WM_APP range (from 0x8000 up), so they cannot clash with system
    /// messages; IconEvent is also the callback message the shell sends for mouse activity on the
    /// icon.
    /// </summary>
    private const int ShowIcon = 0x8001, HideIcon = 0x8002, IconEvent = 0x8003;
    private const int WM_CLOSE = 0x0010, WM_DESTROY = 0x0002, WM_LBUTTONUP = 0x0202, WM_LBUTTONDBLCLK = 0x0203, WM_RBUTTONUP = 0x0205;

    private string _iconPath = "";
    private Action? _open;
    private Action? _exit;
    private Thread? _thread;
    private IntPtr _window;
    private IntPtr _icon;
    private bool _shown;
    /// <summary>
    /// Holds the delegate whose function pointer is given to Windows, so the garbage collector does
    /// not free it while the window can still call it.
    /// </summary>
    private WndProc? _proc;

    /// <summary>
    /// The callbacks run later on the tray thread, not on the caller's thread, so handlers that
    /// touch the UI need to dispatch to it themselves.
    /// </summary>
    public void Configure(string iconPath, Action open, Action exit)
    {
        _iconPath = iconPath;
        _open = open;
        _exit = exit;
    }

    public void Show()
    {
        if (OperatingSystem.IsWindows() && EnsureWindow())
        {
            // Posting keeps icon creation on the thread that owns the window.
            PostMessageW(_window, ShowIcon, IntPtr.Zero, IntPtr.Zero);
        }
    }

    public void Hide()
    {
        if (_window != IntPtr.Zero)
        {
            PostMessageW(_window, HideIcon, IntPtr.Zero, IntPtr.Zero);
        }
    }

    public void Dispose()
    {
        if (_window != IntPtr.Zero)
        {
            PostMessageW(_window, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
            // The thread is a background thread, so if it does not end within two seconds it still
            // will not keep the process alive.
            _thread?.Join(TimeSpan.FromSeconds(2));
            // After this, _thread stays set, so a later Show finds a zero window in EnsureWindow
            // and does nothing.
            _window = IntPtr.Zero;
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private bool EnsureWindow()
    {
        // Only the first call starts a thread; every later call returns whatever that first
        // attempt produced.
        if (_thread is not null)
        {
            return _window != IntPtr.Zero;
        }

        using var ready = new ManualResetEventSlim();
        _thread = new Thread(() =>
        {
            // The class name includes the process id, so each process registers its own class.
            _proc = Proc;
            var windowClass = new WNDCLASSW
            {
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_proc),
                hInstance = GetModuleHandleW(null),
                lpszClassName = $"ALDEREL.Launcher.Tray.{Environment.ProcessId}"
            };
            RegisterClassW(ref windowClass);
            // HWND_MESSAGE (-3): a window that only receives messages.
            _window = CreateWindowExW(0, windowClass.lpszClassName, "", 0, 0, 0, 0, 0, new IntPtr(-3), IntPtr.Zero, windowClass.hInstance, IntPtr.Zero);
            // Lets the waiting caller continue once _window is set, whether creation worked or
            // returned zero.
            ready.Set();

            // GetMessageW returns 0 for WM_QUIT and -1 on error, so the loop ends in both cases,
            // and it never starts if no window was created.
            while (_window != IntPtr.Zero && GetMessageW(out MSG message, IntPtr.Zero, 0, 0) > 0)
            {
                TranslateMessage(ref message);
                DispatchMessageW(ref message);
            }
        }) { IsBackground = true, Name = "Tray icon" };
        // Apartment state has to be set before Start; it cannot be changed once the thread is
        // running.
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        ready.Wait();
        return _window != IntPtr.Zero;
    }

    private IntPtr Proc(IntPtr window, int message, IntPtr wParam, IntPtr lParam)
    {
        switch (message)
        {
            // A Show while the icon is already present skips this case and goes to DefWindowProcW,
            // so the icon is not added twice.
            case ShowIcon when !_shown:
                // IMAGE_ICON, LR_LOADFROMFILE | LR_DEFAULTSIZE
                _icon = LoadImageW(IntPtr.Zero, _iconPath, 1, 0, 0, 0x10 | 0x40);
                _shown = Notify(window, 0);
                return IntPtr.Zero;
            case HideIcon:
                RemoveIcon(window);
                return IntPtr.Zero;
            case IconEvent:
                // For this callback the low word of lParam carries the mouse message that happened
                // over the icon.
                switch ((int)lParam & 0xFFFF)
                {
                    case WM_LBUTTONUP or WM_LBUTTONDBLCLK:
                        _open?.Invoke();
                        break;
                    case WM_RBUTTONUP:
                        ShowMenu(window);
                        break;
                }

                return IntPtr.Zero;
            case WM_CLOSE:
                // The icon is removed before the window is destroyed, because the shell ties it to
                // this window.
                RemoveIcon(window);
                DestroyWindow(window);
                return IntPtr.Zero;
            case WM_DESTROY:
                // Posts WM_QUIT, which makes GetMessageW return 0 and lets the thread end.
                PostQuitMessage(0);
                return IntPtr.Zero;
            default:
                return DefWindowProcW(window, message, wParam, lParam);
        }
    }

    private void ShowMenu(IntPtr window)
    {
        GetCursorPos(out POINT point);
        IntPtr menu = CreatePopupMenu();
        AppendMenuW(menu, 0, 1, "Open");
        AppendMenuW(menu, 0, 2, "Exit");
        // Bringing the window to the foreground first lets the menu close when the user clicks
        // somewhere else.
        SetForegroundWindow(window);
        // TPM_RETURNCMD | TPM_RIGHTBUTTON
        int chosen = TrackPopupMenu(menu, 0x0100 | 0x0002, point.X, point.Y, 0, window, IntPtr.Zero);
        // TPM_RETURNCMD makes TrackPopupMenu return the chosen id (1 for Open, 2 for Exit, 0 if
        // dismissed) instead of posting a command, so the menu can be destroyed before a callback
        // runs.
        DestroyMenu(menu);
        (chosen == 1 ? _open : chosen == 2 ? _exit : null)?.Invoke();
    }

    private void RemoveIcon(IntPtr window)
    {
        // Delete only what was actually added; _shown records whether the earlier add succeeded.
        if (_shown)
        {
            Notify(window, 2);
            _shown = false;
        }

        if (_icon != IntPtr.Zero)
        {
            DestroyIcon(_icon);
            _icon = IntPtr.Zero;
        }
    }

    // NIM_ADD = 0, NIM_DELETE = 2; NIF_MESSAGE | NIF_ICON | NIF_TIP.
    private bool Notify(IntPtr window, int action)
    {
        // The window handle together with uID 1 identifies the icon, so the add and the delete
        // refer to the same one. cbSize tells the shell which layout of the structure is being
        // passed.
        var data = new NOTIFYICONDATAW
        {
            cbSize = Marshal.SizeOf<NOTIFYICONDATAW>(), hWnd = window, uID = 1, uFlags = 0x1 | 0x2 | 0x4,
            uCallbackMessage = IconEvent, hIcon = _icon, szTip = "ALDEREL Launcher"
        };
        return Shell_NotifyIconW(action, ref data);
    }

    private delegate IntPtr WndProc(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// These structures are marshaled directly to Win32, so their field order and sizes must match
    /// the native definitions.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASSW
    {
        public uint style;
        public IntPtr lpfnWndProc;
        public int cbClsExtra, cbWndExtra;
        public IntPtr hInstance, hIcon, hCursor, hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATAW
    {
        public int cbSize;
        public IntPtr hWnd;
        public int uID, uFlags, uCallbackMessage;
        public IntPtr hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public int dwState, dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public int uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public int dwInfoFlags;
        public Guid guidItem;
        public IntPtr hBalloonIcon;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X, Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG
    {
        public IntPtr hwnd;
        public int message;
        public IntPtr wParam, lParam;
        public int time;
        public POINT pt;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern ushort RegisterClassW(ref WNDCLASSW windowClass);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr CreateWindowExW(int exStyle, string className, string windowName, int style, int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);
    [DllImport("user32.dll")] private static extern IntPtr DefWindowProcW(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] private static extern int GetMessageW(out MSG message, IntPtr window, int min, int max);
    [DllImport("user32.dll")] private static extern bool TranslateMessage(ref MSG message);
    [DllImport("user32.dll")] private static extern IntPtr DispatchMessageW(ref MSG message);
    [DllImport("user32.dll")] private static extern bool PostMessageW(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] private static extern void PostQuitMessage(int exitCode);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(IntPtr window);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr LoadImageW(IntPtr instance, string name, int type, int width, int height, int load);
    [DllImport("user32.dll")] private static extern bool DestroyIcon(IntPtr icon);
    [DllImport("user32.dll")] private static extern IntPtr CreatePopupMenu();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool AppendMenuW(IntPtr menu, int flags, nint id, string text);
    [DllImport("user32.dll")] private static extern int TrackPopupMenu(IntPtr menu, int flags, int x, int y, int reserved, IntPtr window, IntPtr rect);
    [DllImport("user32.dll")] private static extern bool DestroyMenu(IntPtr menu);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr window);
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT point);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr GetModuleHandleW(string? name);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern bool Shell_NotifyIconW(int message, ref NOTIFYICONDATAW data);
}
