using System.Globalization;
using System.Text.Json;
using Lorvodor.Core.Recording;
using Lorvodor.Core.Storage;
using Lorvodor.Core.Telemetry;
using Lorvodor.Core.Tracks;

namespace Lorvodor.Core.Analysis;

/// <summary>
/// El informe de "dónde se pierde el tiempo". Compara las vueltas del
/// coche entre sí tramo a tramo y, por cada tramo con pérdida, busca una causa.
///
/// Es determinista y entera (ms), como el análisis del coche.
/// </summary>
public static class SessionSkillAnalysis
{
    /// <summary>Versión del informe; cambia cuando cambian sus resultados.</summary>
    public const int Version = 7;

    /// <summary>Con menos vueltas contadas no hay mediana con la que comparar.</summary>
    public const int MinLapsForPace = 5;
    /// <summary>Con menos vueltas no se dan tasas de eventos.</summary>
    public const int MinLapsForRates = 3;

    /// <summary>
    /// Una vuelta cuenta para la mediana de ritmo si es a 107 % como mucho de
    /// la mediana de las vueltas cronometradas.
    /// </summary>
    public const double SlowLapFactor = 1.07;

    /// <summary>Número de tramos iguales cuando no hay curvas.</summary>
    public const int EqualSegments = 10;

    /// <remarks>Flag de control de tracción activo.</remarks>
    private const int FlagTcsActive = (int)SimulatorFlags.TcsActive;

    /// <summary>La pérdida típica mínima de un tramo, en ms, para dar un consejo.</summary>
    public const int AdviceMinLossMs = 50;
    /// <summary>La parte de las vueltas con un bloqueo en el tramo que lo señala como causa.</summary>
    public const double LockupShare = 0.3;
    /// <summary>Una frenada se presenta como temprana si frena ≥15 m antes que la vuelta de referencia.</summary>
    public const double EarlyBrakeM = 15;
    /// <summary>Una curva se presenta como lenta si pasa ≥5 km/h por debajo de la vuelta de referencia.</summary>
    public const double SlowCornerKmh = 5;
    /// <summary>Un pisado a fondo se presenta como tardío si llega ≥20 m después que en la vuelta de referencia.</summary>
    public const double LateThrottleM = 20;
    /// <summary>La parte de las vueltas con patinazo o control de tracción a la salida que lo señala como causa.</summary>
    public const double WheelspinShare = 0.3;
    /// <summary>El rango de puntos de frenada a partir del cual la frenada se presenta como irregular.</summary>
    public const double IrregularBrakeRangeM = 20;

    private static readonly JsonSerializerOptions ExtraJsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The catalog is built once, on first use, and shared by every report.
    /// </summary>
    private static readonly Lazy<CornerCatalog> Corners = new(CornerCatalog.CreateWithEmbeddedData);

    /// <summary>Lee los frames de las vueltas de una sesión y compara. Es la puerta única de la UI.</summary>
    public static SessionSkillReport Build(ITelemetryStore store, long sessionId)
    {
        var trackId = store.GetSessionTrackId(sessionId);
        var laps = store.GetLaps(sessionId)
            .Where(l => l.LapTimeMs is > 0)
            .Select(l => new SkillLapInput(
                l.Id, l.LapNumber, l.GameLapNumber, l.LapTimeMs!.Value, l.OffTrackEvents,
                store.GetFrames(l.Id)))
            .ToList();
        // Un único catálogo de curvas en toda la app.
        var corners = trackId is null
            ? new List<TrackCorner>()
            : Corners.Value.Get(trackId.Value).Where(c => !c.PitStraight && c.At is not null).ToList();
        // El ideal de sectores de la sesión; sin él el informe cae a la suma de los mejores tramos.
        var sectorIdealLapMs = SessionAnalysis.BuildSectorSummary(store, sessionId).IdealLapMs;
        return Compute(laps, corners, sectorIdealLapMs);
    }

