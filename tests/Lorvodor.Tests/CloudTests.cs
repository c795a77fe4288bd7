/*
 * Runs a CaptureHost against the StandIn cloud over real HTTP to check device linking, lap upload,
 * retries, refusals, the purge of uploaded sessions, and the track data and sessions that come
 * back from the cloud. Tests record laps by feeding Wire packets into a host whose database lives
 * in a TempFolder, then link the host with a code the StandIn approves. Because uploading runs in
 * the background after linking, the tests poll with WaitUntil before they assert. Request counts
 * kept by the StandIn show how often each endpoint was called.
 */
using Lorvodor.Capture;
using Lorvodor.Client;
using Lorvodor.Core.Storage;

namespace Lorvodor.Tests;

public sealed class CloudTests
{
    /// <summary>
    /// Linking takes three steps in this order: the host asks for a code, the player approves that
    /// code at the cloud, and the host exchanges the approved code for a token. The helper asserts
    /// that the exchange succeeded.
    /// </summary>
    private static async Task LinkAsync(CaptureHost host, StandIn cloud)
    {
        var start = await host.BeginLinkAsync();
        await cloud.ApproveAsync(start.Code);
        Assert.True(await host.FinishLinkAsync(start));
    }

    /// <summary>
    /// Polls every 50 ms and fails the test with "timed out" if the condition still does not hold
    /// after 20 s.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Records one whole session by starting a recording with a fixed mode and tyre, pushing
    /// packets built from the lap times straight into the capture's packet handler, and then
    /// stopping.
    /// </summary>
    private static void Record(CaptureHost host, string name, params int?[] lapTimes)
    {
        host.StartRecording(new SessionSetup(name, "Time Trial", "RM"));
        foreach (var packet in Wire.Laps(lapTimes))
            host.Capture.OnPacketReceived(packet);
        host.StopRecording();
    }

    // Job 11: linking saves the token; a token the cloud refuses is forgotten and said so.
    [Fact]
    public async Task LinkSavesTheTokenAndARevokedOneIsRejected()
    {
        await using var cloud = await StandIn.StartAsync();
        using var folder = new TempFolder();
        var credentials = new InMemoryCredentialStore();
        await using var host = folder.Host(cloud.Url, credentials);

        var start = await host.BeginLinkAsync();
        // The link code is eight characters, each an uppercase letter or a digit.
        Assert.Matches("^[A-Z0-9]{8}$", start.Code);
        // Before approval, a second client polling with an expiry 300 ms away gives up and returns
        // null, so an unapproved code yields no token.
        Assert.Null(await new DeviceLinkClient(new HttpClient { BaseAddress = cloud.Url })
            .WaitForTokenAsync(start with { ExpiresAt = DateTimeOffset.UtcNow.AddMilliseconds(300) }, TimeSpan.FromMilliseconds(100)));
        await cloud.ApproveAsync(start.Code);
        Assert.True(await host.FinishLinkAsync(start));
        // FinishLinkAsync stores the token in the credential store passed to the host.
        Assert.NotNull(credentials.LoadDeviceToken());
        Assert.True(host.IsLinked);
        // A used code links nothing more.
        Assert.False(await host.FinishLinkAsync(start));

        // Device 1 is the one this fresh StandIn just linked. Once it is revoked, the next cloud
        // start finds the token refused, flags the link as rejected, forgets the token and drops
        // the uploader.
        await cloud.RevokeAsync(1);
        await host.StartCloudAsync();
        Assert.True(host.LinkRejected);
        Assert.False(host.IsLinked);
        Assert.Null(credentials.LoadDeviceToken());
        Assert.Null(host.Uploader);

        // Unlinking clears the rejected flag.
        host.Unlink();
        Assert.False(host.LinkRejected);
    }

