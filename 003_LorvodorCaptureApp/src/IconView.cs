/*
 * Draws a small set of stroked line icons. The view is its own drawable, so the GraphicsView calls
 * Draw here, and that paints whichever IconKind is set. Changing Kind or Color invalidates the
 * view so it repaints. Every shape is laid out on a 24×24 grid, which Draw scales evenly to the
 * view's shorter side and centres, so icons keep their proportions in any rectangle.
 */
namespace Lorvodor.Capture.App;

/// <summary>
/// Los iconos de la interfaz, dibujados a trazo en el color dado sobre un lienzo de 24×24.
/// </summary>
public sealed class IconView : GraphicsView, IDrawable
{
    /// <summary>
    /// Changing Kind goes through Redraw, which invalidates the view so the new shape appears on
    /// the next paint. The default, None, draws nothing.
    /// </summary>
    public static readonly BindableProperty KindProperty = BindableProperty.Create(
        nameof(Kind), typeof(IconKind), typeof(IconView), IconKind.None, propertyChanged: Redraw);

    /// <summary>
    /// The colour is used for both stroke and fill, and defaults to white.
    /// </summary>
    public static readonly BindableProperty ColorProperty = BindableProperty.Create(
        nameof(Color), typeof(Color), typeof(IconView), Colors.White, propertyChanged: Redraw);

    public IconView()
    {
        Drawable = this;
        BackgroundColor = Colors.Transparent;
        // The icon sits on top of the button it labels; the tap belongs to the button.
        InputTransparent = true;
    }

    public IconKind Kind
    {
        get => (IconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public Color Color
    {
        get => (Color)GetValue(ColorProperty);
        set => SetValue(ColorProperty, value);
    }

    private static void Redraw(BindableObject view, object oldValue, object newValue) => ((IconView)view).Invalidate();

    public void Draw(ICanvas canvas, RectF rect)
    {
        if (Kind == IconKind.None) return;
        // For example, a 48×36 view gives scale 1.5. The origin moves to (24 − 18, 18 − 18) = (6,
        // 0), so the 36-unit-square grid sits centred across the width.
        var scale = Math.Min(rect.Width, rect.Height) / 24f;
        // SaveState and RestoreState keep the translate, scale and stroke settings from leaking
        // into later drawing on the same canvas.
        canvas.SaveState();
        canvas.Translate(rect.Center.X - 12 * scale, rect.Center.Y - 12 * scale);
        canvas.Scale(scale, scale);
        canvas.StrokeColor = Color;
        canvas.FillColor = Color;
        // The width is in grid units, so after Scale the stroke thickens with the view.
        canvas.StrokeSize = 2;
        canvas.StrokeLineCap = LineCap.Round;
        canvas.StrokeLineJoin = LineJoin.Round;

        switch (Kind)
        {
            case IconKind.Settings:
                // A cog: eight teeth round a ring.
                for (var i = 0; i < 8; i++)
                {
                    // There are eight spokes 45° apart (π/4 radians each), and each runs from
                    // radius 7, on the ring, out to radius 10.
                    var a = i * Math.PI / 4;
                    canvas.DrawLine(12 + 7 * (float)Math.Cos(a), 12 + 7 * (float)Math.Sin(a),
                        12 + 10 * (float)Math.Cos(a), 12 + 10 * (float)Math.Sin(a));
                }
                canvas.DrawCircle(12, 12, 7);
                canvas.DrawCircle(12, 12, 3);
                break;
            case IconKind.Back:
                canvas.DrawLine(15, 5, 8, 12);
                canvas.DrawLine(8, 12, 15, 19);
                break;
            case IconKind.Check:
                canvas.DrawLine(5, 12.5f, 10, 17.5f);
                canvas.DrawLine(10, 17.5f, 19, 7);
                break;
            case IconKind.Upload:
                canvas.DrawLine(12, 16, 12, 5);
                canvas.DrawLine(7, 10, 12, 5);
                canvas.DrawLine(12, 5, 17, 10);
                canvas.DrawLine(5, 19, 19, 19);
                break;
            case IconKind.Info:
                canvas.DrawCircle(12, 12, 9);
                canvas.DrawLine(12, 11, 12, 16.5f);
                // The filled dot sits above the stem.
                canvas.FillCircle(12, 7.5f, 1.2f);
                break;
        }
        canvas.RestoreState();
    }
}
