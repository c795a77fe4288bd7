namespace Lorvodor.Capture.App;

/// <summary>
/// Colours for the canvas instruments. Throttle and brake are built in OKLCH
/// from the <c>AxDataPedal*</c> sizes; the tyre ramp interpolates its three
/// <c>AxColorTyreCold/Ok/Hot</c> anchors through OKLab against the
/// <c>AxDataTyre*C</c> temperatures.
/// </summary>
public static class InstrumentColors
{
    /// <summary>
    /// The token stores lightness as a percentage. Dividing by 100 gives OKLCH L in 0..1.
    /// </summary>
    public static Color Throttle => Oklch(
        Format.Size("AxDataPedalPeakThrottleL") / 100,
        Format.Size("AxDataPedalPeakThrottleC"),
        Format.Size("AxDataPedalHueThrottle"));

    public static Color Brake => Oklch(
        Format.Size("AxDataPedalPeakBrakeL") / 100,
        Format.Size("AxDataPedalPeakBrakeC"),
        Format.Size("AxDataPedalHueBrake"));

    public static Color Tyre(double celsius)
    {
        var ramp = new[]
        {
            (Format.Size("AxDataTyreColdC"), Format.Token("AxColorTyreCold")),
            (Format.Size("AxDataTyreOkC"), Format.Token("AxColorTyreOk")),
            (Format.Size("AxDataTyreHotC"), Format.Token("AxColorTyreHot")),
        };
        // Below the cold anchor, and past the hot one further down, the end colour is held instead
        // of being extrapolated.
        if (celsius <= ramp[0].Item1) return ramp[0].Item2;
        for (var i = 1; i < ramp.Length; i++)
        {
            if (celsius <= ramp[i].Item1)
            {
                // Fraction across the segment between two anchors. For example, with anchors at 60
                // and 90, 75 °C gives 0.5. This assumes the anchors rise strictly. Equal
                // neighbours only reach this line at exactly that temperature, and then divide
                // zero by zero.
                var f = (celsius - ramp[i - 1].Item1) / (ramp[i].Item1 - ramp[i - 1].Item1);
                return Mix(ramp[i - 1].Item2, ramp[i].Item2, f);
            }
        }
        return ramp[^1].Item2;
    }

    /// <summary>
    /// Mixing in OKLab keeps the midpoint perceptually between the ends, where an sRGB mix would
    /// turn muddy. f is not clamped, so values outside 0..1 extrapolate. Alpha is mixed linearly.
    /// </summary>
    public static Color Mix(Color a, Color b, double f)
    {
        var (la, aa, ba) = ToOklab(a);
        var (lb, ab, bb) = ToOklab(b);
        return FromOklab(
            la + (lb - la) * f,
            aa + (ab - aa) * f,
            ba + (bb - ba) * f,
            a.Alpha + (b.Alpha - a.Alpha) * (float)f);
    }

    public static Color Oklch(double l, double c, double hueDegrees)
    {
        // Hue in degrees becomes the a/b axes of OKLab. Chroma is the radius, so 0 gives a grey at
        // lightness l.
        var h = hueDegrees * Math.PI / 180;
        return FromOklab(l, c * Math.Cos(h), c * Math.Sin(h), 1);
    }

    /// <summary>
    /// sRGB is linearised first, then passed through the LMS matrix and a cube root into OKLab.
    /// FromOklab runs the same steps in reverse.
    /// </summary>
    private static (double L, double A, double B) ToOklab(Color c)
    {
        var r = ToLinear(c.Red);
        var g = ToLinear(c.Green);
        var b = ToLinear(c.Blue);
        var l = Math.Cbrt(0.4122214708 * r + 0.5363325363 * g + 0.0514459929 * b);
        var m = Math.Cbrt(0.2119034982 * r + 0.6806995451 * g + 0.1073969566 * b);
        var s = Math.Cbrt(0.0883024619 * r + 0.2817188376 * g + 0.6299787005 * b);
        return (0.2104542553 * l + 0.7936177850 * m - 0.0040720468 * s,
                1.9779984951 * l - 2.4285922050 * m + 0.4505937099 * s,
                0.0259040371 * l + 0.7827717662 * m - 0.8086757660 * s);
    }

