/*
 * Main capture screen. It shows the PlayStation link, the cloud upload state, a record button,
 * live lap, speed and best-lap readouts, and the lap list of the current or last session. Refresh
 * repaints all of it from the host's status. Refresh runs on every host Changed event, on a 500 ms
 * timer and after each user action. Session summaries are cached by a status key, so the timer
 * does not reload them on every tick. Starting a recording goes through an overlay form for name,
 * game mode and tyres, which hands a SessionSetup to the host.
 */
using System.Linq;
using Lorvodor.Core.Cars;
using Lorvodor.Core.Recording;

namespace Lorvodor.Capture.App;

public partial class MainPage : ContentPage
{
    private readonly CaptureHost _host;
    private readonly AppNavigator _nav;

    /// <summary>
    /// Backing list for the bindable Laps property; it is replaced as a whole, never mutated in
    /// place.
    /// </summary>
    private IReadOnlyList<LapRow> _laps = [];
    /// <summary>
    /// Cache key and time of the last summary load; Refresh compares against both to decide whether
    /// to reload.
    /// </summary>
    private string? _summaryKey;
    private DateTimeOffset _summaryAt;
    private SessionSummary? _summary;
    /// <summary>
    /// Whether the pulse animation is running; the animation's repeat callback reads it, so
    /// clearing it ends the loop.
    /// </summary>
    private bool _pulsing;
    /// <summary>
    /// Tri-state anchor: null until the block has been placed once, then true when centred and
    /// false when held at the top.
    /// </summary>
    private bool? _centered;
    /// <summary>
    /// True while the anchor animation runs; instant placements are skipped meanwhile so they do
    /// not fight the animation's margin.
    /// </summary>
    private bool _moving;
    /// <summary>
    /// True when the block should sit at the top (recording, or laps to show); false centres it.
    /// </summary>
    private bool _blockUp;

    /// <summary>
    /// Mode chips keyed by mode name, filled once by BuildSessionForm.
    /// </summary>
    private readonly Dictionary<string, Button> _modeChips = [];
    private string? _mode;

    // null is "sin marcar"; the rest are the known compound codes.
    private readonly List<string?> _tyreCodes = [null, .. TyreCompounds.Names.Keys];

    public MainPage(CaptureHost host, AppNavigator nav)
    {
        InitializeComponent();
        ScrollGutter.Apply(Scroller);

        _host = host;
        _nav = nav;

        BindingContext = this;
        // Lap rows are built by a template that holds this page, so it can reach the page's state.
        BindableLayout.SetItemTemplate(LapList, new DataTemplate(new LapRowTemplate(this).LoadDataTemplate));
        RecordStack.Margin = new Thickness(0, Format.Size("AxSpace6"), 0, 0);
        LapsHeader.Margin = new Thickness(0, Format.Size("AxSpace2"), 0, 0);
        RecordLabel.Margin = new Thickness(0, Format.Size("AxSpace3"), 0, 0);
        EmptyLaps.Margin = new Thickness(0, Format.Size("AxSpace2"), 0, 0);
        // Chips and picker items must exist before OpenSessionForm selects from them.
        BuildSessionForm();

        // The host changes state off the UI thread; the page re-renders on
        // the main thread.
        _host.Changed += () => MainThread.BeginInvokeOnMainThread(() => Refresh(force: true));

        // Repaint never waits for an event alone: packet rate and speed
        // change without one.
        Dispatcher.StartTimer(TimeSpan.FromMilliseconds(500), () =>
        {
            Refresh(force: false);
            return true;
        });

        // First paint without waiting for the timer or an event.
        Refresh(force: true);

        // The layout is measured after the first pass and again on every
        // rotation: the record block must follow it to its anchor.
        Layout.SizeChanged += (_, _) => PlaceTopBlock(animate: false);
        // These three size events cover every input to CenterOffset: page layout, block height and
        // header.
        TopBlock.SizeChanged += (_, _) => PlaceTopBlock(animate: false);
        LapsHeader.SizeChanged += (_, _) => PlaceTopBlock(animate: false);
    }