    // Job 12: the recorded laps reach the cloud once, and the ended session is closed.
    [Fact]
    public async Task LapsAreUploadedOnceAndTheEndedSessionClosed()
    {
        await using var cloud = await StandIn.StartAsync();
        using var folder = new TempFolder();
        await using var host = folder.Host(cloud.Url);
        Record(host, "Mañana", 95000, 91000, 89500);
        await host.Recorder.FlushAsync();
        // The laps are recorded before any link exists, so each is marked NotLinked.
        Assert.All(host.GetSessionSummary()!.Laps, l => Assert.Equal(LapUploadMark.NotLinked, l.Upload));

        // Linking alone starts the upload, with no explicit pass requested.
        await LinkAsync(host, cloud);
        await WaitUntil(() => host.GetSessionSummary()!.Laps.All(l => l.Upload == LapUploadMark.Done));
        await WaitUntil(() => cloud.Count("POST /api/ingest/sessions/*/close") == 1);
        // One more pass after everything is done must send nothing, so the counts below still read
        // one.
        await host.Uploader!.RunPassAsync();

        Assert.Equal(1, cloud.Count("POST /api/ingest/sessions"));
        Assert.Equal(1, cloud.Count("PUT /api/ingest/sessions/*/laps/1"));
        Assert.Equal(1, cloud.Count("PUT /api/ingest/sessions/*/laps/2"));
        Assert.Equal(1, cloud.Count("POST /api/ingest/sessions/*/close"));
        // The expected status copies its own timestamp, so only the state, the zero and the null
        // are really compared.
        Assert.Equal(new UploadStatus(UploadState.UpToDate, 0, host.Uploader.Status.LastUploadAt, null), host.Uploader.Status);
        var session = Assert.Single(new TelemetryDatabase(folder.Db).GetSessions());
        // Closing the session is also recorded locally as a ClosedAt time.
        Assert.NotNull(new UploadStateStore(folder.Db).GetSession(session.Id)!.ClosedAt);
    }

    [Fact]
    public async Task ASessionGoneFromTheCloudHasItsLapsRejectedAndIsClosedLocally()
    {
        await using var cloud = await StandIn.StartAsync();
        using var folder = new TempFolder();
        await using var host = folder.Host(cloud.Url);
        Record(host, "Borrada", 95000, 91000);
        await host.Recorder.FlushAsync();
        var session = Assert.Single(new TelemetryDatabase(folder.Db).GetSessions());
        var uploads = new UploadStateStore(folder.Db);
        uploads.SaveSession(session.Id, 999);   // created in the cloud once, deleted there since

        await LinkAsync(host, cloud);
        // Waiting for the local close stands for the whole pass having run.
        await WaitUntil(() => uploads.GetSession(session.Id)?.ClosedAt is not null);

        // The lap goes to the saved cloud id 999, and no new cloud session is created for it.
        Assert.Equal(1, cloud.Count("PUT /api/ingest/sessions/999/laps/1"));
        Assert.Equal(0, cloud.Count("POST /api/ingest/sessions"));
        // Of the two lap times, one lap is stored locally, and after the cloud's answer it is
        // listed as done, so it is not sent again.
        Assert.Contains(new TelemetryDatabase(folder.Db).GetLaps(session.Id).Single().Id, uploads.GetDoneLaps());
    }

    [Fact]
    public async Task AServerErrorIsRetried()
    {
        await using var cloud = await StandIn.StartAsync();
        using var folder = new TempFolder();
        await using var host = folder.Host(cloud.Url);
        Record(host, "Reintento", 95000, 91000);
        await host.Recorder.FlushAsync();
        // Only the first PUT fails, with the default 503, and the StandIn then clears the rule.
        cloud.FailOnce = r => r.Method == "PUT";

        await LinkAsync(host, cloud);
        await WaitUntil(() => host.GetSessionSummary()!.Laps.All(l => l.Upload == LapUploadMark.Done));

        // Lap 1 is sent twice: the failed attempt and the retry.
        Assert.Equal(2, cloud.Count("PUT /api/ingest/sessions/*/laps/1"));
    }

