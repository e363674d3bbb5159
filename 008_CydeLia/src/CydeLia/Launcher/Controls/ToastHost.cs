/*
 * Shows a stack of toast notifications in the bottom-right corner. The static Show method posts
 * each message to the UI thread, where the most recently constructed host either presents it at
 * once or queues it when three toasts are already in the panel. Each toast fades in, stays up,
 * then fades out and is removed. Each removal pulls queued messages in until the stack is full
 * again. A small per-toast record holds the hover, expiry and hiding flags, which decide whether
 * moving the pointer over a fading toast brings it back; a fade started by the close button cannot
 * be stopped this way.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace CydeLia.Launcher.Controls;
public class ToastHost : StackPanel
{
    /// <summary>
    /// The limit counts panel children, and a fading toast stays a child until Remove runs, so new
    /// messages wait in _pending during that fade.
    /// </summary>
    private const int MaxShown = 3;
    private const double ShownOpacity = 0.95;
    private const string CloseIcon = "M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z";
    /// <summary>
    /// The expiry timer fires after Fade + Visible, which is 2100 ms. The fade out then takes
    /// another 100 ms, so a toast that is never hovered is gone after about 2200 ms.
    /// </summary>
    private static readonly TimeSpan Visible = TimeSpan.FromMilliseconds(2000);
    private static readonly TimeSpan Fade = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// First-in, first-out queue of overflow messages. Only Remove drains it.
    /// </summary>
    private readonly Queue<(string, ToastSeverity)> _pending = new();

    public ToastHost()
    {
        Spacing = 16;
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom;
        Margin = new Thickness(0, 0, 24, 24);

        // Show targets the last host constructed. Before any host exists, the null-conditional
        // call drops messages.
        Current = this;
    }

    public static ToastHost? Current { get; private set; }

    public static void Show(string message, ToastSeverity severity = ToastSeverity.Normal)
    {
        // Posting lets Show be called from any thread, while the queue and Children are changed
        // only on the UI thread.
        Dispatcher.UIThread.Post(() => Current?.Add(message, severity));
    }

    private void Add(string message, ToastSeverity severity)
    {
        if (Children.Count >= MaxShown)
        {
            _pending.Enqueue((message, severity));
            return;
        }

        Present(message, severity);
    }

    /// <summary>
    /// Holds the state shared by the pointer, expiry and close handlers for one toast.
    /// </summary>
    private sealed class Toast
    {
        public Toast(Border view)
        {
            View = view;
        }

        public Border View { get; }

        public bool Hovered { get; set; }

        public bool Expired { get; set; }

        public bool Hiding { get; set; }

        public bool Cancellable { get; set; }

        public IDisposable? RemoveTimer { get; set; }
    }
    
    private static readonly Dictionary<ToastSeverity, (string, string)> Looks = new()
    {
        [ToastSeverity.Success] = ("#0BBA83", "M16.59 7.58 10 14.17l-3.59-3.58L5 12l5 5 8-8zM12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8z"),
        [ToastSeverity.Warning] = ("#FFA800", "M12 5.99 19.53 19H4.47L12 5.99M12 2 1 21h22L12 2zm1 14h-2v2h2v-2zm0-6h-2v4h2v-4z"),
        [ToastSeverity.Error] = ("#F64E62", "M11 15h2v2h-2zm0-8h2v6h-2zm.99-5C6.47 2 2 6.48 2 12s4.47 10 9.99 10C17.52 22 22 17.52 22 12S17.52 2 11.99 2zM12 20c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8z"),
        [ToastSeverity.Info] = ("#3299FF", "M11 7h2v2h-2zm0 4h2v6h-2zm1-9C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.41 0-8-3.59-8-8s3.59-8 8-8 8 3.59 8 8-3.59 8-8 8z"),
        [ToastSeverity.Normal] = ("#27272F", "M17 10H7v2h10v-2zm2-7h-1V1h-2v2H8V1H6v2H5c-1.11 0-1.99.9-1.99 2L3 19c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm0 16H5V8h14v11zm-5-5H7v2h7v-2z"),
    };

    /// <summary>
    /// While the pointer is over the toast, expiry only sets the flag, and OnPointerExited starts
    /// the fade later.
    /// </summary>
    private void OnExpired(Toast toast)
    {
        toast.Expired = true;
        if (!toast.Hovered)
        {
            Hide(toast, cancellable: true);
        }
    }

    private void OnPointerEntered(Toast toast)
    {
        toast.Hovered = true;

        // Disposing RemoveTimer stops the pending Remove, and restoring the opacity animates the
        // toast back in. Expired stays true, so leaving the toast starts the fade again.
        if (toast is { Hiding: true, Cancellable: true })
        {
            toast.RemoveTimer?.Dispose();
            toast.Hiding = false;
            toast.View.Opacity = ShownOpacity;
        }
    }

    private void OnPointerExited(Toast toast)
    {
        toast.Hovered = false;

        if (toast is { Expired: true, Hiding: false })
        {
            Hide(toast, cancellable: true);
        }
    }

    private void Hide(Toast toast, bool cancellable)
    {
        // A toast that is already fading or already removed is left as it is. This covers the
        // uncancellable expiry timer that fires after a close-button removal.
        if (toast.Hiding || !Children.Contains(toast.View))
        {
            return;
        }

        toast.Hiding = true;
        toast.Cancellable = cancellable;

        // The opacity transition animates this change, and the removal timer uses the same Fade
        // duration so the view leaves only once it is invisible.
        toast.View.Opacity = 0;

        toast.RemoveTimer = DispatcherTimer.RunOnce(() => Remove(toast), Fade);
    }

    private void Remove(Toast toast)
    {
        Children.Remove(toast.View);
        // For example, with three shown and two pending, one removal presents one pending message
        // and the loop stops at three.
        while (Children.Count < MaxShown && _pending.TryDequeue(out var p))
        {
            Present(p.Item1, p.Item2);
        }
    }

    private void Present(string message, ToastSeverity severity)
    {
        // A severity with no entry in Looks makes the indexer throw.
        var (background, icon) = Looks[severity];
        var closeButton = new Button
        {
            Classes = { "icon" },
            Padding = new Thickness(3),
            Margin = new Thickness(24, 0, -8, 0),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Content = new MaterialIcon
            {
                Data = Geometry.Parse(CloseIcon),
                Width = 20, Height = 20,
                Foreground = Brushes.White
            }
        };
        DockPanel.SetDock(closeButton, Avalonia.Controls.Dock.Right);
        
        var iconbox = new MaterialIcon
        {
            Data = Geometry.Parse(icon),
            Width = 24, Height = 24,
            Opacity = 0.9,
            Foreground = Brushes.White,
            Margin = new Thickness(0, 7, 12, 7),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        DockPanel.SetDock(iconbox, Avalonia.Controls.Dock.Left);

        // The view starts at opacity 0 so that setting ShownOpacity after insertion plays the
        // fade-in transition.
        var view = new Border
        {
            Background = Brush.Parse(background),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(16, 6),
            MinWidth = 288, MaxWidth = 500,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            BoxShadow = BoxShadows.Parse("0 3 5 -1 #33000000, 0 6 10 0 #24000000, 0 1 18 0 #1F000000"),
            Opacity = 0,
            Transitions =
            [
                new DoubleTransition { Property = OpacityProperty, Duration = Fade }
            ],
            Child = new DockPanel
            {
                Children =
                {
                    iconbox,
                    closeButton,
                    new TextBlock
                    {
                        Text = message,
                        FontSize = 14,
                        LineHeight = 20.02,
                        LetterSpacing = 0.15,
                        Foreground = Brushes.White,
                        TextWrapping = TextWrapping.Wrap,
                        Padding = new Thickness(0, 8),
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    }
                }
            }
        };

        var toast = new Toast(view);
        // A close-button fade is not cancellable, so hovering does not undo it.
        closeButton.Click += (_, _) => Hide(toast, cancellable: false);

        view.PointerEntered += (_, _) => OnPointerEntered(toast);
        view.PointerExited += (_, _) => OnPointerExited(toast);

        // Index 0 puts the newest toast at the top of the bottom-anchored stack.
        Children.Insert(0, view);
        view.Opacity = ShownOpacity;
        DispatcherTimer.RunOnce(() => OnExpired(toast), Fade + Visible);
    }
}