    /// <param name="laps">Las vueltas de la sesión, en orden.</param>
    /// <param name="corners">Las curvas del circuito — sin ellas, tramos iguales.</param>
    /// <param name="sectorIdealLapMs">La suma de los sectores más rápidos.</param>
    public static SessionSkillReport Compute(
        IReadOnlyList<SkillLapInput> laps,
        IReadOnlyList<TrackCorner> corners,
        int? sectorIdealLapMs)
    {
        // A corner with no position cannot be placed on the distance scale, so it is dropped here
        // even when the caller has not filtered it.
        corners = corners.Where(c => c.At is not null).ToList();   // sin posición no hay desglose posible
        var timed = laps
            // Sin al menos dos frames, o en la vuelta de salida lanzada, no hay tramos comparables.
            .Where(l => l.Frames.Count >= 2 && !RollingStartLap.Is(l.GameLapNumber, l.Frames))
            .Select(l => new PreparedLap(l))
            .ToList();
        // This median covers every timed lap, slow ones included, so a few very slow laps raise
        // the 107 % limit for the rest.
        var median = Median(timed.Select(l => l.Input.LapTimeMs));
        foreach (var l in timed)
            l.Counted = (l.Input.OffTrackEvents ?? 0) == 0 && median is not null && l.Input.LapTimeMs <= median * SlowLapFactor;
        var counted = timed.Where(l => l.Counted).ToList();

        var segments = SegmentBounds(corners);
        var lapSegments = timed.Select(l => l.SegmentTimes(segments.Select(s => (s.From, s.To)).ToList())).ToList();
        var best = segments.Select((_, k) => lapSegments.Select(l => l[k]).Min()).ToList();
        var skillSegments = segments.Select((s, k) =>
        {
            var b = best[k];
            return new SkillSegment(k, s.Label, s.From, s.To,
                b,
                b is null ? null : Median(lapSegments.Select(l => l[k]).OfType<int>().Select(ms => ms - b.Value)));
        }).ToList();

        var countedMedian = Median(counted.Select(l => l.Input.LapTimeMs));
        var consistency = counted.Count >= MinLapsForPace
            ? Median(counted.Select(l => Math.Abs(l.Input.LapTimeMs - countedMedian!.Value))) : (int?)null;
        // The sum of best segments is only used when every segment has a best time and at least
        // one lap counts. A single segment with no time anywhere leaves it null.
        var sumOfBestSegments = best.All(b => b is not null) && counted.Count > 0 ? best.Sum(b => b!.Value) : (int?)null;
        // The session's sector ideal wins when present. The sum of best segments is used only as a
        // fallback.
        var idealLap = sectorIdealLapMs ?? sumOfBestSegments;

        var enoughForRates = timed.Count >= MinLapsForRates;
        // Event totals and rates stay null below three timed laps, so a short session shows
        // nothing rather than a noisy rate.
        var offTracks = enoughForRates ? timed.Sum(l => l.Input.OffTrackEvents ?? 0) : (int?)null;
        var slips = timed.Select(l => l.SlipEvents()).ToList();
        // A single lap without slip data makes both lockup and wheelspin totals null, so the
        // totals never mix laps with and without data.
        var lockups = enoughForRates && slips.All(s => s is not null) ? slips.Sum(s => s!.Count(e => e.Lockup)) : (int?)null;
        var wheelspins = enoughForRates && slips.All(s => s is not null) ? slips.Sum(s => s!.Count(e => !e.Lockup)) : (int?)null;

        var tcsTicks = 0;
        var sampled = 0;
        foreach (var l in timed)
            foreach (var e in l.Extras)
                if (e?.Flags is { } f)
                {
                    sampled++;
                    if ((f & FlagTcsActive) != 0) tcsTicks++;
                }
        // This is the share of frames with flags that had traction control active, not a share of
        // laps. For example, 45 of 600 sampled frames gives 7.5.
        var tcsPct = enoughForRates && sampled > 0 ? Math.Round(tcsTicks * 100.0 / sampled, 1) : (double?)null;

        return new SessionSkillReport(Version,
            LapsTimed: timed.Count, LapsCounted: counted.Count,
            MedianLapMs: countedMedian,
            ConsistencyMs: consistency,
            ConsistencyPct: consistency is null ? null : Math.Round((double)consistency * 100 / countedMedian!.Value, 2),
            IdealLapMs: idealLap,
            ExecutionGapMs: idealLap is null || consistency is null ? null : Math.Max(0, countedMedian!.Value - idealLap.Value),
            offTracks,
            offTracks is { } ot ? Per10(ot) : null,
            Lockups: lockups,
            LockupsPer10: lockups is { } lk ? Per10(lk) : null,
            Wheelspins: wheelspins,
            WheelspinPer10: wheelspins is { } ws ? Per10(ws) : null,
            TcsPct: tcsPct,
            BrakeSpreadM: counted.Count >= MinLapsForPace ? BrakeSpread(counted, corners) : null,
            Segments: skillSegments,
            Laps: timed.Select((l, j) => new SkillLapSegments(l.Input.LapId, l.Input.LapNumber, l.Counted, lapSegments[j])).ToList(),
            Advice: corners.Count > 0 && counted.Count >= MinLapsForRates
                ? Advise(timed.Zip(lapSegments, static (l, t) => (Lap: l, Segs: t)).Where(x => x.Lap.Counted).ToList(), corners, skillSegments)
                : new List<SkillAdvice>(),
            SetupKey: SetupKey(timed));

        // Eventos por cada diez vueltas cronometradas.
        double Per10(int events) => Math.Round(events * 10.0 / timed.Count, 1);
    }

