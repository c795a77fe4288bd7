// Stand-in for the Lorvodor cloud: the routes and the in-memory state behind them (see Program.cs).
using System.Security.Cryptography;
using Lorvodor.Client;
using Lorvodor.Core.Cars;
using Lorvodor.Core.Storage;

namespace Lorvodor.CloudStandIn;

public static class CloudStandIn
{
    /// <summary>How long a link code can be approved and polled.</summary>
    public static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var cloud = new Cloud();

        app.MapPost("api/devices/link/start", (LinkStartRequest req) => cloud.StartLink(req.DeviceName));
        app.MapPost("api/devices/link/poll", (LinkPollRequest req) => cloud.Poll(req));
        app.MapGet("/", (string? vincular) => vincular is null
            ? Results.Text("Lorvodor (stand-in)")
            : cloud.Approve(vincular) ? Results.Text($"Dispositivo vinculado con el código {vincular}.")
            : Results.NotFound("El código no existe o ya no sirve."));
        app.MapPost("mis-dispositivos/{id:long}/revocar", (long id) => cloud.Revoke(id) ? Results.Ok() : Results.NotFound());

        var ingest = app.MapGroup("api/ingest").AddEndpointFilter(cloud.RequireDevice);
        ingest.MapPost("sessions", (CreateSessionRequest req) => cloud.CreateSession(req));
        ingest.MapPut("sessions/{id:long}/laps/{sequence:int}", async (long id, int sequence, HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var meta = System.Text.Json.JsonSerializer.Deserialize<UploadLapMeta>(form["meta"].ToString(), Web);
            using var frames = new MemoryStream();
            if (form.Files["frames"] is { } file) await file.CopyToAsync(frames);
            return meta is null ? Results.BadRequest("Falta meta.") : cloud.UploadLap(id, sequence, meta, frames.ToArray());
        }).DisableAntiforgery();
        ingest.MapPost("sessions/{id:long}/close", (long id, CloseSessionRequest req) => cloud.Close(id, req));
        ingest.MapPost("catalog", (CatalogImport catalog) => cloud.Import(catalog));

