/*
 * Loads the car-maker catalogue from a CSV embedded in the assembly into KnownMaker records:
 * LoadEmbedded opens the manifest resource and hands a reader to Parse, which maps header names to
 * column positions and builds one record per non-blank line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace Lorvodor.Core.Cars;

//  The car makers (known-makers.csv), embedded beside known-cars.csv.
public sealed record KnownMaker(int Id, string Name, int CountryId);

public static class KnownMakerLoader
{
    const string ResourceName = "Lorvodor.Core.Cars.known-makers.csv";

    public static IReadOnlyList<KnownMaker> LoadEmbedded()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"Embedded resource '{ResourceName}' not found.");
        using var reader = new StreamReader(stream);
        return Parse(reader);
    }

    internal static List<KnownMaker> Parse(TextReader reader)
    {
        var makers = new List<KnownMaker>();
        var header = reader.ReadLine();
        // An input with no header line gives an empty list.
        if (header is null) return makers;

        var columns = header.Split(',');
        // Headers are trimmed and matched case-insensitively, so column order may change; a
        // repeated header name keeps its last position.
        var index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < columns.Length; i++)
            index[columns[i].Trim()] = i;

        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            // Plain comma split with no quoting, so a name containing a comma shifts later fields;
            // a missing ID, Name or Country column or a non-integer ID or Country throws.
            var fields = line.Split(',');
            makers.Add(new KnownMaker(
                Id: int.Parse(fields[index["ID"]], CultureInfo.InvariantCulture),
                Name: fields[index["Name"]].Trim(),
                CountryId: int.Parse(fields[index["Country"]], CultureInfo.InvariantCulture)));
        }
        return makers;
    }
}
