using System.Net;
using Lorvodor.Client;
using QRCoder;

namespace Lorvodor.Capture.App;

/// <summary>Welcome + setup: step 1 links the device, step 2 finds the PlayStation.</summary>
public partial class SetupPage : ContentPage
{
    private readonly CaptureHost _host;
    private readonly AppNavigator _nav;
    private readonly bool _linkOnly;
    private CancellationTokenSource? _linkCts;
    private IDispatcherTimer? _psTimer;
    private bool _searching;
    private Uri? _linkUrl;

    public SetupPage(CaptureHost host, AppNavigator nav, bool linkOnly)
    {
        InitializeComponent();
        ScrollGutter.Apply(Scroller);
        if (OperatingSystem.IsAndroid())
        {
            QrHint.Text = "Desde otro equipo, escanea este código: abre la web con el código ya puesto.";
        }
        PsIntro.Text = "Enciende la PlayStation con GT7 abierto, en la misma red Wi-Fi que " +
                       $"{Format.ThisDevice}. La app la busca sola.";
        _host = host;
        _nav = nav;
        _linkOnly = linkOnly;
        // Sizes come from the design system, then logical pixels.
        var qr = Format.Size("AxSpace16") + Format.Size("AxSpace10");
        QrImage.WidthRequest = qr;
        QrImage.HeightRequest = qr;
        // The code card is sized to the QR block;
        // minimum keeps the code from wrapping awkwardly.
        CodeCard.MinimumWidthRequest = qr * 2;
        // The two-step header only fits the full setup flow.
        StepBars.IsVisible = !linkOnly;
        LinkStepLabel.IsVisible = !linkOnly;
        SkipButton.Text = linkOnly ? "Cancelar" : "Usar sin cuenta";
        ShowStep(1);
    }