    [Fact]
    public async Task ARefusedLapIsNotRetriedAndHoldsNothingUp()
    {
        await using var cloud = await StandIn.StartAsync();
        using var folder = new TempFolder();
        await using var host = folder.Host(cloud.Url);
        Record(host, "Rechazo", 95000, 91000, 90000);
        await host.Recorder.FlushAsync();
        // A 422 for the first PUT makes the cloud refuse lap 1 instead of failing it for a while.
        cloud.FailOnce = r => r.Method == "PUT";
        cloud.FailWith = 422;

        await LinkAsync(host, cloud);
        await WaitUntil(() => cloud.Count("POST /api/ingest/sessions/*/close") == 1);
        await host.Uploader!.RunPassAsync();

        // Lap 1 is sent once, so the refusal is not retried, and lap 2 still goes through.
        Assert.Equal(1, cloud.Count("PUT /api/ingest/sessions/*/laps/1"));
        Assert.Equal(1, cloud.Count("PUT /api/ingest/sessions/*/laps/2"));
        // The refused lap 1 is listed last, as refused rather than uploaded.
        Assert.Equal([LapUploadMark.Done, LapUploadMark.Rejected], host.GetSessionSummary()!.Laps.Select(l => l.Upload));
    }

    [Fact]
    public async Task UploadedSessionsArePurgedAfterAWeekButTheNewestStays()
    {
        await using var cloud = await StandIn.StartAsync();
        using var folder = new TempFolder();
        var db = new TelemetryDatabase(folder.Db);
        var uploads = new UploadStateStore(folder.Db);
        // The names do not follow the start times: Reciente has the oldest start and Nueva the
        // latest. What sets Reciente apart is its close time, six days ago instead of eight.
        var old = db.CreateSession("Vieja", 3412, DateTimeOffset.Now.AddDays(-10), 1);
        var newest = db.CreateSession("Nueva", 3412, DateTimeOffset.Now.AddDays(-9), 1);
        var recent = db.CreateSession("Reciente", 3412, DateTimeOffset.Now.AddDays(-11), 1);
        uploads.SaveSession(old, 500);
        uploads.SaveSession(newest, 501);
        uploads.SaveSession(recent, 502);
        uploads.MarkSessionClosed(old, DateTimeOffset.UtcNow.AddDays(-8));
        uploads.MarkSessionClosed(newest, DateTimeOffset.UtcNow.AddDays(-8));
        uploads.MarkSessionClosed(recent, DateTimeOffset.UtcNow.AddDays(-6));

        // The uploader is built directly, with no host, from the database, the upload store and a
        // freshly linked client.
        var uploader = new CloudUploader(db, uploads, await cloud.LinkedClientAsync(),
            Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance);
        await uploader.RunPassAsync();

        // The purge removes only Vieja: it closed eight days ago and is not the newest. Nueva
        // closed just as long ago but has the latest start, and Reciente closed within the week.
        Assert.Equal(["Nueva", "Reciente"], db.GetSessions().Select(s => s.Name).Order());
        // The purged session's upload record is removed as well.
        Assert.Null(uploads.GetSession(old));
        Assert.Equal(UploadState.UpToDate, uploader.Status.State);
    }

