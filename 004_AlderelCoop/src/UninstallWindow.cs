/*
 * Confirms and performs removal of an install folder. The constructor normalises the path and
 * requires two marker files before enabling Remove. The Remove handler first refuses while any
 * process runs from inside the folder. It then locks the controls and runs `Uninstaller.Remove` on
 * a worker thread, passing the keep-profiles choice and a progress callback marshalled to the
 * dispatcher, and shows the outcome. After one attempt, whether it succeeded or failed, `_done` is
 * set and the same button becomes Close.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using AlderelCoop.Core;

namespace AlderelCoop
{
    /// Takes an installed folder back out of service: its shortcuts, its entry in Apps & Features
    /// and its files. The profiles can be copied first into a date-and-time folder under Documents.
    public partial class UninstallWindow : Window
    {
        /// <summary>
        /// Full path without a trailing backslash, so the `_dir + "\\"` prefix test only matches
        /// files inside the folder.
        /// </summary>
        readonly string _dir;
        readonly bool _valid;
        bool _done;

        public UninstallWindow(string dir)
        {
            InitializeComponent();
            // For example "D:\Coop\" becomes "D:\Coop". A relative path resolves against the
            // current directory.
            _dir = Path.GetFullPath(dir.TrimEnd('\\'));
            // Both marker files must exist; either one alone is not enough.
            _valid = File.Exists(Path.Combine(_dir, ".sptcoop"))
                 && File.Exists(Path.Combine(_dir, "install.json"));
            Message.Text = _valid
                ? "This removes the ALDEREL Co-op folder " + _dir + ", its shortcuts and its entry in " +
                  "Apps & Features. Your official Escape from Tarkov install is not touched."
                : _dir + " doesn't look like an ALDEREL Co-op install folder, so nothing will be removed.";
            // With an invalid folder only Cancel is usable.
            RemoveButton.IsEnabled = _valid;
        }

        async void Remove(object sender, RoutedEventArgs e)
        {
            // Once an attempt has finished, the button acts purely as Close.
            if (_done) { Close(); return; }

            // Anything still running from inside the folder would keep its files locked.
            List<string> running = Process.GetProcesses()
                .Where(p =>
                {
                    // Processes whose module path can't be read are treated as not running from
                    // the folder.
                    try { return p.MainModule.FileName.StartsWith(_dir + "\\", StringComparison.OrdinalIgnoreCase); }
                    catch { return false; }
                })
                .Select(p => p.ProcessName)
                .Distinct()
                .ToList();
            if (running.Count > 0)
            {
                Status.Text = "Close these first: " + string.Join(", ", running);
                Status.Foreground = (System.Windows.Media.Brush)FindResource("Warn");
                return;
            }

            // Disabling the controls blocks a second click or a cancel mid-removal, and the
            // checkbox value is fixed for the whole run.
            RemoveButton.IsEnabled = false;
            CancelButton.IsEnabled = false;
            KeepProfiles.IsEnabled = false;
            Bar.Visibility = Visibility.Visible;
            bool keep = KeepProfiles.IsChecked == true;

            string savedCopy = null;
            try
            {
                // Progress is reported on the worker thread, so each value is posted to the UI
                // thread. The await resumes on the UI thread, where `Status` can be set.
                savedCopy = await Task.Run(() => DoRemove(keep,
                    f => Dispatcher.BeginInvoke(new Action(() => Bar.Value = f))));
                Status.Text = savedCopy != null ? "Removed. Your profiles are in " + savedCopy + "." : "Removed.";
                Status.Foreground = (System.Windows.Media.Brush)FindResource("Ok");
            }
            catch (Exception ex)
            {
                Status.Text = "Some files could not be removed: " + ex.Message;
                Status.Foreground = (System.Windows.Media.Brush)FindResource("Bad");
            }

            // Set after failure too, so this window offers no retry; the button now just closes
            // it.
            _done = true;
            RemoveButton.Content = "Close";
            RemoveButton.IsEnabled = true;
        }

        /// Returns the folder the profiles were copied to, or null when no copy was made.
        string DoRemove(bool keepProfiles, Action<double> progress)
        {
            // Returns whatever `Uninstaller.Remove` returns; exceptions propagate to the handler's
            // catch.
            return Uninstaller.Remove(_dir, keepProfiles, progress);
        }

        void Cancel(object sender, RoutedEventArgs e) { Close(); }

        void Drag(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
                DragMove();
        }
    }
}