    private static Color FromOklab(double L, double A, double B, float alpha)
    {
        var l = Math.Pow(L + 0.3963377774 * A + 0.2158037573 * B, 3);
        var m = Math.Pow(L - 0.1055613458 * A - 0.0638541728 * B, 3);
        var s = Math.Pow(L - 0.0894841775 * A - 1.2914855480 * B, 3);
        return new Color(
            ToSrgb(4.0767416621 * l - 3.3077115913 * m + 0.2309699292 * s),
            ToSrgb(-1.2684380046 * l + 2.6097574011 * m - 0.3413193965 * s),
            ToSrgb(-0.0041960863 * l - 0.7034186147 * m + 1.7076147010 * s), alpha);
    }

    /// <summary>
    /// Standard sRGB transfer: linear below the 0.04045 knee, the 2.4 power above it.
    /// </summary>
    private static double ToLinear(float c) => c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);

    private static float ToSrgb(double c)
    {
        // Mixed or OKLCH colours can fall outside the sRGB gamut. Clamping each linear channel
        // keeps the Color components in 0..1, though it can shift the hue.
        c = Math.Clamp(c, 0, 1);
        return (float)(c <= 0.0031308 ? c * 12.92 : 1.055 * Math.Pow(c, 1 / 2.4) - 0.055);
    }
}

/// <summary>
/// Top-down car: one closed body <c>PathF</c> with <c>AxColorSurface2</c>
/// fill and <c>AxColorBorderDefault</c> stroke, a windscreen and rear window
/// in translucent black, and four rounded tyre rectangles filled from
/// <see cref="Tyres"/>. Drawn at <see cref="BoxWidth"/>x<see cref="BoxHeight"/>
/// inside the caller's rect (aspect-fit).
/// </summary>
public sealed class CarDrawable : IDrawable
{
    public const float BoxWidth = 204;
    public const float BoxHeight = 412;
    private const float Left = 108;
    private const float Top = 70;

    /// <summary>Tyres in UI order: FL, FR, RL, RR.</summary>
    public Color[] Tyres { get; } = { Colors.Gray, Colors.Gray, Colors.Gray, Colors.Gray };

    public void Draw(ICanvas canvas, RectF rect)
    {
        // Aspect-fit. The smaller ratio keeps the 204x412 box inside the rect, and the box is
        // centred on the longer axis.
        var scale = Math.Min(rect.Width / BoxWidth, rect.Height / BoxHeight);
        // Each SaveState is matched by the RestoreState at the end, so the transform and the fill
        // and stroke settings do not leak into the caller's canvas.
        canvas.SaveState();
        canvas.Translate(rect.Center.X - (BoxWidth * scale) / 2, rect.Center.Y - (BoxHeight * scale) / 2);
        canvas.Scale(scale, scale);
        // Path coordinates are authored in their own space with the box's top-left at (Left, Top).
        // This shifts that corner to the origin. Left sits at 108 rather than the body's 138 so
        // the wheels that stick out fit inside the box.
        canvas.Translate(-Left, -Top);

        var body = new PathF();
        body.MoveTo(210, Top);
        body.CurveTo(250, Top, 268, 100, 270, 140);
        body.LineTo(274, 220);
        body.CurveTo(276, 250, 282, 270, 282, 300);
        body.LineTo(280, 420);
        body.CurveTo(278, 460, 256, 480, 210, 482);
        body.CurveTo(164, 480, 142, 460, 140, 420);
        body.LineTo(138, 300);
        body.CurveTo(138, 270, 144, 250, 146, 220);
        body.LineTo(150, 140);
        body.CurveTo(152, 100, 170, Top, 210, Top);
        body.Close();
        canvas.FillColor = Format.Token("AxColorSurface2");
        canvas.FillPath(body);
        canvas.StrokeColor = Format.Token("AxColorBorderDefault");
        canvas.StrokeSize = 2;
        canvas.DrawPath(body);

        // Windscreen and rear glass in black at 35%.
        var glass = Colors.Black.WithAlpha(0.35F);
        var windscreen = new PathF();
        windscreen.MoveTo(172, 200);
        windscreen.QuadTo(210, 180, 248, 200);
        windscreen.LineTo(244, 250);
        windscreen.QuadTo(210, 240, 176, 250);
        windscreen.Close();
        var rearWindow = new PathF();
        rearWindow.MoveTo(178, 360);
        rearWindow.QuadTo(210, 368, 242, 360);
        rearWindow.LineTo(246, 400);
        rearWindow.QuadTo(210, 410, 174, 400);
        rearWindow.Close();
        canvas.FillColor = glass;
        canvas.FillPath(windscreen);
        canvas.FillPath(rearWindow);

        // Tyre corners around the body edge, FL FR RL RR.
        RectF[] corners =
        {
            new(112, 128, 30, 74), new(278, 128, 30, 74),
            new(Left, 350, 34, 80), new(278, 350, 34, 80),
        };
        // Tyres must hold at least four entries, in the same FL, FR, RL, RR order as the corners.
        for (var i = 0; i < 4; i++)
        {
            canvas.FillColor = Tyres[i];
            canvas.FillRoundedRectangle(corners[i], 6);
        }
        canvas.RestoreState();
    }
}