    // Job 13: the cloud's tracks reach the detector and the names, also on an offline start.
    [Fact]
    public async Task CloudTracksNameTheDetectedTrackAndANewerCloudSessionWinsTheSummary()
    {
        await using var cloud = await StandIn.StartAsync();
        // The fingerprint's bounds of ±300 enclose the circle of radius 300 that Wire's laps
        // trace.
        var client = await cloud.LinkedClientAsync();
        // A start line across the simulated circle at (300, 0), crossed in +X, and its bounds.
        await client.ImportCatalogAsync(new CatalogImport(
            [new CatalogTrackName(1000001, "Óvalo de prueba", "Prueba")],
            [new CatalogFingerprint(1000001, 270, -40, 320, -40, "PX", -300, -300, 300, 300)],
            null, null, null, null, null));
        // The folder outlives both hosts, so the offline host opens the database the linked host
        // left behind.
        using var folder = new TempFolder();
        await using (var host = folder.Host(cloud.Url))
        {
            await LinkAsync(host, cloud);
            await host.StartCloudAsync();
            Record(host, "Detectada", 95000, 91000, 90000);
            await host.Recorder.FlushAsync();
            Assert.Equal("Óvalo de prueba", host.GetSessionSummary()!.TrackName);
        }

        // Offline: the tracks saved from the last refresh still name the track.
        await using (var offline = folder.Host())
        {
            // This host gets no cloud address, so only the locally saved tracks can name the
            // track.
            Record(offline, "Sin red", 95000, 91000, 90000);
            await offline.Recorder.FlushAsync();
            var summary = offline.GetSessionSummary()!;
            Assert.Equal(("Sin red", "Óvalo de prueba"), (summary.Name, summary.TrackName));
        }

        // A run recorded elsewhere, newer than the local one, is what the summary shows.
        var elsewhere = await client.CreateSessionAsync(new CreateSessionRequest("other:1", "En casa de un amigo",
            DateTimeOffset.Now.AddMinutes(5), 3412, 1000001));
        // A single frame is enough for the cloud to accept the lap, which is recorded as game lap
        // 2 at 88000 ms.
        await client.UploadLapAsync(elsewhere.SessionId, 1, new UploadLapMeta(2, 88000, 1885, 2),
            LapFrameCodec.Encode([new FrameRecord { PacketId = 1 }]));
        await using (var host = folder.Host(cloud.Url))
        {
            await LinkAsync(host, cloud);
            await host.StartCloudAsync();
            var summary = host.GetSessionSummary()!;
            // The summary's session id is 0, as the session comes from the cloud and not from the
            // local database. The car name joins the maker's name to the car's.
            Assert.Equal((0L, "En casa de un amigo", "Óvalo de prueba", "Toyota GR86 RZ '21"),
                (summary.SessionId, summary.Name, summary.TrackName, summary.CarName));
            Assert.Equal((2, 88000, true, LapUploadMark.Done), (summary.Laps[0].LapNumber, summary.Laps[0].LapTimeMs, summary.Laps[0].IsBest, summary.Laps[0].Upload));
        }
    }

    // Job 14: the catalog import reaches the cloud's track list; without a device token it is refused.
    [Fact]
    public async Task CatalogImportReachesTheCaptureTracks()
    {
        await using var cloud = await StandIn.StartAsync();
        var client = await cloud.LinkedClientAsync();
        await client.ImportCatalogAsync(new CatalogImport(
            [new CatalogTrackName(63, "Tsukuba", "Tsukuba Circuit")],
            [new CatalogFingerprint(63, 1, 2, 3, 4, "NX", -10, -20, 30, 40)],
            [new CatalogBoundary(63, "outer", [[1f, 2f]], null)], null, null, null, null));

        // Of the two names imported for track 63, the capture view returns only the first.
        var tracks = await client.GetCaptureTracksAsync();
        Assert.Equal(new CaptureTrackNameDto(63, "Tsukuba"), Assert.Single(tracks.Names));
        Assert.Equal(new CaptureFingerprintDto(63, 1, 2, 3, 4, "NX", -10, -20, 30, 40), Assert.Single(tracks.Fingerprints));

        // A client whose token provider returns a token the cloud never issued gets a 401 when it
        // tries to import, surfaced as ApexApiException.
        var anonymous = new HttpApexClient(new HttpClient { BaseAddress = cloud.Url }, () => Task.FromResult("nope"), 1);
        var refused = await Assert.ThrowsAsync<ApexApiException>(() => anonymous.ImportCatalogAsync(new CatalogImport(null, null, null, null, null, null, null)));
        Assert.Equal(401, refused.StatusCode);
    }
}
