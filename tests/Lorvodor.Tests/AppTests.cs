/*
 * Drives the capture app's pages headlessly. Each test builds a TestApp around a CaptureHost in a
 * TempFolder, shows a page with TestApp.Show and feeds it from Gt7Simulator or from the StandIn
 * cloud. Pages change only when the test calls Dispatcher.Pump, which runs dispatched work and one
 * tick of each running timer. So every wait for real data with TestApp.Until is followed by a pump
 * before the page is read.
 */
using Lorvodor.Capture;
using Lorvodor.Capture.App;
using Lorvodor.Core.Telemetry;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Lorvodor.Tests;

/// <summary>
/// Being in the same xUnit collection as ConsoleConnectionTests keeps these tests from running in
/// parallel with those.
/// </summary>
[Collection(Gt7Ports.Name)]
public sealed class AppPageTests
{
    private static T Named<T>(Element page, string name) where T : Element => (T)page.FindByName(name);

    // Job 3: the main page on a console: the pill, the record form, the recording and its laps.
    [Fact]
    public async Task MainPageRecordsWithTheChosenSetupAndListsTheLaps()
    {
        using var folder = new TempFolder();
        using var stop = new CancellationTokenSource();
        // The simulator drives at 20 times speed, which keeps the later wait for two recorded laps
        // short.
        var simulation = new Gt7Simulator(new Gt7SimulatorOptions { Driving = true, TimeScale = 20 }).RunAsync(stop.Token);
        await using var host = folder.Host();
        var app = new TestApp(host);
        await host.StartAsync();
        try
        {
            var page = TestApp.Show(new MainPage(host, app.Navigator));
            await TestApp.Until(() => host.Capture.GetStatus().PacketsPerSecond > 0);
            // The status reached the host on another thread; only this pump lets the page's
            // dispatched work and timer tick show it.
            app.Dispatcher.Pump();
            Assert.Matches(@"^PlayStation · \d+/s$", Named<Label>(page, "PsText").Text);
            Assert.NotEqual(0, host.Capture.GetStatus().PacketsPerSecond);
            Assert.Equal(Format.Token("AxColorGood"), Named<BoxView>(page, "PsDot").Color);
            // This host is built without a cloud address, and its pill reads "Sin cuenta".
            Assert.Equal("Sin cuenta", Named<Label>(page, "CloudText").Text);

            var record = Named<Grid>(page, "RecordButton");
            // A tap as the platform reports it (TapGestureRecognizer.SendTapped is internal to MAUI).
            var tap = record.GestureRecognizers.OfType<TapGestureRecognizer>().Single();
            // Invoking the internal method with the grid as sender opens the setup overlay checked
            // below.
            typeof(TapGestureRecognizer).GetMethod("SendTapped", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                .Invoke(tap, [record, null]);
            var overlay = Named<Grid>(page, "SetupOverlay");
            Assert.True(overlay.IsVisible);

            Named<Entry>(page, "SetupName").Text = "Vuelta rápida";
            // The mode chips are the Buttons inside ModeGrid; clicking Sport also swaps the hint
            // text.
            var chips = Named<Grid>(page, "ModeGrid").Children.OfType<Button>().ToList();
            chips.Single(c => c.Text == "Sport").SendClicked();
            Assert.Equal("Carreras en línea del modo Sport.", Named<Label>(page, "ModeHint").Text);
            var tyres = Named<Picker>(page, "TyrePicker");
            // The picker is set by the index of its label; the session later stores this choice as
            // the compound "SS".
            tyres.SelectedIndex = tyres.ItemsSource.Cast<string>().ToList().IndexOf("Deportivo blandos");
            overlay.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text == "Grabar").SendClicked();

            // Grabar hides the overlay and starts recording under the typed name at once, with no
            // pump needed.
            Assert.False(overlay.IsVisible);
            var status = host.Recorder.GetStatus();
            Assert.Equal((true, "Vuelta rápida"), (status.IsRecording, status.SessionName));
            Assert.Equal("DETENER", Named<Label>(page, "RecordLabel").Text);

            // Laps come in as the simulator drives, so the test waits for two of them, then pumps
            // before counting the rows.
            await TestApp.Until(() => host.Recorder.GetStatus().LapsRecorded >= 2);
            app.Dispatcher.Pump();
            var rows = Named<VerticalStackLayout>(page, "LapList").Children.OfType<Border>().ToList();
            Assert.Equal(2, rows.Count);
            Assert.False(Named<Label>(page, "EmptyLaps").IsVisible);
            var session = host.GetSessionSummary()!;
            Assert.Equal(("Vuelta rápida", "Sport", "SS"), (session.Name, session.GameMode, session.TyreCompound));
            // The best row's delta reads "Mejor", its name is "Lap" plus the session's best lap
            // number, and its time takes the fastest-lap colour.
            var best = rows.Single(r => ((LapRow)r.BindingContext).Delta == "Mejor");
            Assert.Equal($"Lap {session.Best!.LapNumber}", ((LapRow)best.BindingContext).Name);
            Assert.Equal(Format.Token("AxColorLapTimeFastest"), ((LapRow)best.BindingContext).TimeColor);
        }
        finally
        {
            // Cancelling before the await ends RunAsync; being in finally, this happens even when
            // an assertion fails.
            stop.Cancel();
            await simulation;
        }
    }