    /// <summary>
    /// La huella del coche con el que se corrieron las vueltas: las relaciones de
    /// marcha. Se queda la más frecuente entre las vueltas.
    /// </summary>
    private static string? SetupKey(IReadOnlyList<PreparedLap> laps)
    {
        // Each lap contributes the gear ratios of its first frame that has extras. Zero ratios are
        // dropped, and the ratios are joined as "3.150/2.200/...". On a tie the stable sort keeps
        // the key seen first.
        return laps
            .Select(l => l.Extras.FirstOrDefault(e => e is not null)?.GearRatios)
            .Where(r => r is not null)
            .Select(r => string.Join("/", r!.Where(g => g > 0).Select(g => g.ToString("0.000", CultureInfo.InvariantCulture))))
            .GroupBy(k => k)
            .OrderByDescending(g => g.Count())
            .Select(g => g.Key)
            .FirstOrDefault();
    }

    /// <summary>
    /// Qué le dice el informe al piloto: por cada tramo con pérdida típica desde
    /// un umbral, una causa reconocible frente a su vuelta más rápida en ese tramo.
    /// </summary>
    private static List<SkillAdvice> Advise(
        IReadOnlyList<(PreparedLap Lap, IReadOnlyList<int?> Segs)> laps,
        IReadOnlyList<TrackCorner> corners, IReadOnlyList<SkillSegment> segments)
    {
        var lapInputs = laps.Select(l =>
        {
            var inputs = new CornerLapInputs[corners.Count];
            int? prev = null;
            for (var k = 0; k < corners.Count; k++)
            {
                // Each corner's search starts from the previous corner's full-throttle index, so
                // corners must be visited in order and inputs from one corner are not read again
                // for the next.
                inputs[k] = CornerInputs.For(l.Lap.Input.Frames, corners, k, prev);
                prev = inputs[k].FullThrottleIndex;
            }
            return inputs;
        }).ToList();
        var slips = laps.Select(l => l.Lap.SlipEvents()).ToList();
        var advice = new List<SkillAdvice>();
        foreach (var s in segments.Where(s => s.TypicalLossMs >= AdviceMinLossMs).OrderByDescending(s => s.TypicalLossMs))
        {
            var k = s.Index;
            // The reference is the counted lap with the fastest time in this segment. Every cause
            // below is measured against that lap.
            var fastest = Enumerable.Range(0, laps.Count).Where(j => laps[j].Segs[k] is not null)
                   .OrderBy(j => laps[j].Segs[k]).First();
            var here = lapInputs.Select(p => p[k]).ToList();

            // Shares are over the counted laps passed in. Advice is only built with at least three
            // of them, so the divisor is never zero.
            double ShareWhere(Func<int, bool> happened) => Enumerable.Range(0, laps.Count).Count(happened) / (double)laps.Count;
            // A lockup belongs to this segment when its peak frame falls in [From, To) as a
            // fraction of the lap's distance.
            var lockupShare = ShareWhere(j => slips[j] is { } sj && sj.Any(e => e.Lockup
                && laps[j].Lap.FractionAt(e.Peak) >= s.From && laps[j].Lap.FractionAt(e.Peak) < s.To));
            var wheelspinShare = ShareWhere(j =>
            {
                var lap = laps[j].Lap;
                // The exit window runs from the corner's apex to the frame at the segment's end.
                // Wheelspin or any frame with traction control active inside it marks the lap.
                var exitEnd = IndexAtDistance(lap.Input.Frames, lap.DistanceAt(s.To));
                if (slips[j] is { } sj && sj.Any(e => !e.Lockup && e.Peak >= here[j].ApexIndex && e.Peak <= exitEnd)) return true;
                for (var c = here[j].ApexIndex; c <= exitEnd; c++)
                    if (lap.Extras[c]?.Flags is { } f && (f & FlagTcsActive) != 0) return true;
                return false;
            });
            var brakes = here.Select(c => c.BrakeMetersBefore).Where(b => b is not null).Select(b => b!.Value).ToList();
            var brakeMeters = MedianOrNull(brakes);
            var minSpeed = MedianOrNull(here.Select(c => (double)c.MinSpeedKmh));
            var fullMeters = MedianOrNull(here.Where(c => c.FullThrottleMetersAfter is not null).Select(c => c.FullThrottleMetersAfter!.Value));

            (string Cause, double? MeasuredMeters) cause;
            // The causes are tried in this order and the first match wins. A segment with frequent
            // lockups is never reported as an early brake, for instance.
            if (lockupShare >= LockupShare) cause = ("lockup", Math.Round(lockupShare * 100));
            else if (brakeMeters - here[fastest].BrakeMetersBefore >= EarlyBrakeM) cause = ("early-brake", Math.Round(brakeMeters!.Value - here[fastest].BrakeMetersBefore!.Value));
            else if (minSpeed is not null && here[fastest].MinSpeedKmh - minSpeed >= SlowCornerKmh) cause = ("slow-corner", Math.Round(here[fastest].MinSpeedKmh - minSpeed.Value));
            else if (fullMeters is not null && fullMeters - here[fastest].FullThrottleMetersAfter >= LateThrottleM) cause = ("late-throttle", Math.Round(fullMeters.Value - here[fastest].FullThrottleMetersAfter!.Value));
            else if (wheelspinShare >= WheelspinShare) cause = ("wheelspin", Math.Round(wheelspinShare * 100));
            else if (brakes.Count >= 3 && brakes.Max() - brakes.Min() > IrregularBrakeRangeM) cause = ("irregular-braking", Math.Round(brakes.Max() - brakes.Min()));
            else cause = ("loss", null);

            advice.Add(new SkillAdvice(
                SegmentIndex: k, Corner: s.Label!, CornerName: corners[k].Name,
                Cause: cause.Cause, LossMs: s.TypicalLossMs!.Value, Amount: cause.MeasuredMeters));
        }
        return advice;
    }

