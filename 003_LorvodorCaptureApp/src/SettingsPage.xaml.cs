using System;
using System.Threading.Tasks;
using Lorvodor.Core.Telemetry;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace Lorvodor.Capture.App;

/// <summary>
/// The whole settings screen, inside the app: PlayStation connection status, start with
/// Windows, account link and server.
/// </summary>
public partial class SettingsPage : ContentPage
{
    readonly CaptureHost _host;
    readonly AppNavigator _nav;
    readonly IDesktopIntegration? _desktop;
    readonly Microsoft.Maui.Dispatching.IDispatcherTimer _timer;
    bool _busy;

    /// <summary>
    /// How long to wait for the first data after connecting before calling the connection failed.
    /// </summary>
    static readonly TimeSpan DataWait = TimeSpan.FromSeconds(14);

    /// <param name="nav">Navigator to go back to the main page.</param>
    public SettingsPage(CaptureHost host, AppNavigator nav, IDesktopIntegration? desktop)
    {
        InitializeComponent();
        ScrollGutter.Apply(Scroller);

        _host = host;
        _nav = nav;
        _desktop = desktop;

        // Windows-only rows disappear on phones instead of showing dead controls.
        WindowsHeader.IsVisible = WindowsGroup.IsVisible = desktop is not null;

        // The detail row stays hidden until there is something to say.
        PsDetailRow.IsVisible = false;
        // Visibility follows the text, so passing an empty string to SetBusy also hides the row.
        PsDetail.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Label.Text))
                PsDetailRow.IsVisible = !string.IsNullOrEmpty(PsDetail.Text);
        };

        // Setting this can fire OnStartupToggled; see the guard there.
        StartupSwitch.IsToggled = desktop?.StartsWithSystem == true;

        ServerHeader.IsVisible = ServerGroup.IsVisible = AppSettings.CanChangeServer;
        ServerEntry.Text = AppSettings.ServerUrl.ToString();

        VersionLabel.Text = $"{AppInfo.Current.Name} {AppInfo.Current.VersionString}";

        VersionLabel.Margin = new Thickness(0, Format.Size("AxSpace4"), 0, 0);

        // Polls only while this page is the one on screen.
        _timer = Dispatcher.CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(500);
        _timer.Tick += (_, _) => Refresh();

        Refresh();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Polling starts only while the page is on screen; OnDisappearing stops it.
        _timer.Start();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _timer.Stop();
    }

    void Refresh()
    {
        var ps = _host.Capture.GetStatus();
        PsDot.Color = Format.Token(ps.Connected ? "AxColorGood" : "AxColorText3");
        PsStatus.Text = ps.Connected ? "Conectada" : "Buscando PlayStation…";
        // Search and typed IP stay off while an attempt runs or once connected. This mirrors
        // SetBusy so the timer and SetBusy never disagree.
        SearchButton.IsEnabled = !_busy && !ps.Connected;
        ManualIpButton.IsEnabled = !_busy && !ps.Connected;

        var linked = _host.IsLinked;
        AccountTitle.Text = linked ? "Vinculada" : "Sin vincular";
        AccountDetail.Text = linked
            ? "Cada vuelta se sube sola a tu cuenta."
            : _host.LinkRejected
                ? $"Tu cuenta ya no reconoce esta app (se quitó en «Mis dispositivos»). Vincúlala de nuevo: lo que grabes queda en {Format.ThisDevice} y se sube después."
                : $"Lo que grabes queda en {Format.ThisDevice} hasta que la vincules.";
        LinkButton.IsVisible = !linked;
        UnlinkButton.IsVisible = linked;
    }

    void OnBackClicked(object? sender, EventArgs e) => _nav.ShowMain();

    protected override bool OnBackButtonPressed()
    {
        // An open IP overlay takes the back press first. Returning true always keeps the system
        // from handling back itself.
        if (IpOverlay.IsVisible) { IpOverlay.IsVisible = false; return true; }
        _nav.ShowMain();
        return true;
    }

    // --- manual IP ---

    /// <summary>Pre-fills with the current IP (so a retry starts where the last attempt was) and shows the overlay.</summary>
    void OnManualIpClicked(object? sender, EventArgs e)
    {
        IpEntry.Text = _host.Capture.GetStatus().PlayStationIp;
        IpError.IsVisible = false;
        IpOverlay.IsVisible = true;
        IpEntry.Focus();
    }

    void OnIpCancelled(object? sender, EventArgs e)
    {
        IpEntry.Unfocus();
        IpOverlay.IsVisible = false;
    }

    async void OnIpConfirmed(object? sender, EventArgs e)
    {
        var ip = (IpEntry.Text ?? "").Trim();
        // The text is trimmed first. Empty or whitespace-only input fails to parse and shows the
        // error instead of trying to connect.
        if (!System.Net.IPAddress.TryParse(ip, out _))
        {
            IpError.Text = "Esa IP no es válida. Son cuatro números separados por puntos, como 192.168.1.20.";
            IpError.IsVisible = true;
            return;
        }

        IpEntry.Unfocus();
        IpOverlay.IsVisible = false;
        await ConnectAsync(ip);
    }

    /// <summary>Busy layout: buttons pause, spinner shows, detail says what happens next.</summary>
    void SetBusy(bool busy, string text)
    {
        // _busy must be set here because the 500 ms Refresh tick also reads it when enabling the
        // buttons. Without it, the tick would re-enable them in the middle of an attempt.
        _busy = busy;
        PsBusy.IsVisible = busy;
        var connected = _host.Capture.GetStatus().Connected;
        ManualIpButton.IsEnabled = !busy && !connected;
        SearchButton.IsEnabled = !busy && !connected;
        PsDetail.Text = text;
    }

    /// <summary>
    /// Switches to a typed IP and waits for the first data.
    /// </summary>
    async Task ConnectAsync(string ip)
    {
        SetBusy(true, $"Conectando a {ip}… esperando los datos de GT7.");
        await _host.Capture.ReconnectAsync(ip);
        var ok = await WaitForDataAsync();
        SetBusy(false, ok
            ? $"Conectada a {ip}: ya llegan los datos de GT7."
            : $"No llegan datos de {ip}. Revisa que la PlayStation esté encendida, con GT7 abierto y en la misma red Wi-Fi.");
        // Refresh runs right after SetBusy(false) so the status and button states update
        // immediately.
        Refresh();
    }

    /// <summary>
    /// Searches the network for the PlayStation, connects to it and waits for the first data.
    /// </summary>
    async void OnSearchClicked(object? sender, EventArgs e)
    {
        // No scan while recording.
        if (_host.Recorder.GetStatus().IsRecording)
        {
            PsDetail.Text = "No se puede buscar mientras grabas.";
            return;
        }

        SetBusy(true, "Buscando la PlayStation en tu red… tarda unos segundos.");

        var result = await _host.Capture.DiscoverAndConnectAsync();
        var ok = false;
        if (result.Ip is { } found)
        {
            SetBusy(true, $"Encontrada en {found}. Esperando los datos de GT7…");
            ok = await WaitForDataAsync();
        }

        // A found IP is only called connected once data arrived during the wait.
        SetBusy(false, result.Ip is null
            ? DiscoveryText.NotFound(result.Outcome)
            : ok
                ? $"Encontrada y conectada en {result.Ip}."
                : $"No llegan datos de {result.Ip}. Revisa que la PlayStation esté encendida, con GT7 abierto y en la misma red Wi-Fi.");
        Refresh();
    }

    /// <summary>
    /// Polls until the connection reports data or the wait runs out.
    /// </summary>
    async Task<bool> WaitForDataAsync()
    {
        // UTC is used so that local clock shifts can't stretch or cut the wait.
        var until = DateTime.UtcNow + DataWait;
        while (DateTime.UtcNow < until)
        {
            // Checks every 250 ms, so the 14-second wait makes about 56 checks before giving up.
            if (_host.Capture.GetStatus().Connected) return true;
            await Task.Delay(250);
        }
        // One last check after the deadline, so a connection that lands during the final delay
        // still counts as success.
        return _host.Capture.GetStatus().Connected;
    }

    void OnStartupToggled(object? sender, ToggledEventArgs e)
    {
        // Skips the write when the switch already matches the system state. Setting IsToggled in
        // the constructor raises Toggled, and this guard makes that a no-op.
        if (_desktop is null || _desktop.StartsWithSystem == e.Value) return;
        _desktop.StartsWithSystem = e.Value;
    }

    // --- account link ---

    void OnLinkClicked(object? sender, EventArgs e) => _nav.ShowLink();

    async void OnUnlinkClicked(object? sender, EventArgs e)
    {
        // Destructive, so confirm.
        var ok = await DisplayAlertAsync("Desvincular",
            $"La app deja de subir vueltas a tu cuenta. Lo grabado en {Format.ThisDevice} no se borra. Para revocarla del todo, quítala en «Mis dispositivos» en la web.",
            "Desvincular", "Cancelar");
        if (!ok) return;
        // Refresh runs right away so the link and unlink buttons swap without waiting for the next
        // tick.
        _host.Unlink();
        Refresh();
    }

    void OnSaveServerClicked(object? sender, EventArgs e)
    {
        if (!AppSettings.TrySetServerUrl(ServerEntry.Text ?? ""))
        {
            ServerDetail.Text = "Esa dirección no es válida (debe empezar con http:// o https://).";
            return;
        }
        // Reached only after TrySetServerUrl accepts the text. The host gets the stored ServerUrl,
        // not the raw entry.
        _host.ChangeServer(AppSettings.ServerUrl);
        ServerDetail.Text = "Guardado. La app ya usa este servidor.";
    }
}
