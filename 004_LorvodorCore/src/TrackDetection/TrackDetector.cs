using Lorvodor.Core.Telemetry;

namespace Lorvodor.Core.TrackDetection;

/// <summary>
/// Identifies the circuit a session took place on. It uses the session's start-line crossing
/// and the session's bounding box.
///
/// A known track is a candidate when the crossing passes through its start line in the same
/// direction. Candidates are ranked by the Jaccard index (IoU) of the session bounds against
/// the track's bounds.
/// </summary>
public sealed class TrackDetector
{
	/// <summary>
	/// A best IoU at or above this is treated as a confident identification. Values are in 0..1,
	/// where 1 means identical boxes.
	/// </summary>
	public const double ConfidentMatchIoU = 0.96;

	private IReadOnlyList<KnownTrackBoundary> _knownTracks;

	private readonly object _addLock = new();

	public TrackDetector(IReadOnlyList<KnownTrackBoundary> knownTracks)
	{
		// Duplicates are removed only here. Tracks added later through the methods below are not
		// merged, so FindMatches keeps only the best IoU for each track id.
		_knownTracks = Deduplicate(knownTracks);
	}

	public static TrackDetector CreateWithEmbeddedData() =>
		new(KnownTrackBoundaryLoader.LoadEmbedded());

	/// <summary>
	/// Add a new track (for example a test or a newly discovered track) to the tracks which can be identified
	/// </summary>
	/// <param name="track"></param>
	public void AddCustomTrack(KnownTrackBoundary track)
	{
		// The list is replaced, never mutated, so FindMatches can enumerate a snapshot without
		// taking the lock.
		lock (_addLock)
			_knownTracks = [.. _knownTracks, track];
	}

	/// <summary>
	/// Removes the given previous tracks from those used for detection and adds the current ones in their place.
	/// </summary>
	/// <param name="previous"></param>
	/// <param name="current"></param>
	public void ReplaceCustomTracks(IEnumerable<KnownTrackBoundary> previous, IEnumerable<KnownTrackBoundary> current)
	{
		lock (_addLock)
		{
			// Remove drops only the first equal entry for each item in previous, so a repeated
			// track needs a repeated entry there.
			var copy = new List<KnownTrackBoundary>(_knownTracks);
			foreach (var item in previous)
				copy.Remove(item);
			copy.AddRange(current);
			_knownTracks = copy;
		}
	}

	/// <summary>
	/// Allows you to change a track id for a known track - useful when you think you've just created a new track, but it's actually just a
	/// variation on an existing track
	/// </summary>
	/// <param name="fromTrackId"></param>
	/// <param name="toTrackId"></param>
	public void ChangeTrackId(int fromTrackId, int toTrackId)
	{
		lock (_addLock)
		{
			_knownTracks = _knownTracks.Select(t =>
				t.TrackId != fromTrackId ? t : t with { TrackId = toTrackId }).ToList();
		}
	}

	// Tracks whose start lines face the same direction and begin within a few metres of each other
	// are grouped together. The lowest track id is kept from each group.
	private static IReadOnlyList<KnownTrackBoundary> Deduplicate(IReadOnlyList<KnownTrackBoundary> raw)
	{
		var count = raw.Count;
		// Union-find over indices. Each track starts as its own root.
		var parent = Enumerable.Range(0, count).ToArray();

		int FindRoot(int x)
		{
			while (parent[x] != x)
			{
				// Path halving: each node is pointed at its grandparent, which keeps later lookups
				// short.
				parent[x] = parent[parent[x]];
				x = parent[x];
			}
			return x;
		}

		for (var i = 0; i < count; i++)
		{
			for (var j = i + 1; j < count; j++)
			{
				if (raw[i].Direction != raw[j].Direction) continue;
				double dx = raw[i].P1X - raw[j].P1X;
				double dz = raw[i].P1Z - raw[j].P1Z;
				// Only the P1 ends are compared. Two start lines that share P1 but differ at P2
				// still merge.
				if (Math.Sqrt(dx * dx + dz * dz) < SameStartLineEpsilonMeters)
				{
					var rootI = FindRoot(i);
					var rootJ = FindRoot(j);
					if (rootI != rootJ)
						parent[rootI] = rootJ;
				}
			}
		}

		// If track ids tie, MinBy keeps the first track in input order.
		return raw.Select((track, index) => (Track: track, Root: FindRoot(index)))
			.GroupBy(x => x.Root)
			.Select(g => g.Select(x => x.Track).MinBy(t => t.TrackId)!)
			.ToList();
	}

