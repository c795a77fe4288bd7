using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace Lorvodor.Core.Cars;

//  The car catalogue — known-cars.csv (and its maker companion, known-makers.
//  csv), shipped as embedded resources.
//
//  The columns are ID / Maker / ShortName, the dimensions in millimetres
//  (length, width, height, and optionally wheelbase and front / rear track),
//  DimensionsFrom (the catalogue id the dimensions were measured from) and
//  Body ('' for cars without one).  A car missing any of length, width or
//  height carries no dimensions.
public sealed record KnownCar(int Id, string Name, int MakerId, CarDimensions? Dimensions = null, string? Body = null);

/// <summary>
/// Nullable fields stay null when the CSV cell is missing, empty, non-numeric or not above zero;
/// only length, width and height are required.
/// </summary>
public sealed record CarDimensions(
    int LengthMm, int WidthMm, int HeightMm,
    int? WheelbaseMm, int? TrackFrontMm, int? TrackRearMm,
    int? FromCarId);

public static class KnownCarLoader
{
    const string ResourceName = "Lorvodor.Core.Cars.known-cars.csv";

    //  Reads the embedded CSV.  Columns are matched by name, so the file can grow new columns
    //  without breaking the reader.
    public static IReadOnlyList<KnownCar> LoadEmbedded()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"Embedded resource '{ResourceName}' not found.");
        using var reader = new StreamReader(stream);
        return Parse(reader);
    }

    /// <summary>
    /// Returns an empty list when the reader has no header line. Lines are split on bare commas, so
    /// a quoted field holding a comma would shift every later column.
    /// </summary>
    public static List<KnownCar> Parse(TextReader reader)
    {
        var cars = new List<KnownCar>();
        var header = reader.ReadLine();
        if (header is null) return cars;

        var columns = header.Split(',');
        // Header names are trimmed and matched case-insensitively; a repeated column name keeps
        // the position of its last occurrence.
        var index = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < columns.Length; i++)
            index[columns[i].Trim()] = i;

        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            // Blank or whitespace-only lines are skipped rather than failing the parse.
            if (string.IsNullOrWhiteSpace(line)) continue;
            var fields = line.Split(',');

            // Values of zero or below count as absent, so a 0 placeholder in the file yields null,
            // not a zero dimension.
            int? Mm(string column)
            {
                if (!index.TryGetValue(column, out var pos) || pos >= fields.Length) return null;
                return int.TryParse(fields[pos], NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value > 0 ? value : null;
            }

            // Dimensions are built only when all three of length, width and height parse as
            // positive; for example a row with length 4200, width 1800 and an empty height gets no
            // dimensions at all.
            CarDimensions? dims = Mm("LengthMm") is { } length
                && Mm("WidthMm") is { } width
                && Mm("HeightMm") is { } height
                    ? new CarDimensions(length, width, height, Mm("WheelbaseMm"), Mm("TrackFrontMm"), Mm("TrackRearMm"), Mm("DimensionsFrom"))
                    : null;

            string? body = index.TryGetValue("Body", out var bpos) && bpos < fields.Length
                ? fields[bpos].Trim() is { Length: > 0 } b ? b : null
                : null;

            // ID, ShortName and Maker are required: a missing column throws KeyNotFoundException,
            // and a non-integer ID or Maker throws FormatException, failing the whole load.
            cars.Add(new KnownCar(
                Id: int.Parse(fields[index["ID"]], CultureInfo.InvariantCulture),
                Name: fields[index["ShortName"]].Trim(),
                MakerId: int.Parse(fields[index["Maker"]], CultureInfo.InvariantCulture),
                Dimensions: dims,
                Body: body));
        }
        return cars;
    }
}
