/*
 * Shows live driving instruments by polling a snapshot from the capture host's Live feed on a
 * dispatcher timer of about 30 Hz. The timer runs only between OnAppearing and OnDisappearing.
 * Each tick, Show copies the snapshot into labels and into the drawables attached to the graphics
 * views, then invalidates those views so they repaint. ScaleToHeight resizes fonts and views in
 * proportion to the page height whenever it changes. A full-screen toggle, offered only when an
 * immersive-screen service was supplied, pads the body clear of rounded corners; Leave undoes it
 * when the page disappears or back is used.
 */
using System.Diagnostics;
using Lorvodor.Core.Live;

namespace Lorvodor.Capture.App;

/// <summary>
/// Los instrumentos en vivo: marcha, velocidad, rpm, pedales, neumáticos, combustible y el
/// delta contra la vuelta de referencia, leídos de <see cref="CaptureService.Live"/>.
/// </summary>
public partial class InstrumentsPage : ContentPage
{
    /// <summary>
    /// An en dash is shown for any reading that has no value.
    /// </summary>
    private const string NoValue = "–";

    private readonly CaptureHost _host;
    private readonly AppNavigator _nav;
    private readonly IImmersiveScreen? _screen;
    private readonly IDispatcherTimer _timer;
    private readonly CarDrawable _car = new();
    private readonly PedalBarDrawable _throttle = new(InstrumentColors.Throttle);
    private readonly PedalBarDrawable _brake = new(InstrumentColors.Brake);
    private readonly PedalTraceDrawable _trace = new();
    private readonly TankDrawable _tank = new();
    private readonly ChevronDrawable _chevron = new();
    private readonly TracePlayhead _playhead = new();
    /// <summary>
    /// Times the gap between Show calls. It is restarted every frame, so Elapsed is always the time
    /// since the previous one.
    /// </summary>
    private readonly Stopwatch _frameClock = Stopwatch.StartNew();
    /// <summary>
    /// The layout's own padding, kept so that leaving full screen restores exactly it.
    /// </summary>
    private readonly Thickness _framePadding;
    private bool _immersive;

    public InstrumentsPage(CaptureHost host, AppNavigator nav, IImmersiveScreen? immersiveScreen)
    {
        InitializeComponent();
        _host = host;
        _nav = nav;
        _screen = immersiveScreen;
        _framePadding = Body.Padding;
        // Without the service, OnFullScreenClicked would return at once, so the button is hidden.
        FullScreenButton.IsVisible = immersiveScreen is not null;

        CarView.Drawable = _car;
        ThrottleBar.Drawable = _throttle;
        BrakeBar.Drawable = _brake;
        TraceView.Drawable = _trace;
        TankView.Drawable = _tank;
        DeltaChevron.Drawable = _chevron;

        // Before layout, Height is not positive, so this first call uses scale 1 and the design
        // sizes as they stand.
        SizeChanged += (_, _) => ScaleToHeight();
        ScaleToHeight();

        // About 30 frames a second: the trace scrolls smoothly without redrawing on every packet.
        _timer = Dispatcher.CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(33);
        _timer.Tick += (_, _) => Show(_host.Capture.Live.Snapshot());
        // Paints the current snapshot right away rather than waiting for the first tick, which
        // only starts in OnAppearing.
        Show(_host.Capture.Live.Snapshot());
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _timer.Start();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _timer.Stop();
        // Leaving the page while immersive restores the padding and exits immersive mode before
        // another page shows.
        if (_immersive) Leave();
    }

    /// <summary>Sizes follow the page's height against the height the design was drawn for.</summary>
    private void ScaleToHeight()
    {
        // If the page is 1.5 times the reference height, every size below is 1.5 times its token.
        var scale = Height > 0 ? Height / Format.Size("AxSizeInstrumentsReferenceHeight") : 1;
        double Sized(string token) => Format.Size(token) * scale;
        GearLabel.FontSize = Sized("AxSizeInstrumentsBar") * 2;
        SpeedLabel.FontSize = Sized("AxSizeInstrumentsBar");
        LapTimeLabel.FontSize = DeltaLabel.FontSize = Sized("AxSizeInstrumentsDelta");
        RpmLabel.FontSize = LastLabel.FontSize = BestLabel.FontSize = FuelLapsLabel.FontSize = Sized("AxSizeInstrumentsSmall");
        FuelLabel.FontSize = Sized("AxSizeInstrumentsFuel") / 2;
        CarView.WidthRequest = Sized("AxSizeInstrumentsTyre") * 3;
        ThrottleBar.WidthRequest = BrakeBar.WidthRequest = Sized("AxSizeInstrumentsPedal");
        TankView.HeightRequest = Sized("AxSizeInstrumentsTank");
        TraceView.HeightRequest = Sized("AxSizeInstrumentsTrace");
        TopBar.HeightRequest = Sized("AxSizeInstrumentsStrip");
        _trace.Scale = _tank.Scale = (float)scale;
    }