    /// <summary>
    /// Setter raises PropertyChanged so the bound LapList re-renders when Refresh swaps the list.
    /// </summary>
    public IReadOnlyList<LapRow> Laps
    {
        get => _laps;
        private set
        {
            _laps = value;
            OnPropertyChanged();
        }
    }

    // ------------------------------------------------------------- repaint

    private void Refresh(bool force)
    {
        // Reads one status snapshot per pass, so every widget in this pass shows the same moment.
        var cap = _host.Capture.GetStatus();
        var rec = cap.Recording;

        PsDot.Color = Format.Token(cap.Connected ? "AxColorGood" : "AxColorText3");
        PsText.Text = cap.Connected
            ? $"PlayStation · {cap.PacketsPerSecond:0}/s"
            : "Buscando PlayStation…";

        // Without an account the cloud line is an action, not a reading: it
        // opens the link screen.
        var (cloud, cloudColor) = !_host.IsLinked
            ? (_host.LinkRejected ? "Vincular de nuevo" : "Sin cuenta",
               _host.LinkRejected ? "AxColorBad" : "AxColorText3")
            : _host.Uploader?.Status is { } up
                ? up.State switch
                {
                    UploadState.Uploading => ($"Subiendo {up.PendingLaps}", "AxColorAccent"),
                    UploadState.Offline => ($"Sin conexión · {up.PendingLaps}", "AxColorWarn"),
                    UploadState.Unlinked => ("Desvinculada", "AxColorBad"),
                    _ => ("Nube al día", "AxColorGood"),
                }
                : ("Nube al día", "AxColorGood");
        CloudDot.Color = Format.Token(cloudColor);
        CloudText.Text = cloud;

        // E.g. "True|42|3|True|1": a new lap, a session change, a link change or a change in the
        // pending count alters the key and forces a reload.
        var key = $"{rec.IsRecording}|{rec.SessionId}|{rec.LapsRecorded}|{_host.IsLinked}|{_host.Uploader?.Status.PendingLaps}";
        if (force || key != _summaryKey || DateTimeOffset.Now - _summaryAt > TimeSpan.FromSeconds(10))
        {
            // The summary is read again only when the key changes, or every
            // ten seconds, not on every tick.
            _summaryKey = key;
            _summaryAt = DateTimeOffset.Now;

            _summary = _host.GetSessionSummary();
            // No summary gives an empty list, which shows EmptyLaps below.
            Laps = _summary?.Laps.Select(ToRow).ToList() ?? [];
        }

        // The button is dimmed but still tappable; OnRecordTapped itself ignores starts while
        // disconnected.
        var hasData = rec.IsRecording || cap.Connected;
        RecordButton.Opacity = hasData ? 1 : 0.4;

        var size = Format.Size(rec.IsRecording ? "AxSizeRecordStop" : "AxSizeRecordCore");
        RecordCore.WidthRequest = size;
        RecordCore.HeightRequest = size;
        // Half the size makes a circle (record); a small radius on the stop size makes a rounded
        // square (stop).
        RecordCore.CornerRadius = rec.IsRecording ? Format.Size("AxRadiusSm") : size / 2;
        RecordLabel.Text = rec.IsRecording ? "DETENER" : "GRABAR";
        SetPulse(rec.IsRecording);
        // Computed after Laps may have been reloaded above, so a first lap lifts the block in the
        // same pass.
        _blockUp = rec.IsRecording || _laps.Count > 0;
        PlaceTopBlock(animate: true);

        // A CarCode of 0 or less means no car is known, so no name is looked up.
        var car = cap.LastPacket is { CarCode: > 0 } pkt ? _host.CarName(pkt.CarCode) : null;
        // Joins whichever names exist: with TrackName null and CarName "X" the text is just "X".
        var track = (_summary?.TrackName ?? _summary?.CarName) is not null
            ? string.Join(" · ", new[] { _summary!.TrackName, _summary.CarName }.Where(x => x is not null))
            : null;
        // While recording, the track is shown only once the live summary knows it; otherwise the
        // car name, or "Grabando", and a note. When idle, the text depends on connection and on a
        // known car.
        RecordSub.Text = rec.IsRecording
            ? (_summary?.IsLive ?? false) && _summary!.TrackName is not null ? track! : (car ?? "Grabando") + " · el circuito se detecta tras la primera vuelta"
            : cap.Connected ? car is not null ? car + " · listo para grabar" : "Listo para grabar" : "Abre GT7 en la PlayStation para poder grabar";

        LiveGrid.IsVisible = rec.IsRecording;
        LiveLap.Text = rec.CurrentLapNumber > 0 ? rec.CurrentLapNumber.ToString() : "–";
        LiveSpeed.Text = cap.LastPacket is { } p ? $"{p.SpeedKmh:0}" : "–";
        // Best time is shown only for a live session, so a past session's best never appears as
        // live.
        LiveBest.Text = _summary is { IsLive: true, Best: { } best } ? Format.LapTime(best.LapTimeMs) : "–";

        InstrumentsButton.IsVisible = cap.Connected;

        // "Esta sesión" while the session is live, otherwise the card is of
        // the last one run and says so.
        LapsTitle.Text = _summary is { IsLive: true } ? "ESTA SESIÓN" : _summary is { } last ? $"ÚLTIMA SESIÓN · {When(last.StartedAt)}" : "VUELTAS";

        // The card hides with no summary; its labels keep old text but are not visible.
        SessionCard.IsVisible = _summary is not null;
        if (_summary is { } session)
        {
            SessionName.Text = session.Name;
            SessionCar.Text = session.CarName ?? "Auto sin identificar";

            // While live the track is not known until the first lap is done:
            // say what will happen rather than "sin identificar".
            SessionTrack.Text = session.TrackName ?? (session.IsLive ? "El circuito se detecta tras la primera vuelta" : "Circuito sin identificar");
        }

        EmptyLaps.IsVisible = _laps.Count == 0;
        EmptyLaps.Text = rec.IsRecording
            ? "Las vueltas aparecen aquí al cruzar la meta."
            : "Todavía no hay vueltas grabadas. Sal a pista en GT7 y toca Grabar.";
    }

