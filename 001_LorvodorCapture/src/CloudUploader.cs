/*
 * Copies timed laps from the local database to the remote API and records in UploadStateStore
 * which sessions were created, closed and which laps are done. RunAsync repeats passes, sleeping
 * 10 s between them or backing off after network failures, and Nudge can wake it early. Each pass
 * queues every session not yet closed, creates its remote session if there is none, uploads its
 * pending laps in order and closes it once it has ended. The pass then deletes local copies of
 * sessions closed more than seven days ago. Progress is published through Status and
 * StatusChanged.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Lorvodor.Client;
using Lorvodor.Core.Storage;
using Microsoft.Extensions.Logging;

namespace Lorvodor.Capture;

public sealed record UploadStatus(UploadState State, int PendingLaps, DateTimeOffset? LastUploadAt, string? LastError);

public sealed class CloudUploader
{
    // Uploaded sessions stay on this machine for this long after they are closed.
    public static readonly TimeSpan KeepUploadedFor = TimeSpan.FromDays(7);

    private readonly TelemetryDatabase _local;
    private readonly UploadStateStore _state;
    private readonly IApexClient _client;
    private readonly ILogger _logger;

    private const string InstallIdKey = "capture_install_id";
    private static readonly TimeSpan IdlePoll = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Starts at zero, so WaitAsync in RunAsync returns only after Nudge or when its timeout runs
    /// out.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0);
    private UploadStatus _status = new(UploadState.UpToDate, 0, null, null);

    public CloudUploader(TelemetryDatabase local, UploadStateStore state, IApexClient client, ILogger logger)
    {
        _local = local;
        _state = state;
        _client = client;
        _logger = logger;
    }

    public UploadStatus Status => _status;
    public event Action<UploadStatus>? StatusChanged;

    public void Nudge()
    {
        // At most one pending wake-up: the next pass reads everything
        // recorded up to then, so a second one would only cause a spurious pass.
        if (_wake.CurrentCount == 0) _wake.Release();
    }

    public async Task RunAsync(CancellationToken ct)
    {
        var backoff = TimeSpan.FromSeconds(5);
        while (!ct.IsCancellationRequested)
        {
            TimeSpan wait;
            try
            {
                await RunPassAsync(ct);
                backoff = TimeSpan.FromSeconds(5);
                wait = IdlePoll;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only a cancellation of this loop's own token ends it; a cancelled HTTP request
                // is handled by the Offline branch below.
                break;
            }
            catch (ApexApiException ex) when (ex.StatusCode == 401)
            {
                SetStatus(_status with { State = UploadState.Unlinked, LastError = "La app ya no está vinculada a tu cuenta." });
                // An unlinked app stops the loop for good, because no retry can succeed without a
                // new link.
                break;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or ApexApiException)
            {
                SetStatus(_status with { State = UploadState.Offline, LastError = "Sin conexión con Lorvodor. Se reintentará sola." });
                _logger.LogWarning(ex, "Upload pass failed, retrying in {Delay}", backoff);
                wait = backoff;
                // Starting from 5 s, the waits are 5, 10, 20, 40, 80 and 160 s, then 300 s, the
                // cap; a successful pass resets the backoff to 5 s.
                backoff = TimeSpan.FromTicks(Math.Min(backoff.Ticks * 2, MaxBackoff.Ticks));
            }

            // Returns early when Nudge is called; otherwise it returns after the idle poll or the
            // backoff.
            try { await _wake.WaitAsync(wait, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    public async Task RunPassAsync(CancellationToken ct = default)
    {
        // Created and saved on first use, so every pass afterwards sends the same prefix for its
        // session keys.
        var installId = _local.GetSetting(InstallIdKey) ?? CreateInstallId();
        var done = _state.GetDoneLaps();

        // Sessions go oldest first, with Id breaking ties. Laps without a lap time are left out,
        // which is what makes LapTimeMs! safe later. Sessions already closed are dropped from the
        // queue.
        var queue = _local.GetSessions()
            .OrderBy(s => s.StartedAt)
            .ThenBy(s => s.Id)
            .ToList()
            .Select(s => (Session: s,
                          Laps: _local.GetLaps(s.Id).Where(l => l.LapTimeMs is not null).ToList(),
                          State: _state.GetSession(s.Id)))
            .Where(w => w.State?.ClosedAt is null)
            .ToList();

        var pending = queue.Sum(w => w.Laps.Count(l => !done.Contains(l.Id)));
        // The state becomes Uploading only when there is work; otherwise it stays as it was, for
        // example Offline, until the pass ends.
        SetStatus(_status with { State = pending > 0 ? UploadState.Uploading : _status.State, PendingLaps = pending });

        foreach (var (session, laps, sessionState) in queue)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                pending = await UploadSessionAsync(installId, session, laps, sessionState, done, pending, ct);
            }
            catch (ApexApiException ex) when (ex.StatusCode == 404)
            {
                // When the remote session is gone, the local one is marked closed so that it
                // leaves future queues and can later be purged. Its unfinished laps are marked
                // rejected.
                _state.MarkSessionClosed(session.Id, DateTimeOffset.UtcNow);
                foreach (var lap in laps.Where(l => !done.Contains(l.Id)))
                    _state.MarkLapRejected(lap.Id, "La sesión se borró en la nube.");
                _logger.LogInformation("Session {SessionId} no longer exists in the cloud; dropped from the queue", session.Id);
            }
        }

        PurgeOldUploads();
        SetStatus(_status with { State = UploadState.UpToDate, PendingLaps = 0, LastError = null });
    }

    private async Task<int> UploadSessionAsync(string installId, SessionRecord session, List<LapRecord> laps,
        UploadStateStore.SessionState? sessionState, HashSet<long> done, int pending, CancellationToken ct)
    {
        long cloudSessionId;
        if (sessionState is null)
        {
            // The request key combines the install id and the local session id, so each local
            // session maps to its own remote key.
            var created = await _client.CreateSessionAsync(new CreateSessionRequest(
                $"capture:{installId}:{session.Id}", session.Name, session.StartedAt, session.CarCode,
                session.TrackId, session.GameMode, null, null, session.TyreCompound));
            cloudSessionId = created.SessionId;
            _state.SaveSession(session.Id, cloudSessionId);
        }
        else
        {
            cloudSessionId = sessionState.CloudSessionId;
        }

        // The lap number sent is the position in the timed-lap list, counting laps already done,
        // so a lap keeps its number on later passes.
        foreach (var (lap, index) in laps.Select((l, i) => (l, i)))
        {
            if (done.Contains(lap.Id)) continue;
            ct.ThrowIfCancellationRequested();

            var payload = LapFrameCodec.Encode(_local.GetFrames(lap.Id), CompressionLevel.SmallestSize);
            try
            {
                var meta = new UploadLapMeta(lap.GameLapNumber, lap.LapTimeMs!.Value, lap.LengthMeters, lap.LapNumber,
                    lap.FuelStartLevel, lap.FuelStartCapacity, null, null);
                var uploaded = await _client.UploadLapAsync(cloudSessionId, index + 1, meta, payload);
                _state.MarkLapUploaded(lap.Id, uploaded.LapId);
            }
            catch (ApexApiException ex) when (ex.StatusCode is >= 400 and < 500 and not 401 and not 404 and not 429)
            {
                _state.MarkLapRejected(lap.Id, ex.Message);
                _logger.LogError(ex, "Lap {LapId} was refused by the server and won't be retried", lap.Id);
            }

            // Both uploaded and rejected laps count as done here.
            done.Add(lap.Id);
            pending--;
            SetStatus(_status with { PendingLaps = pending, LastUploadAt = DateTimeOffset.Now, LastError = null });
        }

        // A session still open locally is not closed remotely, and it is queued again on the next
        // pass to pick up any new laps.
        if (session.EndedAt is { } endedAt)
        {
            await _client.CloseSessionAsync(cloudSessionId, new CloseSessionRequest(endedAt, session.TrackId));
            _state.MarkSessionClosed(session.Id, DateTimeOffset.UtcNow);
        }
        return pending;
    }

    private void PurgeOldUploads()
    {
        // The first session GetSessions returns is never purged, even when its close is old
        // enough.
        var keptId = _local.GetSessions().FirstOrDefault()?.Id;
        foreach (var sessionId in _state.GetSessionsClosedBefore(DateTimeOffset.UtcNow - KeepUploadedFor))
        {
            if (sessionId == keptId) continue;
            // Lap ids are read before the delete, because the local laps are gone afterwards and
            // Forget needs them.
            var lapIds = _local.GetLaps(sessionId).Select(l => l.Id).ToList();
            _local.DeleteSession(sessionId);
            _state.Forget(sessionId, lapIds);
        }
    }

    private string CreateInstallId()
    {
        var id = Guid.NewGuid().ToString("N");
        _local.SetSetting(InstallIdKey, id);
        return id;
    }

    private void SetStatus(UploadStatus status)
    {
        _status = status;
        StatusChanged?.Invoke(status);
    }
}
