/*
 * Draws a vector icon geometry filled with Foreground, scaled uniformly from a 24-unit design grid
 * to the control's width.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;

namespace CydeLia.Launcher.Controls;

public class MaterialIcon : Control
{
    public static readonly StyledProperty<Geometry?> DataProperty = AvaloniaProperty.Register<MaterialIcon, Geometry?>(nameof(Data));
    /// <summary>
    /// Shares the text Foreground property, so an icon can take the colour of the surrounding text.
    /// </summary>
    public static readonly StyledProperty<IBrush?> ForegroundProperty = TextElement.ForegroundProperty.AddOwner<MaterialIcon>();

    static MaterialIcon()
    {
        AffectsRender<MaterialIcon>(DataProperty, ForegroundProperty);
    }

    public Geometry? Data { get => GetValue(DataProperty); set => SetValue(DataProperty, value); }
    public IBrush? Foreground { get => GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

    public override void Render(DrawingContext context)
    {
        if (Data is null)
            return;

        // Height is ignored, so the scale comes from width alone; a 36-wide icon draws its 24-unit
        // path at 1.5 times size.
        double scale = Bounds.Width / 24;
        using DrawingContext.PushedState transform = context.PushTransform(Matrix.CreateScale(scale, scale));
        context.DrawGeometry(Foreground, null, Data);
    }
}