    // Job 5: the instruments show the live snapshot, and dashes before there is one.
    [Fact]
    public async Task InstrumentsShowTheLiveSnapshot()
    {
        using var folder = new TempFolder();
        await using var host = folder.Host();
        var app = new TestApp(host);
        // The page is shown before the host starts, so with no snapshot yet each instrument shows
        // a dash.
        var page = TestApp.Show(new InstrumentsPage(host, app.Navigator, null));
        app.Dispatcher.Pump();
        Assert.Equal(("–", "–", "–"), (Named<Label>(page, "GearLabel").Text, Named<Label>(page, "SpeedLabel").Text, Named<Label>(page, "FuelLabel").Text));
        Assert.False(Named<Button>(page, "FullScreenButton").IsVisible);

        using (var stop = new CancellationTokenSource())
        {
            var simulation = new Gt7Simulator(new Gt7SimulatorOptions { Driving = true, TimeScale = 4 }).RunAsync(stop.Token);
            await host.StartAsync();
            // More than 100 packets are gathered before the simulator stops; the page then holds
            // the last snapshot.
            await TestApp.Until(() => host.Capture.GetStatus().TotalPackets > 100);
            stop.Cancel();
            await simulation;
        }
        await Task.Delay(300);   // the last packets in flight
        app.Dispatcher.Pump();

        // Each label is compared with the host's own last snapshot in the page's formats: whole
        // km/h and litres to one decimal.
        var live = host.Capture.Live.Snapshot()!;
        Assert.Equal(live.Gear.ToString(), Named<Label>(page, "GearLabel").Text);
        Assert.Equal($"{live.SpeedKmh:0} km/h", Named<Label>(page, "SpeedLabel").Text);
        Assert.Equal($"{live.FuelLevel:0.0} L", Named<Label>(page, "FuelLabel").Text);
        Assert.Equal($"VUELTA {live.Lap}", Named<Label>(page, "LapLabel").Text);
        page.SendDisappearing();
    }
}

[Collection(Gt7Ports.Name)]
public sealed class SetupPageTests
{
    // Job 2: the link step shows the code and its QR, and moves on to the PlayStation once approved.
    [Fact]
    public async Task LinkStepShowsTheCodeAndMovesOnOnceApproved()
    {
        // StandIn runs the cloud in process, and the host is pointed at its URL, so linking goes
        // through it.
        await using var cloud = await StandIn.StartAsync();
        using var folder = new TempFolder();
        await using var host = folder.Host(cloud.Url);
        var app = new TestApp(host);
        var page = TestApp.Show(new SetupPage(host, app.Navigator, linkOnly: false));
        try
        {
            var code = Named(page, "CodeLabel");
            var openWeb = (Button)page.FindByName("OpenWebButton");
            await TestApp.Until(() => openWeb.IsVisible);
            Assert.Matches("^[A-Z0-9]{4}-[A-Z0-9]{4}$", code.Text);
            Assert.NotNull(((Image)page.FindByName("QrImage")).Source);
            Assert.False(((VisualElement)page.FindByName("PsStep")).IsVisible);

            // The code is approved without its dash. The page's polling then has to show the
            // PlayStation step within 10 s.
            await cloud.ApproveAsync(code.Text.Replace("-", ""));
            await TestApp.Until(() => ((VisualElement)page.FindByName("PsStep")).IsVisible, seconds: 10);
            Assert.True(host.IsLinked);
            Assert.False(((VisualElement)page.FindByName("LinkStep")).IsVisible);
            Assert.Equal("Saltar", ((Button)page.FindByName("SkipButton")).Text);

            // A typed IP is checked before anything is sent to it.
            ((Entry)page.FindByName("IpEntry")).Text = "192.168.1.300";
            ((VisualElement)page.FindByName("ManualIp")).GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text == "Conectar").SendClicked();
            // 300 is outside 0–255, so the page rejects the address with this message.
            Assert.Equal("Esa IP no es válida.", Named(page, "PsDetail").Text);
        }
        finally
        {
            // Stops the PlayStation step's polling, which would start a network search.
            page.SendDisappearing();
        }
    }

    // Back from the PlayStation step, unlinked, shows a new code and stops polling the PlayStation,
    // whose search would otherwise start in the background on the code step.
    [Fact]
    public async Task BackFromThePlayStationStepStopsItsPolling()
    {
        await using var cloud = await StandIn.StartAsync();
        using var folder = new TempFolder();
        await using var host = folder.Host(cloud.Url);
        var app = new TestApp(host);
        var page = TestApp.Show(new SetupPage(host, app.Navigator, linkOnly: false));
        try
        {
            ((Button)page.FindByName("SkipButton")).SendClicked();
            Assert.True(((VisualElement)page.FindByName("PsStep")).IsVisible);
            Assert.True(app.Dispatcher.Polling);

            // True means the page handled back itself. It returns to the link step, stops the
            // timer and fetches a new code.
            Assert.True(page.SendBackButtonPressed());
            Assert.True(((VisualElement)page.FindByName("LinkStep")).IsVisible);
            Assert.False(app.Dispatcher.Polling);
            await TestApp.Until(() => ((Button)page.FindByName("OpenWebButton")).IsVisible);
            Assert.Matches("^[A-Z0-9]{4}-[A-Z0-9]{4}$", Named(page, "CodeLabel").Text);
        }
        finally
        {
            page.SendDisappearing();
        }
    }

    /// <summary>
    /// This class's Named casts to Label, unlike the generic one in AppPageTests.
    /// </summary>
    private static Label Named(Page page, string name) => (Label)page.FindByName(name);
}