/// <summary>
/// One pedal column: a level fill rising from the bottom of the bar over a
/// translucent black basin with an <c>AxColorBorderSubtle</c> frame, in the
/// colour given at construction.
/// </summary>
public sealed class PedalBarDrawable : IDrawable
{
    private readonly Color _color;

    public PedalBarDrawable(Color color) => _color = color;

    /// <summary>0..1 fill height.</summary>
    public double Value { get; set; }

    public void Draw(ICanvas canvas, RectF rect)
    {
        canvas.FillColor = Colors.Black.WithAlpha(0.25F);
        canvas.FillRectangle(rect);
        canvas.StrokeColor = Format.Token("AxColorBorderSubtle");
        canvas.StrokeSize = 1;
        canvas.DrawRectangle(rect);
        // Value is clamped, so out-of-range readings fill an empty or full bar and never overflow
        // the frame.
        var fill = rect.Height * (float)Math.Clamp(Value, 0, 1);
        canvas.FillColor = _color;
        canvas.FillRectangle(rect.X, rect.Bottom - fill, rect.Width, fill);
    }
}

/// <summary>
/// Time series of throttle and brake: grid in <c>AxColorBorderSubtle</c>,
/// top and bottom edges in <c>AxColorBorderDefault</c>, brake drawn first and
/// throttle on top, in the colours of the pedal bars.
/// </summary>
public sealed class PedalTraceDrawable : IDrawable
{
    /// <summary>Number of samples across the plot width.</summary>
    public const double WindowSamples = 340;

    /// <summary>Newest arrival lifetime index.</summary>
    public long Newest { get; set; }

    /// <summary>Lifetime index shown at the right edge of the plot.</summary>
    public double Head { get; set; }

    /// <summary>Values, oldest first, ending at <see cref="Newest"/>.</summary>
    public float[] Throttle { get; set; } = Array.Empty<float>();

    public float[] Brake { get; set; } = Array.Empty<float>();