    // The navigator doesn't recreate this page when a save flow pops back onto it, so
    // Appearing alone can't be trusted to re-link. Re-link whenever step 1 is the visible
    // step — all there is then is a spinner, retry appears after failure, and retiring
    // the old link keeps the code from pointing at something we're not waiting on. On step 2
    // the polling that OnDisappearing stopped starts again.
    protected override void OnAppearing()
    {
        base.OnAppearing();
        if (LinkStep.IsVisible)
        {
            _ = LinkAsync();
        }
        else
        {
            _psTimer?.Start();
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _linkCts?.Cancel();
        _psTimer?.Stop();
    }

    private void ShowStep(int step)
    {
        LinkStep.IsVisible = step == 1;
        PsStep.IsVisible = step == 2;
        StepBar1.Color = Format.Token("AxColorAccent");
        StepBar2.Color = Format.Token(step == 2 ? "AxColorAccent" : "AxColorSurface2");
        SkipButton.Text = step == 2 ? "Saltar" : _linkOnly ? "Cancelar" : "Usar sin cuenta";
        // Each entry to step 2 restarts polling from a fresh four-second delay; step 1 stops it,
        // so no search starts behind the code.
        if (step == 2) StartPlayStationStep();
        else _psTimer?.Stop();
    }

    // ----- Step 1: link -----

    private async void OnOpenWebClicked(object? sender, EventArgs e)
    {
        var url = _linkUrl;
        if (url != null)
        {
            // AppSettings.ServerUrl already includes the /app base, so this lands exactly on
            // /app/?vincular=<code>, where the slug is claimed.
            await Launcher.Default.OpenAsync(url);
        }
    }

    private async void OnCodeTapped(object? sender, TappedEventArgs e)
    {
        // Nothing is copied while the spinner is showing and the label is still empty.
        if (string.IsNullOrEmpty(CodeLabel.Text)) return;
        await Clipboard.Default.SetTextAsync(CodeLabel.Text);
        CopyHint.Text = "Código copiado.";
        await Task.Delay(TimeSpan.FromSeconds(2));
        // A second tap within the two seconds sets the same text, so the first delay resets it
        // early; the check only skips the reset when the hint was changed to something else.
        if (CopyHint.Text == "Código copiado.")
        {
            CopyHint.Text = "Toca el código para copiarlo.";
        }
    }

    private async Task LinkAsync()
    {
        // Cancelling the previous source makes an earlier LinkAsync still waiting in
        // FinishLinkAsync return through OperationCanceledException, so only the newest call
        // drives the UI.
        _linkCts?.Cancel();
        // The local copy is checked later; _linkCts may already hold a newer source by the time
        // BeginLinkAsync returns.
        var cts = _linkCts = new CancellationTokenSource();
        CodeLabel.Text = "";
        CopyHint.IsVisible = false;
        OpenWebButton.IsVisible = false;
        _linkUrl = null;
        CodeSpinner.IsVisible = true;
        QrImage.Source = null;
        ExpiresLabel.Text = "";
        WaitingRow.IsVisible = false;
        LinkError.IsVisible = false;
        RetryLinkButton.IsVisible = false;

        LinkStartResponse start;
        try
        {
            start = await _host.BeginLinkAsync();
        }
        catch (Exception e) when (e is HttpRequestException or ApexApiException or TaskCanceledException)
        {
            // A superseded call leaves the newer attempt's screen alone.
            if (cts.IsCancellationRequested) return;
            ShowLinkError("No se pudo contactar a Lorvodor. Revisa tu conexión a internet e inténtalo de nuevo.");
            return;
        }
        // BeginLinkAsync takes no token, so a call superseded or cancelled while it ran is caught
        // here before it overwrites a newer code or the PlayStation step.
        if (cts.IsCancellationRequested) return;

        CodeSpinner.IsVisible = false;
        // Splits the code after its fourth character, e.g. "ABCD1234" shows as "ABCD-1234"; a code
        // shorter than four characters throws here.
        CodeLabel.Text = start.Code.Substring(0, 4) + "-" + start.Code.Substring(4);
        CopyHint.Text = "Toca el código para copiarlo.";
        CopyHint.IsVisible = true;

        // Relative resolution keeps the base path only if ServerUrl ends with a slash; the query
        // replaces no path segment, so the result is the ServerUrl path plus "?vincular=<code>".
        _linkUrl = new Uri(AppSettings.ServerUrl, "?vincular=" + start.Code);
        QrImage.Source = BuildQrImage(_linkUrl.ToString());
        OpenWebButton.IsVisible = true;
        ExpiresLabel.Text = $"El código vence a las {start.ExpiresAt.ToLocalTime():HH:mm}.";
        WaitingRow.IsVisible = true;

        bool linked;
        try
        {
            // Cancelling _linkCts from disappearing, skip, back or a retry ends this wait through
            // OperationCanceledException, which returns silently.
            linked = await _host.FinishLinkAsync(start, cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception e) when (e is HttpRequestException or ApexApiException)
        {
            ShowLinkError("Se perdió la conexión con el servidor mientras esperaba.");
            return;
        }
        // False means the server never confirmed before the code expired.
        if (!linked)
        {
            ShowLinkError("El código venció.");
            return;
        }
        // Linked. A save flow only wanted the code, not the PlayStation step after it.
        if (_linkOnly)
        {
            _nav.ShowMain();
        }
        else
        {
            ShowStep(2);
        }
    }

    private void ShowLinkError(string message)
    {
        CodeSpinner.IsVisible = false;
        WaitingRow.IsVisible = false;
        LinkError.Text = message;
        LinkError.IsVisible = true;
        RetryLinkButton.IsVisible = true;
    }

    private void OnRetryLinkClicked(object? sender, EventArgs e) => _ = LinkAsync();

    // QRCoder renders straight to PNG → ImageSource.FromStream.
    private static ImageSource BuildQrImage(string text)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        // Eight pixels per module with the quiet zone kept gives scanners the white border they
        // need; the image is then scaled to QrImage's size.
        var png = new PngByteQRCode(data).GetGraphic(pixelsPerModule: 8, drawQuietZones: true);
        // The factory builds a new stream over the same bytes each time MAUI asks, so the source
        // can be loaded more than once.
        return ImageSource.FromStream(() => new MemoryStream(png));
    }

    // ----- Step 2: PlayStation -----

    private void StartPlayStationStep()
    {
        // Stops a timer left from an earlier visit to step 2 so two timers never poll at once.
        _psTimer?.Stop();
        var started = DateTimeOffset.Now;
        _psTimer = Dispatcher.CreateTimer();
        _psTimer.Interval = TimeSpan.FromMilliseconds(500);
        _psTimer.Tick += (_, _) =>
        {
            var status = _host.Capture.GetStatus();
            if (status.Connected)
            {
                PsSpinner.IsVisible = false;
                PsOkIcon.IsVisible = true;
                PsTitle.Text = "PlayStation encontrada";
                PsDetail.Text = $"{status.PlayStationIp} · {status.PacketsPerSecond:0} paquetes por segundo";
                ManualIp.IsVisible = false;
                NextButton.IsVisible = true;
                SkipButton.IsVisible = false;
            }
            else
            {
                PsSpinner.IsVisible = true;
                PsOkIcon.IsVisible = false;
                NextButton.IsVisible = false;
                SkipButton.IsVisible = true;
                // The automatic network search starts only after four seconds without a
                // connection, only once at a time, and not while the manual IP form is open.
                if (!_searching && DateTimeOffset.Now - started > TimeSpan.FromSeconds(4) && !ManualIp.IsVisible)
                {
                    _ = SearchAsync();
                }
            }
        };
        PsTitle.Text = "Buscando…";
        PsDetail.Text = $"Probando {_host.Capture.GetStatus().PlayStationIp}";
        _psTimer.Start();
    }

    private async Task SearchAsync()
    {
        _searching = true;
        PsTitle.Text = "Buscando en tu red…";
        PsDetail.Text = "Puede tardar unos segundos.";
        var result = await _host.Capture.DiscoverAndConnectAsync();
        _searching = false;
        // Connected is checked as well because the polling may already have seen the console
        // connect while discovery returned no IP.
        if (result.Ip == null && !_host.Capture.GetStatus().Connected)
        {
            PsTitle.Text = "No la encontramos";
            PsDetail.Text = DiscoveryText.NotFound(result.Outcome);
            // The last IP tried is prefilled so the user only has to correct it.
            IpEntry.Text = _host.Capture.GetStatus().PlayStationIp;
            ManualIp.IsVisible = true;
        }
    }

    private async void OnConnectClicked(object? sender, EventArgs e)
    {
        var ip = (IpEntry.Text ?? "").Trim();
        // Only a parseable IPv4 or IPv6 address is passed on; blank or whitespace input gets the
        // error.
        if (!IPAddress.TryParse(ip, out _))
        {
            PsDetail.Text = "Esa IP no es válida.";
            return;
        }
        PsTitle.Text = "Conectando…";
        PsDetail.Text = $"Probando {ip}";
        // The status timer takes over from here and shows success or the spinner.
        ManualIp.IsVisible = false;
        await _host.Capture.ReconnectAsync(ip);
    }

    private void OnSearchClicked(object? sender, EventArgs e)
    {
        ManualIp.IsVisible = false;
        _ = SearchAsync();
    }

    private void OnSkipClicked(object? sender, EventArgs e)
    {
        // Skipping the link step in the full flow moves to step 2 instead of leaving setup.
        if (LinkStep.IsVisible && !_linkOnly)
        {
            _linkCts?.Cancel();
            ShowStep(2);
            return;
        }
        // Setup is done either way: linked, skipped, or pointed at the PlayStation.
        _nav.ShowMain();
    }

    private void OnNextClicked(object? sender, EventArgs e) => _nav.ShowMain();

    protected override bool OnBackButtonPressed()
    {
        if (_linkOnly)
        {
            _linkCts?.Cancel();
            _nav.ShowMain();
            return true;
        }
        // From step 2, back goes to step 1 (still the code, but fresh — an abandoned
        // code just expires, and a new one lets the user re-link). Once linked,
        // the setup was optional, so back leaves it.
        if (!LinkStep.IsVisible && !_host.IsLinked)
        {
            ShowStep(1);
            _ = LinkAsync();
            return true;
        }
        // When the page has nothing to step back to, the app goes to the background if the
        // navigator can do that, otherwise the default back handling runs.
        return AppNavigator.SendToBackground() || base.OnBackButtonPressed();
    }
}
