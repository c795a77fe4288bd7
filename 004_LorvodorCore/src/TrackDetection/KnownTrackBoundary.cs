/*
 * Loads track boundary rows from a CSV resource embedded in the assembly. LoadEmbedded opens the
 * resource stream and hands a reader to Parse. Parse maps header names to column positions, then
 * builds one KnownTrackBoundary per non-blank data line, splitting each line with SplitCsvLine.
 * Numbers are parsed with the invariant culture, and the file's Y columns fill the record's Z
 * fields.
 */
using System.Globalization;
using System.Reflection;

namespace Lorvodor.Core.TrackDetection;

/// <summary>
/// Parsed from known-tracks.csv. Coordinates are the game's trackX/trackZ.
/// </summary>
public sealed record KnownTrackBoundary(
    int TrackId,
    float P1X,
    float P1Z,
    float P2X,
    float P2Z,
    string Direction,
    float MinX,
    float MinZ,
    float MaxX,
    float MaxZ);

/// <summary>
/// Parses the embedded known-tracks.csv resource into boundaries.
/// Header: TRACK,P1X,P1Y,P2X,P2Y,DIRECTION,MINX,MINY,MAXX,MAXY — where Y is the game's
/// Z.
/// </summary>
public static class KnownTrackBoundaryLoader
{
    private const string ResourceName = "Lorvodor.Core.TrackDetection.known-tracks.csv";

    public static IReadOnlyList<KnownTrackBoundary> LoadEmbedded()
    {
        // GetManifestResourceStream returns null for an unknown name, so a missing resource throws
        // here instead of producing an empty list.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"Embedded resource '{ResourceName}' not found.");
        using var reader = new StreamReader(stream);
        return Parse(reader);
    }

    internal static List<KnownTrackBoundary> Parse(TextReader reader)
    {
        var result = new List<KnownTrackBoundary>();
        // Input with no lines at all returns an empty list without error.
        var header = reader.ReadLine();
        if (header is null)
        {
            return result;
        }

        var headerColumns = header.Split(',');
        // Names are trimmed and matched ignoring case. A repeated name keeps its last position,
        // and an absent required name makes the lookups below throw KeyNotFoundException.
        var indices = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < headerColumns.Length; i++)
        {
            indices[headerColumns[i].Trim()] = i;
        }

        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            // A row with too few fields throws IndexOutOfRangeException, and a non-numeric cell
            // throws FormatException, which stops the whole load.
            var columns = SplitCsvLine(line);
            result.Add(new KnownTrackBoundary(
                TrackId: int.Parse(columns[indices["TRACK"]], CultureInfo.InvariantCulture),
                P1X: float.Parse(columns[indices["P1X"]], CultureInfo.InvariantCulture),
                P1Z: float.Parse(columns[indices["P1Y"]], CultureInfo.InvariantCulture),
                P2X: float.Parse(columns[indices["P2X"]], CultureInfo.InvariantCulture),
                P2Z: float.Parse(columns[indices["P2Y"]], CultureInfo.InvariantCulture),
                Direction: columns[indices["DIRECTION"]].Trim('"'),
                MinX: float.Parse(columns[indices["MINX"]], CultureInfo.InvariantCulture),
                MinZ: float.Parse(columns[indices["MINY"]], CultureInfo.InvariantCulture),
                MaxX: float.Parse(columns[indices["MAXX"]], CultureInfo.InvariantCulture),
                MaxZ: float.Parse(columns[indices["MAXY"]], CultureInfo.InvariantCulture)));
        }

        return result;
    }

    private static string[] SplitCsvLine(string line)
    {
        var columns = new List<string>();
        var current = new System.Text.StringBuilder();
        var inQuotes = false;
        foreach (var c in line)
        {
            if (c == '"')
            {
                // Quote characters are never kept; they only toggle the state, so a comma between
                // quotes stays in the field. For example, 1,"a,b",2 gives the fields 1, a,b and 2.
                inQuotes = !inQuotes;
                continue;
            }

            if (c == ',' && !inQuotes)
            {
                columns.Add(current.ToString());
                current.Clear();
                continue;
            }

            current.Append(c);
        }

        // The last field is added after the loop, so a trailing comma yields a final empty field.
        columns.Add(current.ToString());
        return columns.ToArray();
    }
}