    public void Draw(ICanvas canvas, RectF rect)
    {
        var top = 8 * Scale;
        // Negative inflate insets the plot top and bottom so the round caps of the 3-unit strokes
        // at 0 and 1 are not cut by the clip.
        var plot = rect.Inflate(0, -top);
        canvas.StrokeColor = Format.Token("AxColorBorderSubtle");
        canvas.StrokeSize = 1;
        for (var i = 1; i < 6; i++)
        {
            var x = plot.Right - plot.Width * i / 6f;
            canvas.DrawLine(x, plot.Top, x, plot.Bottom);
        }
        canvas.DrawLine(plot.Left, plot.Center.Y, plot.Right, plot.Center.Y);
        canvas.StrokeColor = Format.Token("AxColorBorderDefault");
        canvas.DrawLine(plot.Left, plot.Top, plot.Right, plot.Top);
        canvas.DrawLine(plot.Left, plot.Bottom, plot.Right, plot.Bottom);

        canvas.SaveState();
        canvas.ClipRectangle(plot);
        // Brake is drawn first so throttle lies on top where the two overlap.
        Line(canvas, Brake, plot, InstrumentColors.Brake, 3 * Scale);
        Line(canvas, Throttle, plot, InstrumentColors.Throttle, 3 * Scale);
        canvas.RestoreState();
    }

    private void Line(ICanvas canvas, float[] values, RectF plot, Color color, float width)
    {
        if (values.Length < 2) return;
        var perSample = plot.Width / WindowSamples;
        // Lifetime index of values[0]: the array ends at Newest, so 10 values with Newest 99 put
        // oldest at 90.
        var oldest = Newest - (values.Length - 1);
        // Start one sample before the window's left edge so the line enters from outside the plot
        // instead of beginning inside it. The clip hides the overshoot. Example: Head 1000 and
        // oldest 0 give from = 659, the sample just left of x = plot.Left.
        var from = (int)Math.Clamp(Math.Floor(Head - WindowSamples) - 1 - oldest, 0, values.Length - 1);
        // Ceiling keeps the sample at or just past a fractional Head, so the line reaches the
        // right edge while Head moves between samples.
        var to = (int)Math.Clamp(Math.Ceiling(Head) - oldest, 0, values.Length - 1);
        // Fewer than two samples in the window would leave a path with no segment.
        if (to <= from) return;
        var path = new PathF();
        for (var i = from; i <= to; i++)
        {
            // X comes from the distance to Head in samples, not from the array position, so a
            // fractional Head scrolls the trace smoothly. A sample with index equal to Head sits
            // on plot.Right.
            var x = plot.Right - (Head - (oldest + i)) * perSample;
            var y = plot.Bottom - plot.Height * Math.Clamp(values[i], 0, 1);
            if (i == from) path.MoveTo((float)x, (float)y);
            else path.LineTo((float)x, (float)y);
        }
        canvas.StrokeColor = color;
        canvas.StrokeSize = Math.Max(1.5F, width);
        canvas.StrokeLineJoin = LineJoin.Round;
        canvas.StrokeLineCap = LineCap.Round;
        canvas.DrawPath(path);
    }

    /// <summary>Device scale into canvas units; strokes and gaps scale with the drawn rect.</summary>
    public float Scale { get; set; } = 1;
}

/// <summary>
/// One tank level: fill rising from the bottom (or growing from the left when
/// <see cref="Horizontal"/>) of a rounded track over a translucent black
/// basin, stroked <c>AxColorBorderDefault</c>, with an <c>AxColorAccent</c>
/// gradient fill.
/// </summary>
public sealed class TankDrawable : IDrawable
{
    /// <summary>Full axis, 0..<see cref="Capacity"/> in the axis's own units.</summary>
    public double Capacity { get; set; } = 100;

    public double Level { get; set; }

    /// <summary>Amount used per lap: one dashed tick every five laps.</summary>
    public double? PerLap { get; set; }

    public bool Horizontal { get; set; }

    /// <summary>Device scale into canvas units; radii, strokes and gaps scale with the drawn rect.</summary>
    public float Scale { get; set; } = 1;