	/// <summary>
	/// Returns the known tracks whose start line the crossing passes through in the same direction.
	/// They are ordered by how well the session bounds overlap each track's bounds. Only matches within
	/// <paramref name="tieTolerance"/> of the best are kept, up to <paramref name="maxMatches"/>.
	/// </summary>
	public IReadOnlyList<TrackMatch> FindMatches(Vector3 crossingStart, Vector3 crossingEnd,
		(float MinX, float MinZ, float MaxX, float MaxZ) sessionBounds, int maxMatches = 3, double tieTolerance = 0.02)
	{
		var box = BoundingBox.From(sessionBounds.MinX, sessionBounds.MinZ, sessionBounds.MaxX, sessionBounds.MaxZ);

		var matches = new List<TrackMatch>();
		foreach (var known in _knownTracks)
		{
			var (intersects, direction) = SegmentsIntersect(known.P1X, known.P1Z, known.P2X, known.P2Z,
				crossingStart.X, crossingStart.Z, crossingEnd.X, crossingEnd.Z);
			if (!intersects || direction != known.Direction) continue;
			var knownBox = BoundingBox.From(known.MinX, known.MinZ, known.MaxX, known.MaxZ);
			var iou = CalculateIoU(box, knownBox);

			// If duplicate definitions of the same track match, just take the best one
			var existing = matches.FindIndex(m => m.TrackId == known.TrackId);
			if (existing >= 0)
			{
				if (iou > matches[existing].IoU)
					matches[existing] = new TrackMatch(known.TrackId, iou);
			}
			else
			{
				matches.Add(new TrackMatch(known.TrackId, iou));
			}
		}
		if (matches.Count == 0) return matches;

		// The sort is descending, so the best match is first.
		matches.Sort((a, b) => b.IoU.CompareTo(a.IoU));
		var bestIoU = matches[0].IoU;
		return matches
			.Where(m => m.IoU >= bestIoU * (1.0 - tieTolerance))
			.Take(maxMatches)
			.ToList();
	}

	private static (bool Intersects, string Direction) SegmentsIntersect(
		float p0X, float p0Y, float p1X, float p1Y,
		float p2X, float p2Y, float p3X, float p3Y)
	{
		double s1X = p1X - p0X;
		double s1Y = p1Y - p0Y;
		double s2X = p3X - p2X;
		double s2Y = p3Y - p2Y;

		string direction;
		// The direction depends only on the crossing segment: X sign first, then Y. A crossing
		// with no length yields "??", which will not equal a stored direction unless one uses it.
		if (s2X > 0)
			direction = "PX";
		else if (s2X < 0)
			direction = "NX";
		else if (s2Y > 0)
			direction = "PY";
		else if (s2Y < 0)
			direction = "NY";
		else
			direction = "??";

		var denom = -s2X * s1Y + s1X * s2Y;
		// Parallel or collinear segments count as no intersection, even when they overlap.
		if (Math.Abs(denom) < 1e-9) return (false, direction); // Parallel segments

		double t1 = (-s1Y * (p0X - p2X) + s1X * (p0Y - p2Y)) / denom;
		double t2 = (s2X * (p0Y - p2Y) - s2Y * (p0X - p2X)) / denom;

		// Touching endpoints count, because both bounds are inclusive.
		return (t1 >= 0 && t1 <= 1 && t2 >= 0 && t2 <= 1, direction);
	}

	private readonly record struct BoundingBox(double MinX, double MinZ, double MaxX, double MaxZ)
	{
		public double Area => (MaxX - MinX) * (MaxZ - MinZ);

		public static BoundingBox From(float minX, float minZ, float maxX, float maxZ) =>
			new(Math.Min(minX, maxX), Math.Min(minZ, maxZ), Math.Max(minX, maxX), Math.Max(minZ, maxZ));
	}

	private static double CalculateIoU(BoundingBox a, BoundingBox b)
	{
		double interW = Math.Max(a.MinX, b.MinX);
		var interE = Math.Min(a.MaxX, b.MaxX);
		var interS = Math.Max(a.MinZ, b.MinZ);
		var interN = Math.Min(a.MaxZ, b.MaxZ);

		// Boxes that only touch along an edge pass this check and give an intersection of 0.
		if (interW > interE || interS > interN) return 0;

		var intersection = (interE - interW) * (interN - interS);
		var union = a.Area + b.Area - intersection;
		// Guards against dividing by zero when both boxes have no area.
		return union <= 0 ? 0 : intersection / union;
	}
	private const double SameStartLineEpsilonMeters = 5.0;
}
