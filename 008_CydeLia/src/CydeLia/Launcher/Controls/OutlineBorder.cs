/*
 * Strokes a one-pixel rounded-rectangle outline that leaves a gap on its top edge from NotchStart
 * to NotchStart plus NotchWidth. The path is rebuilt on every render from the current size and the
 * four properties, and a change to any of them triggers a redraw.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace CydeLia.Launcher.Controls;

public class OutlineBorder : Control
{
    public static readonly StyledProperty<double> NotchStartProperty = AvaloniaProperty.Register<OutlineBorder, double>(nameof(NotchStart));
    public static readonly StyledProperty<double> NotchWidthProperty = AvaloniaProperty.Register<OutlineBorder, double>(nameof(NotchWidth));
    public static readonly StyledProperty<double> CornerRadiusProperty = AvaloniaProperty.Register<OutlineBorder, double>(nameof(CornerRadius), 4);
    public static readonly StyledProperty<IBrush?> StrokeProperty = AvaloniaProperty.Register<OutlineBorder, IBrush?>(nameof(Stroke));

    static OutlineBorder()
    {
        AffectsRender<OutlineBorder>(NotchStartProperty, NotchWidthProperty, CornerRadiusProperty, StrokeProperty);
    }

    public double NotchStart { get => GetValue(NotchStartProperty); set => SetValue(NotchStartProperty, value); }
    public double NotchWidth { get => GetValue(NotchWidthProperty); set => SetValue(NotchWidthProperty, value); }
    public double CornerRadius { get => GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
    public IBrush? Stroke { get => GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }

    public override void Render(DrawingContext context)
    {
        // Half-pixel inset so the hairline stays single-weight instead of blurring across two rows.
        const double half = 0.5;
        double left = half, top = half;
        double right = Bounds.Width - half, bottom = Bounds.Height - half;
        double radius = CornerRadius;
        Size radii = new Size(radius, radius);

        // Starts on the right of the notch and runs clockwise, leaving the notch open.
        StreamGeometry geometry = new StreamGeometry();
        using (StreamGeometryContext g = geometry.Open())
        {
            // The figure begins at the right end of the notch. NotchStart and NotchWidth are in
            // the control's own units and are not shifted by the half-pixel inset.
            g.BeginFigure(new Point(NotchStart + NotchWidth, top), isFilled: false);
            g.LineTo(new Point(right - radius, top));
            // Each ArcTo turns one quarter corner clockwise. With a 200×56 control and radius 4,
            // this first arc runs from (195.5, 0.5) to (199.5, 4.5).
            g.ArcTo(new Point(right, top + radius), radii, 0, false, SweepDirection.Clockwise);
            g.LineTo(new Point(right, bottom - radius));
            g.ArcTo(new Point(right - radius, bottom), radii, 0, false, SweepDirection.Clockwise);
            g.LineTo(new Point(left + radius, bottom));
            g.ArcTo(new Point(left, bottom - radius), radii, 0, false, SweepDirection.Clockwise);
            g.LineTo(new Point(left, top + radius));
            g.ArcTo(new Point(left + radius, top), radii, 0, false, SweepDirection.Clockwise);
            // Ending at NotchStart with an open figure leaves the notch segment undrawn; with a
            // NotchWidth of 0 the two ends meet.
            g.LineTo(new Point(NotchStart, top));
            g.EndFigure(isClosed: false);
        }

        // No fill brush is passed and the figure is unfilled, so only the outline is painted.
        context.DrawGeometry(null, new Pen(Stroke, 1), geometry);
    }
}
