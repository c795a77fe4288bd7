using System.Text.Json;
using Lorvodor.Client;
using Lorvodor.Core.Cars;
using Lorvodor.Core.Recording;
using Lorvodor.Core.Storage;
using Lorvodor.Core.Telemetry;
using Lorvodor.Core.TrackDetection;
using Microsoft.Extensions.Logging;

namespace Lorvodor.Capture;

/// <summary>
/// Where the host keeps its data, which cloud it talks to, and what this install is called there.
/// </summary>
public sealed class CaptureOptions
{
    /// <summary>Where the local database lives.</summary>
    public required string DataDirectory { get; init; }

    /// <summary>Base URL of the cloud API (no trailing slash).</summary>
    public required Uri ApiBaseUrl { get; init; }

    /// <summary>Friendly name shown on the account's linked-devices page.</summary>
    public string DeviceName { get; init; } = Environment.MachineName;
}

/// <summary>
/// Owns the local capture pipeline: telemetry in, segmented laps into the local database.
///
/// This is the part of the product that already earns its keep without an account — it
/// works on a disconnected laptop at a trackside event. Uploading is layered on top
/// (local-first: capture never waits on the network).
/// </summary>
public sealed class CaptureHost : IAsyncDisposable
{
    private readonly CaptureOptions _options;
    private readonly ICredentialStore _credentials;
    private readonly ILoggerFactory _loggers;
    private readonly ILogger _logger;
    private readonly TelemetryDatabase _db;
    private readonly UploadStateStore _uploadState;
    private readonly TrackDetector _trackDetector;
    private HttpClient _http;
    private readonly CarCatalog _cars = CarCatalog.CreateWithEmbeddedData();

    private const string CloudFingerprintsKey = "cloud_fingerprints_json";
    private const string CloudTrackNamesKey = "cloud_track_names_json";
    private const string LastSetupKey = "last_session_setup_json";
    private const string CloudLastSessionKey = "cloud_last_session_json";

    /// <summary>The owner id that sessions recorded on this install are filed under.</summary>
    private const long LocalOwnerId = 1;

    private List<KnownTrackBoundary> _cloudTracks = [];
    private Dictionary<int, string> _trackNames = [];

    private CancellationTokenSource? _cloudCts;
    private CancellationTokenSource? _watchCts;
    private int _lastLapsRecorded;

    /// <summary>
    /// Fired when something the GUI shows has changed: connection state, current session,
    /// an upload finishing, a device being linked or unlinked.
    /// </summary>
    public event Action? Changed;

    /// <summary>Fired when this host starts (true) or stops (false) a recording.</summary>
    public event Action<bool>? RecordingChanged;

    public CaptureHost(CaptureOptions options, ICredentialStore credentials, ILoggerFactory loggers,
        HttpMessageHandler? httpHandler = null)
    {
        _options = options;
        _credentials = credentials;
        _loggers = loggers;
        _logger = loggers.CreateLogger<CaptureHost>();

        Directory.CreateDirectory(options.DataDirectory);
        var dbPath = Path.Combine(options.DataDirectory, "capture.db");
        _db = new TelemetryDatabase(dbPath);
        _uploadState = new UploadStateStore(dbPath);
        _trackDetector = TrackDetector.CreateWithEmbeddedData();
        // Tracks saved from the last successful refresh are applied before any network call, so
        // detection works offline from the first packet; missing or unreadable settings fall back
        // to empty lists.
        ApplyCloudTracks(
            LoadJson<List<CaptureFingerprintDto>>(CloudFingerprintsKey) ?? [],
            LoadJson<List<CaptureTrackNameDto>>(CloudTrackNamesKey) ?? []);
        var recorder = new SessionRecorder(_db, _trackDetector);
        Capture = new CaptureService(_db, recorder, loggers.CreateLogger<CaptureService>());

        _httpHandler = httpHandler;
        _http = NewHttpClient(options.ApiBaseUrl);
    }

    private readonly HttpMessageHandler? _httpHandler;

    /// <summary>
    /// When no handler is injected, the client owns and disposes the one it creates; an injected
    /// handler is left for its owner, so replacing or disposing the client never disposes it.
    /// </summary>
    private HttpClient NewHttpClient(Uri baseAddress) => new(_httpHandler ?? new HttpClientHandler(), _httpHandler is null)
    {
        BaseAddress = baseAddress,
        Timeout = TimeSpan.FromSeconds(60),
    };