    private static double? MedianOrNull(IEnumerable<double> values)
    {
        var sorted = values.OrderBy(v => v).ToList();
        return sorted.Count == 0 ? null : MedianOf(sorted);
    }

    /// <summary>Un tramo por curva, partido a mitad de camino entre curvas. Sin curvas, fracciones iguales.</summary>
    private static List<(string Label, double From, double To)> SegmentBounds(IReadOnlyList<TrackCorner> corners)
    {
        if (corners.Count == 0)
            return Enumerable.Range(0, EqualSegments).Select(k => ($"Tramo {k + 1}", k / (double)EqualSegments, (k + 1) / (double)EqualSegments)).ToList();
        var at = corners.Select(c => c.At!.Value).ToList();
        // Segment edges fall halfway between neighbouring corners. For corners at 0.2 and 0.4 the
        // edge is 0.3. The first segment starts at 0 and the last ends at 1, which assumes the
        // corners are ordered by position.
        return corners.Select((c, k) => ("T" + c.Number,
            k == 0 ? 0 : (at[k - 1] + at[k]) / 2,
            k == corners.Count - 1 ? 1 : (at[k] + at[k + 1]) / 2)).ToList();
    }

    /// <summary>La desviación típica del punto de frenada en las curvas con al menos cinco frenadas, mediana entre ellas.</summary>
    private static double? BrakeSpread(IReadOnlyList<PreparedLap> laps, IReadOnlyList<TrackCorner> corners)
    {
        if (corners.Count == 0) return null;
        var brakePoints = corners.Select(_ => new List<double>()).ToList();
        foreach (var l in laps)
        {
            int? prevExitEnd = null;
            for (var i = 0; i < corners.Count; i++)
            {
                // The chaining by full-throttle index matches the way corner inputs are chained in
                // Advise, so brake points agree between the two.
                var c = CornerInputs.For(l.Input.Frames, corners, i, prevExitEnd);
                prevExitEnd = c.FullThrottleIndex;
                if (c.BrakeMetersBefore is { } m) brakePoints[i].Add(m);
            }
        }
        // This is the population standard deviation, dividing by the count. Only corners with five
        // or more brake points take part.
        var spreads = brakePoints.Where(points => points.Count >= 5)
            .Select(points => { var mean = points.Average(); return Math.Sqrt(points.Sum(p => (p - mean) * (p - mean)) / points.Count); })
            .OrderBy(s => s).ToList();
        return spreads.Count == 0 ? null : Math.Round(MedianOf(spreads), 1);
    }