    public void Draw(ICanvas canvas, RectF rect)
    {
        var radius = 10 * Scale;
        var frame = 2 * Scale;
        var track = rect.Inflate(-frame, -frame);
        canvas.FillColor = Colors.Black.WithAlpha(0.25F);
        canvas.FillRoundedRectangle(track, radius);

        // A zero or negative capacity gives an empty tank instead of dividing by zero.
        var fraction = Capacity > 0 ? Math.Clamp(Level / Capacity, 0, 1) : 0;
        var fill = Horizontal
            ? new RectF(track.X, track.Y, track.Width * (float)fraction, track.Height)
            : new RectF(track.X, track.Bottom - track.Height * (float)fraction, track.Width, track.Height * (float)fraction);
        // An empty fill skips the clip and gradient, which also avoids a zero-size gradient
        // rectangle.
        if (fill.Width > 0 && fill.Height > 0)
        {
            canvas.SaveState();
            var clip = new PathF();
            clip.AppendRoundedRectangle(track, radius, false);
            // Clipping to the rounded track lets the square fill rectangle take on the track's
            // rounded ends.
            canvas.ClipPath(clip);
            // The top stop is AxColorAccent and the bottom deepens it toward black.
            var high = Format.Token("AxColorAccent");
            // The gradient runs from the top of the fill rectangle to its bottom, so a vertical
            // tank always shows the full accent at its surface whatever its level.
            canvas.SetFillPaint(new LinearGradientPaint(
                new[] { new PaintGradientStop(0, high), new PaintGradientStop(1, InstrumentColors.Mix(high, Colors.Black, 0.30)) },
                new Point(0, 0), new Point(0, 1)), fill);
            canvas.FillRectangle(fill);
            canvas.RestoreState();
        }

        if (PerLap is { } step && step > 0 && Capacity > 0)
        {
            canvas.StrokeColor = Colors.White.WithAlpha(0.4F);
            canvas.StrokeSize = 1;
            canvas.StrokeDashPattern = new float[] { 4, 3 };
            // A tick goes at every fifth lap's consumption while it stays below capacity. Step 2.5
            // with capacity 100 puts ticks at 12.5, 25 and so on up to 87.5. The step > 0 guard
            // above keeps this loop from running forever.
            for (var k = 5; k * step < Capacity; k += 5)
            {
                var f = (float)(k * step / Capacity);
                if (Horizontal)
                {
                    var x = track.Left + track.Width * f;
                    canvas.DrawLine(x, track.Top, x, track.Bottom);
                }
                else
                {
                    var y = track.Bottom - track.Height * f;
                    canvas.DrawLine(track.Left, y, track.Right, y);
                }
            }
            // The dash pattern is cleared so the frame stroke below is drawn solid.
            canvas.StrokeDashPattern = null;
        }

        canvas.StrokeColor = Format.Token("AxColorBorderDefault");
        canvas.StrokeSize = frame;
        // Insetting by half the stroke keeps the whole frame stroke inside rect.
        canvas.DrawRoundedRectangle(rect.Inflate(-frame / 2, -frame / 2), radius);
    }
}

/// <summary>
/// Direction chevron pointing up or down, stroked <c>AxColorText1</c> and
/// centred in the rect.
/// </summary>
public sealed class ChevronDrawable : IDrawable
{
    public bool Up { get; set; }

    public void Draw(ICanvas canvas, RectF rect)
    {
        // The size follows the shorter side, so the chevron stays in proportion in rects that are
        // not square.
        var width = Math.Min(rect.Width, rect.Height) * 0.36F;
        var height = width * 0.55F;
        var x = rect.Center.X;
        var y = rect.Center.Y;
        var path = new PathF();
        var tip = Up ? y - height / 2 : y + height / 2;
        var foot = Up ? y + height / 2 : y - height / 2;
        path.MoveTo(x - width / 2, foot);
        path.LineTo(x, tip);
        path.LineTo(x + width / 2, foot);
        canvas.StrokeColor = Format.Token("AxColorText1");
        // A minimum of 2 keeps the stroke visible on small rects.
        canvas.StrokeSize = Math.Max(2, rect.Height / 14);
        canvas.StrokeLineCap = LineCap.Round;
        canvas.StrokeLineJoin = LineJoin.Round;
        canvas.DrawPath(path);
    }
}