    /// <summary>
    /// Maps a lap's upload mark to icon, colour and hint. Any mark not matched below falls to the
    /// unlinked hint. The best lap shows "Mejor" instead of a delta.
    /// </summary>
    private static LapRow ToRow(LapSummary lap)
    {
        var (icon, iconColor, hint) = lap.Upload switch
        {
            LapUploadMark.Done => (IconKind.Check, "AxColorGood", "Ya está en la web"),
            LapUploadMark.Pending => (IconKind.Upload, "AxColorAccent", "Esperando para subir"),
            LapUploadMark.Rejected => (IconKind.Info, "AxColorBad", "La web rechazó esta vuelta"),
            _ => (IconKind.None, "AxColorText3", "Vincula la app para subirla"),
        };

        return new(
            $"Lap {lap.LapNumber}",
            Format.LapTime(lap.LapTimeMs),
            Format.Token(lap.IsBest ? "AxColorLapTimeFastest" : "AxColorText1"),
            lap.IsBest ? "Mejor" : Format.Delta(lap.DeltaToBestMs),
            Format.Token(lap.IsBest ? "AxColorLapTimeFastest" : "AxColorBad"),
            icon,
            Format.Token(iconColor),
            hint);
    }

    /// <summary>
    /// Today's sessions show "HOY 18:05"; older ones show day-month and time, with no year.
    /// </summary>
    private static string When(DateTimeOffset at)
    {
        var local = at.ToLocalTime();
        return local.Date == DateTime.Today ? $"HOY {local:HH:mm}" : $"{local:dd-MM HH:mm}";
    }