    /// <summary>Mediana: la media de las dos centrales en un número par de muestras.</summary>
    private static int? Median(IEnumerable<int> values)
    {
        var sorted = values.OrderBy(v => v).ToList();
        if (sorted.Count == 0) return null;
        var mid = sorted.Count / 2;
        // For an even count the two central values are averaged and rounded with banker's
        // rounding. The values 1000 and 1001 give 1000.5, which rounds to 1000.
        return sorted.Count % 2 == 1 ? sorted[mid] : (int)Math.Round((sorted[mid - 1] + sorted[mid]) / 2.0);
    }

    private static double MedianOf(IReadOnlyList<double> sorted)
    {
        var mid = sorted.Count / 2;
        return sorted.Count % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2;
    }

    /// <summary>El frame de una distancia — búsqueda binaria.</summary>
    internal static int IndexAtDistance(IReadOnlyList<FrameRecord> frames, double distance)
    {
        // This returns the last frame whose distance is at or below the target, clamped to the
        // first and last frames. Distances must not decrease along the lap.
        if (distance <= frames[0].DistanceMeters) return 0;
        var last = frames.Count - 1;
        if (distance >= frames[last].DistanceMeters) return last;
        int lo = 0, hi = last;
        while (hi - lo > 1)
        {
            var mid = (lo + hi) >> 1;
            if (frames[mid].DistanceMeters <= distance) lo = mid; else hi = mid;
        }
        return lo;
    }