    /// <summary>The cloud the upload talks to right now.</summary>
    public Uri ServerUrl => _http.BaseAddress!;

    /// <summary>
    /// Point the uploader at a different cloud — for testing against a local server.
    ///
    /// Replaces the HTTP client rather than mutating its base address: an in-flight
    /// request through the uploader's copy of the old client must not end up aimed at
    /// the new place. The old client is disposed after a generous delay.
    /// </summary>
    public void ChangeServer(Uri url)
    {
        if (url == _http.BaseAddress)
            return;

        // Stopping first means no uploader built on the old client outlives the switch;
        // StartCloudAsync below builds a fresh one on the new client if a token exists.
        StopCloud();
        var old = _http;
        _http = NewHttpClient(url);
        // The old client is not disposed at once because the uploader that was just stopped may
        // still be mid-request through it; two minutes is chosen to outlast the 60-second client
        // timeout.
        _ = Task.Delay(TimeSpan.FromMinutes(2)).ContinueWith(_ => old.Dispose(), TaskScheduler.Default);
        _ = StartCloudAsync();
        Changed?.Invoke();
    }

    /// <summary>The capture service this host wraps.</summary>
    public CaptureService Capture { get; }

    /// <summary>The recorder inside. GUI code reads start/stop/rename state from here.</summary>
    public SessionRecorder Recorder => Capture.Recorder;

    /// <summary>
    /// The cloud uploader. Null until a device is linked — there is no token to upload with
    /// before then, and "not linked" is the normal way to run, not an error.
    /// </summary>
    public CloudUploader? Uploader { get; private set; }

    /// <summary>Whether this install has a device token.</summary>
    public bool IsLinked => _credentials.LoadDeviceToken() is not null;

    /// <summary>
    /// Set when the server has refused this install's token — the device was revoked, or the
    /// account deleted. The install has already forgotten it; this tells the screen why the
    /// app has gone back to "not linked" without anyone having clicked that.
    /// </summary>
    public bool LinkRejected { get; private set; }