    /// <summary>
    /// async void because it is called from event handlers. It awaits only the animation, then
    /// re-enters itself to settle on the final offset.
    /// </summary>
    private async void PlaceTopBlock(bool animate)
    {
        var center = !_blockUp;
        // Nothing is placed before the first measure pass, so CenterOffset never sees zero
        // heights.
        if (Layout.Height <= 0 || TopBlock.Height <= 0) return;

        // Unless the anchor itself changes, jump straight to it, so a
        // rotation is followed at once.
        if (!animate || _centered is null || _centered == center)
        {
            // While animating, the animation owns the margin; the call at its end catches up with
            // any layout change.
            if (_moving) return;
            _centered = center;
            TopBlock.Margin = new Thickness(0, center ? CenterOffset() : 0, 0, 0);
            return;
        }

        _centered = center;
        _moving = true;

        var from = TopBlock.Margin.Top;
        var done = new TaskCompletionSource();
        // CenterOffset is re-read on every frame, so a resize during the 450 ms slide still lands
        // on the right target.
        new Animation(t => TopBlock.Margin = new Thickness(0, from + ((center ? CenterOffset() : 0) - from) * t, 0, 0), 0, 1, Easing.CubicInOut)
            .Commit(this, "placeTopBlock", 16, 450,
                finished: (_, _) => done.TrySetResult());
        await done.Task;

        _moving = false;
        // Snaps to the exact anchor, which may have changed during the slide.
        PlaceTopBlock(animate: false);
    }

    // Centres the column below the record stack's top margin, measured from
    // where the block sits without its own offset.
    private double CenterOffset()
    {
        // E.g. content 800, block 300, pad 48: column 252, and a block top of 100 gives
        // (800-252)/2-100-48 = 126.
        var pad = RecordStack.Margin.Top;
        var column = TopBlock.Height - pad;
        if (Content is null) return 0;

        // Subtracting the current margin gives the position the block would have at offset 0.
        var top = Layout.Y + TopBlock.Y - TopBlock.Margin.Top;
        // Clamped at 0 so a block taller than the free space stays at the top instead of moving
        // up.
        return Math.Max(0, (Content.Height - column) / 2 - top - pad);
    }

    // ------------------------------------------------------------- record pulse

    private void SetPulse(bool on)
    {
        // Idempotent, since Refresh calls it on every tick; without this guard each tick would
        // restart the animation.
        if (on == _pulsing) return;
        _pulsing = on;

        if (!on)
        {
            // Stops at once rather than waiting for the repeat check at the end of the cycle.
            PulseRing.AbortAnimation("pulse");
            PulseRing.Opacity = 0;
            return;
        }

        var anim = new Animation();
        anim.Add(0, 1, new Animation(v => PulseRing.Scale = v, 0.94, 1.10));
        anim.Add(0, 1, new Animation(v => PulseRing.Opacity = v, 0.90, 0.0));
        // Scale grows while opacity fades over 1.6 s; repeat reads _pulsing each cycle.
        anim.Commit(PulseRing, "pulse", 16, 1600, repeat: () => _pulsing);
    }

    // ------------------------------------------------------------- actions

    private void OnRecordTapped(object? sender, TappedEventArgs e)
    {
        // The recorder's own status decides between stop and start, not the capture status used
        // for repaint.
        if (_host.Recorder.GetStatus().IsRecording)
        {
            _host.StopRecording();
            Refresh(force: true);
            return;
        }
        if (_host.Capture.GetStatus().Connected) OpenSessionForm();
    }

    private void BuildSessionForm()
    {
        // Two chips per row: index 3 goes to column 1, row 1.
        foreach (var ((name, _), i) in GameModes.All.Select((m, i) => (m, i)))
        {
            var chip = new Button { Text = name, Style = (Style)Application.Current!.Resources["Chip"] };
            // Tapping the chosen chip again clears the mode.
            chip.Clicked += (_, _) => SelectMode(_mode == name ? null : name);
            ModeGrid.Add(chip, i % 2, i / 2);
            _modeChips[name] = chip;
        }

        // Picker items line up index for index with _tyreCodes, so index 0 is "Sin marcar".
        TyrePicker.ItemsSource = _tyreCodes
            .Select(c => c is null ? "Sin marcar" : TyreCompounds.Names[c])
            .ToList();
    }