        var capture = app.MapGroup("api/capture").AddEndpointFilter(cloud.RequireDevice);
        capture.MapGet("tracks", cloud.Tracks);
        capture.MapGet("last-session", cloud.LastSession);
        return app;
    }

    private static readonly System.Text.Json.JsonSerializerOptions Web = new(System.Text.Json.JsonSerializerDefaults.Web);

    private sealed class Cloud
    {
        private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        private readonly object _lock = new();
        private readonly Dictionary<string, LinkCode> _codes = [];
        private readonly List<Device> _devices = [];
        private readonly List<Session> _sessions = [];
        private readonly Dictionary<int, string> _trackNames = [];
        private readonly List<CaptureFingerprintDto> _fingerprints = [];
        private readonly CarCatalog _cars = CarCatalog.CreateWithEmbeddedData();
        private long _nextId = 1;

        private sealed record LinkCode(string PollSecret, DateTimeOffset ExpiresAt, string DeviceName)
        {
            public bool Approved { get; set; }
            public bool Used { get; set; }
        }

        private sealed record Device(long Id, string Name, string Token)
        {
            public bool Revoked { get; set; }
        }

        private sealed record Session(long Id, CreateSessionRequest Request)
        {
            public int? TrackId { get; set; } = Request.TrackId;
            public DateTimeOffset? EndedAt { get; set; }
            public SortedDictionary<int, (long LapId, UploadLapMeta Meta, int FrameCount)> Laps { get; } = [];
        }

        public LinkStartResponse StartLink(string deviceName)
        {
            var code = string.Concat(Enumerable.Range(0, 8).Select(_ => CodeAlphabet[RandomNumberGenerator.GetInt32(CodeAlphabet.Length)]));
            var start = new LinkStartResponse(code, Convert.ToHexString(RandomNumberGenerator.GetBytes(16)),
                DateTimeOffset.UtcNow + CodeLifetime);
            lock (_lock) _codes[code] = new LinkCode(start.PollSecret, start.ExpiresAt, deviceName);
            return start;
        }

        public bool Approve(string code)
        {
            lock (_lock)
            {
                if (!_codes.TryGetValue(code.Replace("-", "").ToUpperInvariant(), out var link)
                    || link.Used || link.ExpiresAt <= DateTimeOffset.UtcNow)
                    return false;
                link.Approved = true;
                return true;
            }
        }

        public IResult Poll(LinkPollRequest req)
        {
            lock (_lock)
            {
                if (!_codes.TryGetValue(req.Code, out var link) || link.PollSecret != req.PollSecret)
                    return Results.NotFound();
                if (link.Used || link.ExpiresAt <= DateTimeOffset.UtcNow)
                    return Results.StatusCode(StatusCodes.Status410Gone);
                if (!link.Approved)
                    return Results.Ok(new LinkPollResponse("pending", null, null));

                link.Used = true;
                var device = new Device(_nextId++, link.DeviceName, Convert.ToHexString(RandomNumberGenerator.GetBytes(32)));
                _devices.Add(device);
                return Results.Ok(new LinkPollResponse("linked", device.Token, device.Id));
            }
        }

        public bool Revoke(long deviceId)
        {
            lock (_lock)
            {
                var device = _devices.Find(d => d.Id == deviceId);
                if (device is null) return false;
                device.Revoked = true;
                return true;
            }
        }

        /// <summary>401 unless the request carries the bearer token of a linked, unrevoked device.</summary>
        public async ValueTask<object?> RequireDevice(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
        {
            var header = context.HttpContext.Request.Headers.Authorization.ToString();
            bool known;
            lock (_lock)
                known = header.StartsWith("Bearer ", StringComparison.Ordinal)
                        && _devices.Exists(d => !d.Revoked && d.Token == header["Bearer ".Length..]);
            return known ? await next(context) : Results.Unauthorized();
        }

        public CreateSessionResponse CreateSession(CreateSessionRequest req)
        {
            lock (_lock)
            {
                // The same client key is the same session: a retried create gets it back with its laps.
                if (_sessions.Find(s => s.Request.ClientKey == req.ClientKey) is { } existing)
                    return new CreateSessionResponse(existing.Id, false, UploadedLaps(existing));
                var session = new Session(_nextId++, req);
                _sessions.Add(session);
                return new CreateSessionResponse(session.Id, true, []);
            }
        }

        private static List<UploadedLap> UploadedLaps(Session s) => s.Laps.Select(l => new UploadedLap(l.Key, l.Value.LapId)).ToList();

        public IResult UploadLap(long sessionId, int sequence, UploadLapMeta meta, byte[] frames)
        {
            int frameCount;
            try
            {
                LapFrameCodec.Validate(frames);
                frameCount = LapFrameCodec.Decode(frames, 0, sessionId).Count;
            }
            catch (InvalidDataException ex)
            {
                return Results.BadRequest(ex.Message);
            }

            lock (_lock)
            {
                if (_sessions.Find(s => s.Id == sessionId) is not { } session)
                    return Results.NotFound("La sesión no existe.");
                var created = !session.Laps.TryGetValue(sequence, out var previous);
                var lapId = created ? _nextId++ : previous.LapId;
                session.Laps[sequence] = (lapId, meta, frameCount);
                return Results.Ok(new UploadLapResponse(lapId, created, frameCount));
            }
        }

        public IResult Close(long sessionId, CloseSessionRequest req)
        {
            lock (_lock)
            {
                if (_sessions.Find(s => s.Id == sessionId) is not { } session)
                    return Results.NotFound("La sesión no existe.");
                session.EndedAt = req.EndedAt;
                session.TrackId = req.TrackId ?? session.TrackId;
                return Results.Ok();
            }
        }

        public IResult Import(CatalogImport catalog)
        {
            lock (_lock)
            {
                foreach (var name in catalog.TrackNames ?? [])
                    _trackNames[name.TrackId] = name.Name;
                foreach (var f in catalog.CustomFingerprints ?? [])
                {
                    _fingerprints.RemoveAll(x => x.TrackId == f.TrackId);
                    _fingerprints.Add(new CaptureFingerprintDto(f.TrackId, f.P1X, f.P1Z, f.P2X, f.P2Z, f.Direction,
                        f.MinX, f.MinZ, f.MaxX, f.MaxZ));
                }
                return Results.Ok();
            }
        }

        public CaptureTracksDto Tracks()
        {
            lock (_lock)
                return new CaptureTracksDto(_fingerprints.ToList(),
                    _trackNames.Select(n => new CaptureTrackNameDto(n.Key, n.Value)).ToList());
        }

        public CaptureLastSessionResponse LastSession()
        {
            lock (_lock)
            {
                var last = _sessions.OrderByDescending(s => s.Request.StartedAt).FirstOrDefault();
                if (last is null) return new CaptureLastSessionResponse(null!);
                var req = last.Request;
                var car = _cars.GetName(req.CarCode) is { } model
                    ? _cars.GetMakerName(req.CarCode) is { } maker ? $"{maker} {model}" : model
                    : null;
                var track = last.TrackId is { } id && _trackNames.TryGetValue(id, out var name) ? name : null;
                return new CaptureLastSessionResponse(new CaptureLastSessionDto(req.Name, req.StartedAt, car!, track!,
                    last.Laps.Select(l => new CaptureLapDto(l.Value.Meta.SessionLapNumber ?? l.Key, l.Value.Meta.LapTimeMs)).ToList()));
            }
        }
    }
}
