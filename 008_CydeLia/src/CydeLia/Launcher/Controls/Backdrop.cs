using System;

using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

using SkiaSharp;

namespace CydeLia.Launcher.Controls;

public static class Backdrop
{
    private static readonly SKColor PageOverlay = new SKColor(0, 0, 0, 153); // black at 60 %
    private static readonly SKColor DialogScrim = new SKColor(33, 33, 33, 127); // M3 scrim 50 % #212121
    private const float PageBlur = 2f; // logical px
    private const float GlassBlur = 20f; // logical px, the frost sampled behind glass panels
    private const float DialogBackdropBlur = 10f; // logical px, under the dialog scrim

    private static SKBitmap? _source;

    public static event Action? Changed;

    /// <summary>The blurred image shown behind the whole window.</summary>
    public static Bitmap? Page { get; private set; }

    /// <summary>The page blur under the dialog scrim.</summary>
    public static Bitmap? DialogPage { get; private set; }

    /// <summary>The heavier blur a glass panel samples, again under its own overlay.</summary>
    private static Bitmap? PageGlass { get; set; }

    private static Bitmap? DialogGlass { get; set; }

    public static Bitmap? GlassFor(BackdropLayer layer) => layer == BackdropLayer.Dialog ? DialogGlass : PageGlass;

    public static void RebuildPage(Size clientSize, double scaling, bool useArtwork)
    {
        int pixelWidth = (int)Math.Round(clientSize.Width * scaling);
        int pixelHeight = (int)Math.Round(clientSize.Height * scaling);
        if (pixelWidth <= 0 || pixelHeight <= 0)
            return;

        using SKBitmap frame = useArtwork ? Cover(_source ??= LoadArtwork(), pixelWidth, pixelHeight) : Plain(pixelWidth, pixelHeight);
        Bitmap? oldPage = Page, oldGlass = PageGlass;
        Page = Blur(frame, PageBlur * (float)scaling, PageOverlay);
        PageGlass = Blur(frame, Combine(PageBlur, GlassBlur) * (float)scaling, PageOverlay);
        Changed?.Invoke();
        oldPage?.Dispose();
        oldGlass?.Dispose();
    }

    public static void RebuildDialog(Bitmap renderedPage, double scaling)
    {
        Bitmap? oldBackdrop = DialogPage, oldGlass = DialogGlass;
        using SKBitmap rendered = ToSkia(renderedPage);
        DialogPage = Blur(rendered, DialogBackdropBlur * (float)scaling, DialogScrim);
        DialogGlass = Blur(rendered, Combine(DialogBackdropBlur, GlassBlur) * (float)scaling, DialogScrim);
        Changed?.Invoke();
        oldBackdrop?.Dispose();
        oldGlass?.Dispose();
    }

    private static SKBitmap Plain(int width, int height)
    {
        // Plain background #27272F at the client size.
        SKBitmap bitmap = new SKBitmap(width, height, false);
        bitmap.Erase(new SKColor(39, 39, 47));
        return bitmap;
    }

    /// <summary>Two Gaussian blurs in a row equal one whose sigma is the root of the sum of their squares.</summary>
    private static float Combine(float a, float b) => MathF.Sqrt(a * a + b * b);

    private static SKBitmap LoadArtwork()
    {
        using System.IO.Stream stream = AssetLoader.Open(new Uri("avares://ALDEREL.Launcher/Assets/bg.jpg"));
        return SKBitmap.Decode(stream);
    }

    /// <summary>Paints the artwork centered, its aspect preserved, over the whole client.</summary>
    private static SKBitmap Cover(SKBitmap source, int width, int height)
    {
        float scale = Math.Max((float)width / source.Width, (float)height / source.Height);
        float drawnWidth = source.Width * scale, drawnHeight = source.Height * scale;
        SKRect destination = SKRect.Create((width - drawnWidth) / 2, (height - drawnHeight) / 2, drawnWidth, drawnHeight);
        SKBitmap result = new SKBitmap(width, height, false);
        using SKCanvas canvas = new SKCanvas(result);
        using SKImage image = SKImage.FromBitmap(source);
        canvas.DrawImage(image, destination, new SKSamplingOptions(SKCubicResampler.Mitchell));
        return result;
    }

    private static Bitmap Blur(SKBitmap input, float sigma, SKColor overlay)
    {
        using SKSurface surface = SKSurface.Create(new SKImageInfo(input.Width, input.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
        SKCanvas canvas = surface.Canvas;
        using (SKPaint paint = new SKPaint { ImageFilter = SKImageFilter.CreateBlur(sigma, sigma, SKShaderTileMode.Mirror) })
        using (SKImage image = SKImage.FromBitmap(input))
        {
            canvas.DrawImage(image, 0, 0, paint);
        }

        // The overlay after the blur, so it stays a flat tint.
        canvas.DrawColor(overlay, SKBlendMode.SrcOver);

        using SKPixmap pixels = surface.PeekPixels();
        return new Bitmap(Avalonia.Platform.PixelFormat.Bgra8888, AlphaFormat.Premul, pixels.GetPixels(),
            new PixelSize(input.Width, input.Height), new Vector(96, 96), pixels.RowBytes);
    }

    /// <summary>Converts the composited page into the SkiaSharp bitmap the dialog backdrop blurs from.</summary>
    private static SKBitmap ToSkia(Bitmap bitmap)
    {
        // Give the destination the bitmap's own channel order so the pixels copy straight across.
        SKColorType colorType = bitmap.Format == Avalonia.Platform.PixelFormat.Rgba8888 ? SKColorType.Rgba8888 : SKColorType.Bgra8888;
        SKBitmap result = new SKBitmap(new SKImageInfo(bitmap.PixelSize.Width, bitmap.PixelSize.Height, colorType, SKAlphaType.Premul));
        bitmap.CopyPixels(new PixelRect(bitmap.PixelSize), result.GetPixels(), result.ByteCount, result.RowBytes);
        return result;
    }
}