    /// <summary>The sheet for starting a session by hand: name, mode, tyres.</summary>
    public void OpenSessionForm()
    {
        // No form while a recording runs, whatever opened it.
        if (_host.Recorder.GetStatus().IsRecording) return;

        // What was picked last time, so it need not be picked again for
        // every run.
        var last = _host.LastSetup;
        SetupName.Text = "";
        SetupName.Placeholder = $"Sesión {DateTimeOffset.Now:yyyy-MM-dd HH:mm}";
        // A remembered mode that is no longer a chip falls back to none.
        SelectMode(last.GameMode is { } m && _modeChips.ContainsKey(m) ? m : null);
        // IndexOf gives -1 for an unknown compound; Max turns that into "Sin marcar".
        TyrePicker.SelectedIndex = Math.Max(0, _tyreCodes.IndexOf(last.TyreCompound));

        SetupOverlay.IsVisible = true;
        if (!OperatingSystem.IsAndroid()) SetupName.Focus();
    }

    private void SelectMode(string? mode)
    {
        _mode = mode;

        foreach (var (m, chip) in _modeChips)
        {
            var selected = m == mode;
            chip.BackgroundColor = selected ? Format.Token("AxColorSurfaceSelected") : Colors.Transparent;
            chip.TextColor = Format.Token(selected ? "AxColorInk1" : "AxColorText1");
            chip.BorderColor = Format.Token(selected ? "AxColorSurfaceSelected" : "AxColorBorderDefault");
            Hover.SetBackground(chip, Format.Token(selected ? "AxColorSurfaceSelectedHover" : "AxColorSurface1"));
            Hover.SetPressedBackground(chip, Format.Token(selected ? "AxColorSurfaceSelectedPressed" : "AxColorSurface2"));
            Hover.SetText(chip, Format.Token(selected ? "AxColorInk1" : "AxColorText1"));
            Hover.SetBorder(chip, Format.Token(selected ? "AxColorSurfaceSelectedHover" : "AxColorText3"));
            Hover.Rebase(chip);
            SemanticProperties.SetDescription(chip, selected ? $"{m}, elegido" : m);
        }

        // With no mode, the hint explains how the app infers it; otherwise it shows the chosen
        // mode's description.
        ModeHint.Text = mode is null
            ? "Si no lo marcas, la app lo adivina por los autos en la parrilla: solo el tuyo es Time Trial; con rivales, Carrera."
            : GameModes.All.First(m => m.Name == mode).Description;
    }

    private void OnSetupConfirmed(object? sender, EventArgs e)
    {
        // This can fire twice for one decision; only the first counts.
        if (!SetupOverlay.IsVisible) return;

        SetupOverlay.IsVisible = false;
        // Index 0, or none selected (-1), records no compound.
        var tyre = TyrePicker.SelectedIndex > 0 ? _tyreCodes[TyrePicker.SelectedIndex] : null;

        // The typed name is passed as is, possibly empty; the placeholder is only shown, never
        // sent.
        _host.StartRecording(new SessionSetup(SetupName.Text, _mode, tyre));
        Refresh(force: true);
    }

    private void OnSetupCancelled(object? sender, EventArgs e) => SetupOverlay.IsVisible = false;

    private void OnSettingsClicked(object? sender, EventArgs e) => _nav.ShowSettings();

    // Back closes the dialog first; on the root screen it sends the app to
    // the background, as the OS does.
    protected override bool OnBackButtonPressed()
    {
        // Returning true consumes Back, so closing the overlay does not leave the page.
        if (SetupOverlay.IsVisible) { SetupOverlay.IsVisible = false; return true; }
        return AppNavigator.SendToBackground() || base.OnBackButtonPressed();
    }

    private void OnInstrumentsClicked(object? sender, EventArgs e) => _nav.ShowInstruments();

    private void OnPlayStationPillTapped(object? sender, TappedEventArgs e) => _nav.ShowSettings();

    // Not an informational indicator: without an account it opens the link
    // screen, and once linked it is the shortcut to the web instead.
    private async void OnCloudPillTapped(object? sender, TappedEventArgs e)
    {
        // Once linked, the pill opens the web; before that, it opens the link screen.
        if (_host.IsLinked) await Launcher.Default.OpenAsync(AppSettings.ServerUrl);
        else _nav.ShowLink();
    }

    /// <summary>
    /// Opens the web regardless of link state.
    /// </summary>
    private async void OnOpenWebTapped(object? sender, TappedEventArgs e) =>
        await Launcher.Default.OpenAsync(AppSettings.ServerUrl);
}
