/*
 * A decorator that paints a frosted-glass panel. Behind its child it draws the slice of Backdrop's
 * glass blur that lies under it, then an optional tint, then a border, all clipped to the rounded
 * corners. Layer chooses between the page blur and the dialog blur. It redraws whenever Backdrop
 * raises Changed or a layout pass runs. Both hooks are added on attach and removed on detach, so a
 * detached panel leaves no handler on the static event.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace CydeLia.Launcher.Controls;

public class GlassBorder : Decorator
{
    /// <summary>
    /// Defaults to the page blur; Dialog selects the blur taken from the page under the dialog
    /// scrim.
    /// </summary>
    public static readonly StyledProperty<BackdropLayer> LayerProperty = AvaloniaProperty.Register<GlassBorder, BackdropLayer>(nameof(Layer), BackdropLayer.Page);
    public static readonly StyledProperty<IBrush?> BackgroundProperty = Border.BackgroundProperty.AddOwner<GlassBorder>();
    public static readonly StyledProperty<IBrush?> BorderBrushProperty = Border.BorderBrushProperty.AddOwner<GlassBorder>();
    public static readonly StyledProperty<Thickness> BorderThicknessProperty = Border.BorderThicknessProperty.AddOwner<GlassBorder>();
    public static readonly StyledProperty<CornerRadius> CornerRadiusProperty = Border.CornerRadiusProperty.AddOwner<GlassBorder>();
    public static readonly StyledProperty<BoxShadows> BoxShadowProperty = Border.BoxShadowProperty.AddOwner<GlassBorder>();

    static GlassBorder()
    {
        AffectsRender<GlassBorder>(LayerProperty, BackgroundProperty, BorderBrushProperty, BorderThicknessProperty, CornerRadiusProperty, BoxShadowProperty);
        // Thickness changes the space reserved around the child, so it must trigger a new measure,
        // not only a redraw.
        AffectsMeasure<GlassBorder>(BorderThicknessProperty);
    }

    public BackdropLayer Layer { get => GetValue(LayerProperty); set => SetValue(LayerProperty, value); }
    public IBrush? Background { get => GetValue(BackgroundProperty); set => SetValue(BackgroundProperty, value); }
    public IBrush? BorderBrush { get => GetValue(BorderBrushProperty); set => SetValue(BorderBrushProperty, value); }
    public Thickness BorderThickness { get => GetValue(BorderThicknessProperty); set => SetValue(BorderThicknessProperty, value); }
    public CornerRadius CornerRadius { get => GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
    public BoxShadows BoxShadow { get => GetValue(BoxShadowProperty); set => SetValue(BoxShadowProperty, value); }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        Backdrop.Changed += InvalidateVisual;
        // The backdrop is sliced by this control's on-screen position; redraw after each layout pass so the slice follows it.
        LayoutUpdated += OnLayoutUpdated;
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        Backdrop.Changed -= InvalidateVisual;
        LayoutUpdated -= OnLayoutUpdated;
        base.OnDetachedFromVisualTree(e);
    }

    private void OnLayoutUpdated(object? sender, System.EventArgs e) => InvalidateVisual();

    protected override Size MeasureOverride(Size availableSize)
    {
        // Padding and border are both reserved around the child. For example, padding 8 and border
        // 1 on every side give a chrome of 9, so an empty panel measures 18 by 18 and a 100×40
        // child yields 118×58.
        Thickness chrome = Padding + BorderThickness;
        if (Child is null)
            return new Size(chrome.Left + chrome.Right, chrome.Top + chrome.Bottom);

        Child.Measure(availableSize.Deflate(chrome));
        return Child.DesiredSize.Inflate(chrome);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        Child?.Arrange(new Rect(finalSize).Deflate(Padding + BorderThickness));
        return finalSize;
    }

    public override void Render(DrawingContext context)
    {
        Rect bounds = new Rect(Bounds.Size);
        RoundedRect rounded = new RoundedRect(bounds, CornerRadius);
        // The shadow is drawn before the clip is pushed; the clip would otherwise cut away the
        // part of the shadow outside the bounds.
        if (BoxShadow.Count > 0)
            context.DrawRectangle(null, null, rounded, BoxShadow);

        using DrawingContext.PushedState clip = context.PushClip(rounded);
        // The order matters: backdrop, then tint, then border, with each layer painting over the
        // one before.
        DrawBackdrop(context, bounds);

        if (Background is not null)
            context.DrawRectangle(Background, null, bounds);

        DrawBorder(context, bounds);
    }

    /// <summary>Draws the slice of the glass blur that lies behind this control, so the panel's frost lines up with where it sits.</summary>
    private void DrawBackdrop(DrawingContext context, Rect bounds)
    {
        Avalonia.Media.Imaging.Bitmap? glass = Backdrop.GlassFor(Layer);
        TopLevel? topLevel = TopLevel.GetTopLevel(this);
        if (glass is null || topLevel is null)
            return;

        // This control's top-left in window coordinates, in logical units; null when the two
        // visuals can't be related.
        var origin = this.TranslatePoint(new Point(0, 0), topLevel);
        if (origin is null)
            return;

        double scaling = topLevel.RenderScaling;
        // The glass bitmap is built in physical pixels, so the logical position and size are
        // multiplied by the scaling. At 1.5, a 200×100 panel at (40, 20) samples the 300×150
        // region starting at (60, 30).
        Rect source = new Rect(origin.Value.X * scaling, origin.Value.Y * scaling, bounds.Width * scaling, bounds.Height * scaling);
        context.DrawImage(glass, source, bounds);
    }

    private void DrawBorder(DrawingContext context, Rect bounds)
    {
        Thickness thickness = BorderThickness;
        if (BorderBrush is null || thickness == default)
            return;

        if (thickness.IsUniform)
        {
            // Inset by half the stroke so the line sits inside the bounds.
            Rect inner = bounds.Deflate(thickness.Left / 2);
            // Radii shrink by the same half-stroke so the stroke follows the outer curve at a
            // constant inset. A radius of 8 with a 2-wide stroke becomes 7, and Max keeps smaller
            // radii from going negative.
            CornerRadius radii = new CornerRadius(
                System.Math.Max(0, CornerRadius.TopLeft - thickness.Left / 2),
                System.Math.Max(0, CornerRadius.TopRight - thickness.Left / 2),
                System.Math.Max(0, CornerRadius.BottomRight - thickness.Left / 2),
                System.Math.Max(0, CornerRadius.BottomLeft - thickness.Left / 2));

            context.DrawRectangle(null, new Pen(BorderBrush, thickness.Left), new RoundedRect(inner, radii));
            return;
        }

        // Uneven sides are drawn as four filled strips with square corners, which the rounded clip
        // still trims.
        context.FillRectangle(BorderBrush, new Rect(0, 0, bounds.Width, thickness.Top));
        context.FillRectangle(BorderBrush, new Rect(bounds.Width - thickness.Right, 0, thickness.Right, bounds.Height));
        context.FillRectangle(BorderBrush, new Rect(0, bounds.Height - thickness.Bottom, bounds.Width, thickness.Bottom));
        context.FillRectangle(BorderBrush, new Rect(0, 0, thickness.Left, bounds.Height));
    }
}
