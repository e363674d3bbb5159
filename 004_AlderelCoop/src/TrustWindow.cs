/*
 * Dialog that shows a server certificate fingerprint and returns the user's choice through
 * `DialogResult`: true from Trust, false from Cancel. The constructor fills in the fingerprint in
 * two formats through `TlsTrust`, then picks one of two layouts from `state`. Changed gets red
 * styling, the old pinned fingerprint alongside the new one, and relabelled buttons. Any other
 * state gets first-connection wording.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using AlderelCoop.Core;

namespace AlderelCoop
{
    /// The server's identity dialog. The fingerprint is shown so it can be compared with
    /// what the host reads off their launcher.
    public partial class TrustWindow : Window
    {
        public TrustWindow(string endpoint, byte[] fingerprint, TrustState state, string pinnedBase64)
        {
            InitializeComponent();

            Fingerprint.Text = TlsTrust.Ssh(fingerprint);
            ShortHex.Text = TlsTrust.ShortHex(fingerprint) + " …";

            // Only Changed switches layout; every other `TrustState` value falls through to the
            // first-connection text.
            if (state == TrustState.Changed)
            {
                var red = (Brush)FindResource("Bad");
                Heading.Text = "This server's identity changed";

                // Alpha 38 of 255, about 15% opaque, gives the badge a faint tint behind the red
                // icon stroke.
                Badge.Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(38, 239, 107, 91));
                BadgeIcon.Stroke = red;
                Message.Text = endpoint + " is presenting a different certificate than the one you " +
                    "trusted before. That's expected if your host reinstalled or moved their server. " +
                    "It could also mean someone is intercepting the connection.";
                FingerprintLabel.Text = "NEW FINGERPRINT";
                OldPanel.Visibility = Visibility.Visible;
                // The old fingerprint is formatted from the stored base64 string, while the new
                // one comes from the raw bytes.
                OldFingerprint.Text = TlsTrust.Ssh(pinnedBase64);
                Hint.Text = "Ask your host what their launcher shows as \"Server fingerprint\". Only " +
                    "trust the new one if it matches.";
                Hint.Foreground = red;
                TrustButton.Content = "Trust new fingerprint";
                CancelButton.Content = "Don't connect";
            }
            else
            {
                Heading.Text = "First connection to this server";
                Message.Text = "You haven't connected to " + endpoint + " before. ALDEREL servers use their " +
                    "own certificate, so check this fingerprint once with your host. After that, ALDEREL Co-op " +
                    "remembers it and warns you if it ever changes.";
                Hint.Text = "Your host sees this under \"Server fingerprint\" in their ALDEREL Co-op launcher.";
            }
        }

        /// <summary>
        /// Setting `DialogResult` also closes the window when it was opened as a dialog.
        /// </summary>
        void Trust(object sender, RoutedEventArgs e) { DialogResult = true; }
        void Cancel(object sender, RoutedEventArgs e) { DialogResult = false; }

        void Drag(object sender, MouseButtonEventArgs e)
        {
            // `DragMove` needs the mouse button held down, so it is only called while the button
            // is pressed.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }
    }
}
