namespace Lorvodor.Core.Tracks
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    public sealed record TrackRegion(string Id, string Name);

    public sealed class TrackCatalog
    {
        public IReadOnlyList<GameTrack> Tracks { get; }

        /// <summary>
        /// A null id, or one not in the catalog, gives null rather than throwing.
        /// </summary>
        public GameTrack? Get(int? courseId) =>
            courseId.HasValue && _byId.TryGetValue(courseId.Value, out var track) ? track : null;

        public static readonly IReadOnlyList<TrackRegion> Regions =
        [
            new TrackRegion("europe", "Europa"),
            new TrackRegion("america", "América"),
            new TrackRegion("asia-oceania", "Asia-Oceanía"),
        ];

        public TrackCatalog(IReadOnlyList<GameTrack> tracks)
        {
            Tracks = tracks;
            // ToDictionary throws ArgumentException on a repeated CourseId, so every course id in
            // the data must be unique.
            _byId = tracks.ToDictionary(t => t.CourseId);
        }

        /// <summary>
        /// An empty reader gives an empty list. Fields are split on every comma, so no value may
        /// contain one.
        /// </summary>
        internal static List<GameTrack> Parse(TextReader reader)
        {
            var result = new List<GameTrack>();
            var header = reader.ReadLine();
            if (header is null) return result;
            // Columns are found by header name, ignoring case and surrounding spaces, so their
            // order in the file may change. A repeated header name throws here.
            var cols = header.Split(',').Select((c, i) => (c.Trim(), i))
                .ToDictionary(x => x.Item1, x => x.Item2, StringComparer.OrdinalIgnoreCase);
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                // Blank lines, such as a trailing newline, are skipped rather than parsed.
                if (string.IsNullOrWhiteSpace(line)) continue;
                var f = line.Split(',');
                // A missing column throws KeyNotFoundException and a non-numeric field
                // FormatException. Only the text fields are trimmed; int.Parse's default style
                // already accepts surrounding whitespace.
                result.Add(new GameTrack(
                    CourseId: int.Parse(f[cols["COURSE_ID"]], CultureInfo.InvariantCulture),
                    Region: f[cols["REGION"]].Trim(),
                    Circuit: f[cols["CIRCUIT"]].Trim(),
                    Layout: f[cols["LAYOUT"]].Trim(),
                    Reverse: f[cols["REVERSE"]].Trim() == "1",
                    Oval: f[cols["OVAL"]].Trim() == "1",
                    LengthMeters: int.Parse(f[cols["LENGTH_M"]], CultureInfo.InvariantCulture),
                    Corners: int.Parse(f[cols["CORNERS"]], CultureInfo.InvariantCulture),
                    Surface: f[cols["SURFACE"]].Trim()));
            }

            return result;
        }

        private readonly Dictionary<int, GameTrack> _byId;

        public static TrackCatalog CreateWithEmbeddedData()
        {
            var assembly = Assembly.GetExecutingAssembly();
            // ResourceName must match the embedded CSV's manifest name. A missing resource fails
            // here with a clear message instead of a null stream later.
            using var stream = assembly.GetManifestResourceStream(ResourceName)
                               ?? throw new InvalidOperationException(
                                   $"Embedded resource '{ResourceName}' not found.");
            using var reader = new StreamReader(stream);
            return new TrackCatalog(Parse(reader));
        }

        private const string ResourceName = "Lorvodor.Core.Tracks.gt7-circuits.csv";
    }
}