    private void Show(LiveSnapshot? s)
    {
        // Read before Restart, this is the seconds since the previous Show; the playhead is
        // advanced with it.
        var elapsed = _frameClock.Elapsed.TotalSeconds;
        _frameClock.Restart();

        // No packet yet: dashes, not zeros that would read as a car standing still.
        if (s is null)
        {
            GearLabel.Text = SpeedLabel.Text = RpmLabel.Text = LapLabel.Text = LapTimeLabel.Text = DeltaLabel.Text = NoValue;
            LastLabel.Text = BestLabel.Text = FuelLabel.Text = FuelLapsLabel.Text = NoValue;
            DeltaChevron.IsVisible = false;
            return;
        }

        GearLabel.Text = s.Gear.ToString();
        SpeedLabel.Text = $"{s.SpeedKmh:0} km/h";
        RpmLabel.Text = $"{s.Rpm:0} rpm";
        // Red at or above the max alert, amber at or above the min, and otherwise normal; a
        // threshold of 0 is ignored. For example, min 7000, max 8000 and rpm 7500 give amber.
        RpmLabel.TextColor = Format.Token(s.RpmAlertMax > 0 && s.Rpm >= s.RpmAlertMax ? "AxColorBad"
            : s.RpmAlertMin > 0 && s.Rpm >= s.RpmAlertMin ? "AxColorWarn" : "AxColorText2");

        LapLabel.Text = $"VUELTA {s.Lap}";
        LapTimeLabel.Text = s.LapElapsedMs is { } elapsedMs ? Format.LapTime(elapsedMs) : NoValue;
        DeltaChevron.IsVisible = s.DeltaMs is not null;
        if (s.DeltaMs is { } delta)
        {
            // Negative is ahead of the reference lap: the chevron points up and the figure is good.
            _chevron.Up = delta < 0;
            // The three format sections are positive, negative and zero. A delta of 1234 ms shows
            // "+1.234", −250 shows "-0.250", and 0 shows "0.000".
            DeltaLabel.Text = $"{delta / 1000.0:+0.000;-0.000;0.000}";
            DeltaLabel.TextColor = Format.Token(delta < 0 ? "AxColorGood" : delta > 0 ? "AxColorBad" : "AxColorText1");
            // The chevron is repainted only here, when a delta exists; it is not in the
            // invalidation list at the end.
            DeltaChevron.Invalidate();
        }
        else
        {
            DeltaLabel.Text = NoValue;
        }
        LastLabel.Text = "Última " + (s.LastLapMs is { } last ? Format.LapTime(last) : NoValue);
        BestLabel.Text = "Mejor " + (s.BestLapMs is { } best ? Format.LapTime(best) : NoValue);

        var temps = s.TyreTemps;
        // The four slots are filled in this order: front left, front right, rear left, rear right.
        _car.Tyres[0] = InstrumentColors.Tyre(temps.FrontLeft);
        _car.Tyres[1] = InstrumentColors.Tyre(temps.FrontRight);
        _car.Tyres[2] = InstrumentColors.Tyre(temps.RearLeft);
        _car.Tyres[3] = InstrumentColors.Tyre(temps.RearRight);

        _throttle.Value = s.Throttle;
        _brake.Value = s.Brake;

        _trace.Throttle = s.ThrottleHistory;
        _trace.Brake = s.BrakeHistory;
        // This is the index of the latest history sample; a HistoryCount of 0 gives −1.
        _trace.Newest = s.HistoryCount - 1;
        // The head follows the real time between frames through the playhead, not only the sample
        // count.
        _trace.Head = _playhead.Advance(_trace.Newest, elapsed);

        _tank.Level = s.FuelLevel;
        _tank.Capacity = s.FuelCapacity;
        _tank.PerLap = s.FuelPerLap;
        FuelLabel.Text = $"{s.FuelLevel:0.0} L";
        FuelLapsLabel.Text = s.LapsOfFuel is { } laps ? $"{laps:0.0} vueltas" : NoValue;

        // Each view repaints with the values its drawable was just given.
        CarView.Invalidate();
        ThrottleBar.Invalidate();
        BrakeBar.Invalidate();
        TraceView.Invalidate();
        TankView.Invalidate();
    }

    // ----- pantalla completa -----

    private void OnFullScreenClicked(object? sender, EventArgs e)
    {
        if (_screen is null) return;
        if (_immersive)
        {
            Leave();
            return;
        }
        _immersive = true;
        FullScreenButton.Text = "Salir de pantalla completa";
        // Escape on Windows comes back through this callback.
        _screen.Enter(Leave);
        // Clear of rounded screen corners and of edges the content comes close to.
        var corner = _screen.ScreenCornerRadius;
        // These are the distances from Body to each screen edge. A side already farther from its
        // edge than the corner radius gets no extra inset.
        var edges = _screen.EdgeDistances(Body);
        // For example, a corner of 24 and a distance of 10 add 14; a distance of 30 adds 0.
        double Inset(double distance) => Math.Max(0, corner - distance);
        Body.Padding = new Thickness(
            _framePadding.Left + Inset(edges.Left), _framePadding.Top + Inset(edges.Top),
            _framePadding.Right + Inset(edges.Right), _framePadding.Bottom + Inset(edges.Bottom));
    }

    private void Leave()
    {
        _immersive = false;
        FullScreenButton.Text = "Pantalla completa";
        Body.Padding = _framePadding;
        // Exit is called even when Leave comes back through the screen's own escape callback.
        _screen?.Exit();
    }

    private void OnBackClicked(object? sender, EventArgs e)
    {
        if (_immersive) Leave();
        _nav.ShowMain();
    }

    protected override bool OnBackButtonPressed()
    {
        // Back leaves full screen first, then the page.
        if (_immersive) Leave();
        else _nav.ShowMain();
        // Returning true consumes back, so the platform does not also navigate. The first press
        // leaves full screen and the next one goes to the main page.
        return true;
    }
}
