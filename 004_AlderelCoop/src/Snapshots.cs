using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AlderelCoop
{
    /// Renders a window's own content to PNG.
    internal static class Snapshots
    {
        public static void Render(Window w, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var root = (FrameworkElement)w.Content;
            // The drop shadow lives in the window, outside the panel's bounds; capturing the
            // root would be a solid wash of the shadow colour. The panel is the picture.
            var margin = root.Margin;
            root.Margin = new Thickness(0);
            w.UpdateLayout();
            const double scale = 1.5; // 144 dpi: the window's corners stay crisp enough to zoom
            var bmp = new RenderTargetBitmap(
                (int)(root.ActualWidth * scale), (int)(root.ActualHeight * scale),
                96 * scale, 96 * scale, PixelFormats.Pbgra32);
            bmp.Render(root);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using (var f = File.Create(path)) enc.Save(f);
            root.Margin = margin;
        }
    }
}
