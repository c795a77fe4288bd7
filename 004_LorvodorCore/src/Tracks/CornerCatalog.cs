namespace Lorvodor.Core.Tracks
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    public sealed class CornerCatalog
    {
        private const string ResourceName = "Lorvodor.Core.Tracks.gt7-corners.csv";

        private readonly Dictionary<int, IReadOnlyList<TrackCorner>> _byCourse;

        public CornerCatalog(Dictionary<int, IReadOnlyList<TrackCorner>> byCourse)
        {
            _byCourse = byCourse;
        }

        public IReadOnlyList<TrackCorner> Get(int courseId)
        {
            // An unknown course returns an empty list, never null.
            return _byCourse.TryGetValue(courseId, out var corners) ? corners : [];
        }

        public IEnumerable<int> CourseIds => _byCourse.Keys;

        public static CornerCatalog CreateWithEmbeddedData()
        {
            var assembly = Assembly.GetExecutingAssembly();
            using var stream = assembly.GetManifestResourceStream(ResourceName)
                               ?? throw new InvalidOperationException(
                                   $"Embedded resource '{ResourceName}' not found.");
            using var reader = new StreamReader(stream);
            return Parse(reader);
        }

        internal static CornerCatalog Parse(TextReader reader)
        {
            var lists = new Dictionary<int, List<TrackCorner>>();
            // The first line is always skipped. An empty reader yields an empty catalog.
            reader.ReadLine(); // header
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                // At most five fields, so commas inside the name stay part of the name.
                var f = line.Split(',', 5);
                // A non-numeric course id throws FormatException. A line with fewer than four
                // fields throws on indexing.
                var courseId = int.Parse(f[0], CultureInfo.InvariantCulture);
                var direction = f[2].Trim();
                var at = f[3].Trim();
                var name = f.Length > 4 ? f[4].Trim() : "";
                if (!lists.TryGetValue(courseId, out var list))
                    lists[courseId] = list = new List<TrackCorner>();
                // An empty name or direction is stored as null despite the non-nullable type. An
                // empty position is stored as null.
                list.Add(new TrackCorner(
                    f[1].Trim(),
                    name.Length == 0 ? null! : name,
                    direction.Length == 0 ? null! : direction,
                    at.Length == 0 ? null : double.Parse(at, CultureInfo.InvariantCulture)));
            }

            // Corners keep their file order within each course.
            return new CornerCatalog(lists.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<TrackCorner>)kv.Value));
        }
    }
}