    /// <summary>
    /// Una vuelta con sus extras deserializados una sola vez, para todo lo que
    /// se pregunte de ella.
    /// </summary>
    private sealed class PreparedLap(SkillLapInput input)
    {
        private IReadOnlyList<FrameExtraData?>? _extras;
        private long[]? _ticks;

        public SkillLapInput Input { get; } = input;
        /// <summary>Cuenta para la mediana de ritmo: sin off-track y a ≤107 % de la mediana.</summary>
        public bool Counted { get; set; }

        /// <summary>La fracción de la vuelta (0–1 por distancia acumulada) de un frame.</summary>
        public double FractionAt(int i)
        {
            var frames = Input.Frames;
            var span = frames[^1].DistanceMeters - frames[0].DistanceMeters;
            // A lap with no distance covered maps every frame to fraction 0.
            return span <= 0 ? 0 : (frames[i].DistanceMeters - frames[0].DistanceMeters) / span;
        }

        /// <summary>La distancia acumulada de una fracción de la vuelta — la inversa de <see cref="FractionAt"/>.</summary>
        public double DistanceAt(double fraction)
            => Input.Frames[0].DistanceMeters + fraction * (Input.Frames[^1].DistanceMeters - Input.Frames[0].DistanceMeters);

        /// <summary>
        /// Los extras de los frames ya deserializados — se leen UNA vez y sirven a
        /// todo lo que se pregunte de esa vuelta.
        /// </summary>
        public IReadOnlyList<FrameExtraData?> Extras => _extras ??= Input.Frames
            .Select(f => f.ExtraJson is null ? null : JsonSerializer.Deserialize<FrameExtraData>(f.ExtraJson, ExtraJsonOptions))
            .ToList();

        /// <summary>Los episodios de patinazo de la vuelta entera.</summary>
        public IReadOnlyList<SlipEvent> SlipEvents() => WheelSlip.Events(Input.Frames, Extras);

        /// <summary>El tiempo de vuelta en cada tramo (ms), por interpolación sobre la distancia.</summary>
        public IReadOnlyList<int?> SegmentTimes(IReadOnlyList<(double From, double To)> bounds)
        {
            var f = Input.Frames;
            // The ticks have game pauses removed so that paused time does not land in a segment.
            // They are cached for the lap.
            var tick = _ticks ??= GamePauses.Ticks(f);   // sin pausas del juego
            var d0 = f[0].DistanceMeters;
            var len = f[^1].DistanceMeters - d0;
            var ticks = tick[^1] - tick[0];
            // With no distance or no elapsed ticks every segment is null, and such a lap is
            // skipped when taking best times.
            if (len <= 0 || ticks <= 0) return bounds.Select(_ => (int?)null).ToList();

            double TimeAt(double fraction)
            {
                var d = d0 + fraction * len;
                var i = IndexAtDistance(f, d);
                var t = (double)(tick[i] - tick[0]);
                if (i + 1 < f.Count && f[i + 1].DistanceMeters > f[i].DistanceMeters)
                {
                    var r = (d - f[i].DistanceMeters) / (f[i + 1].DistanceMeters - f[i].DistanceMeters);
                    // Time is interpolated linearly between the two frames around the distance.
                    // Frames at the same distance get no interpolation.
                    t += Math.Clamp(r, 0, 1) * (tick[i + 1] - tick[i]);
                }
                // The tick fraction is scaled to the recorded lap time, so the segments add up to
                // roughly that lap time. For example, half the ticks on a 90000 ms lap is 45000
                // ms.
                return t / ticks * Input.LapTimeMs;
            }
            // Each segment is rounded on its own, so their sum can differ from the lap time by a
            // few ms.
            return bounds.Select(b => (int?)Math.Round(TimeAt(b.To) - TimeAt(b.From))).ToList();
        }
    }
}