    /// <summary>
    /// How long the device-link handshake is prepared to wait for the cloud to answer.
    /// A test harness can set this low; in normal use it is never touched.
    /// </summary>
    internal static TimeSpan LinkStartTimeout { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Start the capture service, the cloud uploader if linked, and the recorder watch.
    /// </summary>
    public async Task StartAsync()
    {
        await Capture.StartAsync(CancellationToken.None);
        _ = StartCloudAsync();
        _watchCts = new CancellationTokenSource();
        _ = WatchRecorderAsync(_watchCts.Token);
    }

    /// <summary>
    /// Ask the cloud to start the device-link flow: hand back a code to enter and a URL to
    /// enter it at. <see cref="DeviceLinkClient"/> has what comes back and what to do next.
    ///
    /// This is asked for once, up front, rather than left to the background loop — so that a
    /// server that cannot be reached fails the button press, instead of failing silently a
    /// moment later.
    /// </summary>
    public async Task<LinkStartResponse> BeginLinkAsync()
    {
        using var timeout = new CancellationTokenSource(LinkStartTimeout);
        // The timeout bounds only the start request; the disposal of the source ends when this
        // method returns.
        return await new DeviceLinkClient(_http).StartAsync(_options.DeviceName, timeout.Token);
    }

    /// <summary>
    /// Wait for the user to approve the code in their browser; if they do, save the token
    /// and start uploading. Returns false if no token comes back — the caller offers again.
    /// </summary>
    public async Task<bool> FinishLinkAsync(LinkStartResponse start, CancellationToken ct = default)
    {
        var token = await new DeviceLinkClient(_http).WaitForTokenAsync(
            start, TimeSpan.FromSeconds(3), ct);

        if (token is null)
            return false;

        _credentials.SaveDeviceToken(token);
        // A successful link clears any earlier rejection so the screen stops explaining a revoke
        // that no longer applies.
        LinkRejected = false;
        _ = StartCloudAsync();
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Forget this install's token. The device row on the server stays until it is revoked
    /// there — removing it from this machine does not free the seat.
    /// </summary>
    public void Unlink()
    {
        StopCloud();
        _credentials.SaveDeviceToken(null);
        LinkRejected = false;
        Changed?.Invoke();
    }

    /// <summary>Start the background uploader if this install is linked. Safe to call more than once.</summary>
    public Task StartCloudAsync()
    {
        // Always stopping first is what makes repeated calls safe: each call cancels the previous
        // uploader before creating another, so two never run against the same upload state.
        StopCloud();

        var token = _credentials.LoadDeviceToken();
        if (token is null)
            return Task.CompletedTask; // capture-only — no device token, nothing to upload with

        // The token is captured once here; after a relink or unlink this method or StopCloud runs
        // again, so a stale token is never reused by a live uploader.
        var client = new HttpApexClient(_http, () => Task.FromResult(token));

        var uploader = new CloudUploader(_db, _uploadState, client, _loggers.CreateLogger<CloudUploader>());
        uploader.StatusChanged += status =>
        {
            // The uploader is often the first thing to learn the server no longer recognises
            // this install, so that is treated as the token being rejected rather than as
            // just another status change.
            if (status.State == UploadState.Unlinked)
                OnTokenRejected();
            else
                Changed?.Invoke();
        };
        Uploader = uploader;

        _cloudCts = new CancellationTokenSource();
        var ct = _cloudCts.Token;
        // The uploader runs detached on the pool; its lifetime is governed only by _cloudCts,
        // which StopCloud cancels.
        _ = Task.Run(() => uploader.RunAsync(ct), ct);
        // The returned task completes when both refreshes finish; callers here discard it, and
        // both refreshes catch their own exceptions so it does not fault.
        return Task.WhenAll(RefreshCloudTracksAsync(client), RefreshLastSessionAsync(client));
    }

    private async Task RefreshLastSessionAsync(IApexClient client)
    {
        try
        {
            var last = (await client.GetLastSessionAsync()).Session;
            // A null session leaves the previously cached one in place rather than clearing it.
            if (last is not null)
                _db.SetSetting(CloudLastSessionKey, JsonSerializer.Serialize(last, Json));
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.LogInformation(ex, "Could not get the account's latest session");
        }
    }

    /// <summary>
    /// This install's token was refused — revoked from the account pages, or the account
    /// deleted. Forgetting it means the uploader stops cleanly and the GUI says why,
    /// instead of logging a failed upload forever.
    /// </summary>
    private void OnTokenRejected()
    {
        StopCloud();
        _credentials.SaveDeviceToken(null);
        LinkRejected = true;
        Changed?.Invoke();
    }

    private void StopCloud()
    {
        _cloudCts?.Cancel();
        _cloudCts = null;
        Uploader = null;
    }

    /// <summary>
    /// Pull the cloud's track list into the detector and keep it for next launch.
    ///
    /// This is what makes "capture-only" survivable: once a circuit is in the local
    /// database, the laptop labels it correctly with no account attached.
    /// </summary>
    private async Task RefreshCloudTracksAsync(IApexClient client)
    {
        try
        {
            var response = await client.GetCaptureTracksAsync();

            _db.SetSetting(CloudFingerprintsKey, JsonSerializer.Serialize(response.Fingerprints, Json));
            _db.SetSetting(CloudTrackNamesKey, JsonSerializer.Serialize(response.Names, Json));
            ApplyCloudTracks(response.Fingerprints, response.Names);
        }
        catch (ApexApiException ex) when (ex.StatusCode == 401)
        {
            // The server no longer recognises this install — the device was revoked in the
            // account pages, or the account deleted.
            _logger.LogWarning("The server no longer accepts this install's device token");
            // A 401 on the track refresh is treated the same as the uploader reporting Unlinked:
            // the token is forgotten and LinkRejected set.
            OnTokenRejected();
        }
        catch (Exception ex)
        {
            _logger.LogInformation(ex, "Could not refresh the cloud's track list");
        }
    }

    private void ApplyCloudTracks(IEnumerable<CaptureFingerprintDto> fingerprints, IEnumerable<CaptureTrackNameDto> names)
    {
        var boundaries = fingerprints.Select(f => new KnownTrackBoundary(
            f.TrackId, f.P1X, f.P1Z, f.P2X, f.P2Z, f.Direction, f.MinX, f.MinZ, f.MaxX, f.MaxZ)).ToList();

        // The previous cloud list is passed back so the detector can remove exactly those
        // boundaries before adding the new ones, leaving embedded tracks untouched and not piling
        // up duplicates on each refresh.
        _trackDetector.ReplaceCustomTracks(_cloudTracks, boundaries);
        _cloudTracks = boundaries;

        // ToDictionary throws on a repeated track id; in the constructor that would fail startup,
        // while during a refresh RefreshCloudTracksAsync's catch only logs it.
        _trackNames = names.ToDictionary(n => n.TrackId, n => n.Name);
    }

    /// <summary>
    /// The name the cloud gave for a detected track id, or null if it gave none.
    /// </summary>
    public string? TrackName(int? trackId) =>
        trackId is { } id && _trackNames.TryGetValue(id, out var name) ? name : null;

    /// <summary>"Maker Car Name" of a car code, or null if it is not one we know.</summary>
    public string? CarName(int carCode)
    {
        // Codes of zero or below are never looked up, so an unset car code reads as unknown.
        if (carCode <= 0)
            return null;

        var model = _cars.GetName(carCode);
        if (model is null)
            return null;

        var maker = _cars.GetMakerName(carCode);
        // A missing maker falls back to the bare model name rather than hiding the car.
        return maker is null ? model : $"{maker} {model}";
    }

    /// <summary>
    /// What the screen shows: the session being recorded, or the most recent one in the
    /// database if the hardware is idle.
    ///
    /// Null until there is any data at all. Car and track are resolved here rather than left
    /// to the GUI because they are what make this card read as "a session" instead of "a
    /// thing that started at 14:22".
    /// </summary>
    public SessionSummary? GetSessionSummary()
    {
        var recording = Recorder.GetStatus();

        SessionRecord? session;
        if (recording.IsRecording)
        {
            var id = recording.SessionId;
            session = id is null
                ? null
                : _db.GetSessions().FirstOrDefault(s => s.Id == id);
        }
        else
        {
            session = _db.GetSessions().FirstOrDefault();
        }

        // What the last setup form chose, preferred to what the game happened to report.
        var setup = LastSetup;

        // Not recording means the latest *local* session. The account may know of a run
        // made elsewhere since the last upload — that one is more honest to show, and its
        // figures are already worked out cloud-side, where the best is searched properly
        // rather than capped at 50 laps.
        if (!recording.IsRecording)
        {
            var cloud = LoadJson<CaptureLastSessionDto>(CloudLastSessionKey);
            // The cloud run wins only when strictly newer than the latest local one, or when there
            // is no local session at all.
            if (cloud is not null && (session is null || cloud.StartedAt > session.StartedAt))
                return SessionSummary.FromCloud(cloud);
        }

        if (session is null)
            return null;

        // Both checks are needed: when recording, session may still be null if the id is not yet
        // in GetSessions, and the null check above returns early.
        var isActive = recording.IsRecording && recording.SessionId == session.Id;
        // A finished session carries its own track id; the live detector result is only used for
        // the session currently being recorded.
        var trackId = session.TrackId ?? (isActive ? recording.DetectedTrackId : null);

        var carCode = session.CarCode > 0
            ? session.CarCode
            : isActive ? Capture.GetStatus().LastPacket?.CarCode ?? 0 : 0;

        return SessionSummary.Build(
            session,
            // No cap here: the summary works out the lap times from the ones sent, and a
            // performance summary that quietly stopped counting at 50 laps would say the
            // best of a long run was its 50th. An hour-long session at ~60 Hz is roughly
            // 216k rows of primitives; this runs on the once-a-second status refresh, so
            // that is something SQLite hands over rather than anything a draw pays for.
            _db.GetLaps(session.Id),
            _uploadState.GetDoneLaps(),
            _uploadState.GetDoneLaps(rejectedOnly: true),
            IsLinked,
            isActive,
            // The recorder's live (dirty) name wins while recording — the same one GetSessions()
            // reports back — otherwise the detector's canonical name for the circuit.
            session.TrackName ?? TrackName(trackId),
            CarName(carCode),
            setup.GameMode,
            setup.TyreCompound);
    }

    /// <summary>
    /// What was last used to start a session — carried over so the form opens with it
    /// already filled, not because a default was invented. Only ever things that were
    /// actually chosen before; the player's name is deliberately not remembered.
    /// </summary>
    public SessionSetup LastSetup => LoadJson<SessionSetup>(LastSetupKey) is { } s
        ? s with { Name = null }
        : new SessionSetup();

    /// <summary>
    /// Start recording under the chosen setup. Ignored if already recording rather than
    /// throwing — the button may be pressed twice before the window catches up.
    /// </summary>
    public void StartRecording(SessionSetup setup)
    {
        // The status is read and the recording started without a lock, so this guards against
        // repeated presses from the same thread, not concurrent callers.
        if (Recorder.GetStatus().IsRecording)
            return;

        // A null name is passed on as an empty string after trimming; every session recorded here
        // is filed under LocalOwnerId.
        Recorder.StartRecording(setup.Name?.Trim() ?? "", LocalOwnerId, setup.GameMode, setup.TyreCompound);
        _db.SetSetting(LastSetupKey, JsonSerializer.Serialize(setup with { Name = null }, Json));
        RecordingChanged?.Invoke(true);
    }

    public void StopRecording()
    {
        // Read before stopping so RecordingChanged(false) fires only for a real transition, not
        // when stop is pressed while idle.
        var wasRecording = Recorder.GetStatus().IsRecording;
        Recorder.StopRecording();
        if (wasRecording)
            RecordingChanged?.Invoke(false);

        // Whatever was still in memory would otherwise wait for the periodic flush, and
        // anyone closing this straight afterwards would lose it. Nudging the uploader
        // sends the finished run straight away rather than some seconds later.
        _ = Recorder.FlushAsync().ContinueWith(_ => Uploader?.Nudge(), TaskScheduler.Default);
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Watches the recorder and nudges the uploader when a lap is recorded.
    ///
    /// Polling one number every two seconds rather than adding a Changed hook to the
    /// recorder: this already runs for the whole of the capture session, the check
    /// is a local counter read, and it keeps the recorder free of "uploading"
    /// knowledge it has no reason to have.
    /// </summary>
    private async Task WatchRecorderAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
        try
        {
            // Cancellation surfaces either here or from FlushAsync as OperationCanceledException,
            // which ends the loop quietly.
            while (await timer.WaitForNextTickAsync(ct))
            {
                var laps = Recorder.GetStatus().LapsRecorded;
                // Any change, including a drop to a lower count when a new recording starts,
                // counts as a trigger; only an unchanged number is skipped.
                if (laps == _lastLapsRecorded)
                    continue;
                _lastLapsRecorded = laps;

                // Flush first so the upload picks up the lap that triggered this.
                await Recorder.FlushAsync(ct);
                Uploader?.Nudge();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>A setting's stored JSON, or null if it has never been set or has rotted.</summary>
    private T? LoadJson<T>(string key) where T : class
    {
        var json = _db.GetSetting(key);
        try
        {
            // Only JsonException is treated as rotted data; a type mismatch in stored JSON also
            // raises it, so a shape change reads as never set.
            return json is null ? null : JsonSerializer.Deserialize<T>(json, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The watcher is cancelled before the capture service stops so it does not flush into a
        // stopped recorder.
        _watchCts?.Cancel();
        StopCloud();
        await Capture.StopAsync(CancellationToken.None);
        Capture.Dispose();
        // The client is disposed last, after the uploader has been cancelled; an old client from
        // ChangeServer is still disposed by its own delayed task.
        _http.Dispose();
    }
}

/// <summary>
/// A snapshot of the pipeline's health, produced for the GUI to display.
///
/// Plain data with no references back into the live capture service, so the GUI can hold
/// on to it, diff it, or log it without worrying about threading.
/// </summary>
public sealed class ConnectionStatus
{
    public required string PlayStationIp { get; init; }

    /// <summary>True when the service considered itself connected at the moment this snapshot was taken.</summary>
    public required bool Connected { get; init; }

    /// <summary>Packets since the previous snapshot, divided by the time between them.</summary>
    public required double PacketsPerSecond { get; init; }

    public required long TotalPackets { get; init; }

    /// <summary>Packets that failed to decrypt.</summary>
    public required long DecryptFailures { get; init; }

    public required RecordingStatus Recording { get; init; }

    /// <summary>The most recent packet's data, for a "live telemetry" readout. Null before the first packet.</summary>
    public TelemetryPacket? LastPacket { get; init; }
}
