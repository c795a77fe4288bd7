using System.Text.RegularExpressions;

namespace Lorvodor.Core.Recording;

/// <summary>Canonical names of the four game modes the app recognises.</summary>
public static partial class GameModes
{
    public const string TimeTrial = "Time Trial";
    public const string Race = "Carrera";
    public const string Sport = "Sport";
    public const string Lobby = "Sala en línea";

    public static readonly IReadOnlyList<(string Name, string Description)> All =
    [
        (TimeTrial, "Solo tu auto en pista: Time Trial, práctica o carrera personalizada sin rivales."),
        (Race, "Contra autos de la IA: Mundial, carrera personalizada."),
        (Sport, "Carreras en línea del modo Sport."),
        (Lobby, "Una sala en línea con amigos u otros jugadores.")
    ];

    /// <summary>A suggestion only: how many cars the race setup reported. More than one is treated as racing against AI,
    /// anything else as Time Trial.</summary>
    public static string Suggest(int preRaceNumCars) => preRaceNumCars > 1 ? Race : TimeTrial;

    /// <summary>Maps any historically-stored mode string (tolerating old labels like "Carrera (16 autos)") to a canonical name; unknown values pass through.</summary>
    public static string? Normalize(string? mode)
    {
        // Blank or whitespace-only input yields null rather than an empty string, so callers can
        // treat "no mode" uniformly; the trimmed value is what every later comparison and the
        // pass-through use.
        var trimmed = string.IsNullOrWhiteSpace(mode) ? null : mode.Trim();
        if (trimmed is null)
        {
            return null;
        }

        // Old time-trial labels are matched exactly (case-insensitive) before the regex, so they
        // never fall through as unknown pass-through strings.
        if (string.Equals(trimmed, "Time Trial / Solo", StringComparison.OrdinalIgnoreCase)
            || string.Equals(trimmed, "Contrarreloj", StringComparison.OrdinalIgnoreCase))
        {
            return TimeTrial;
        }

        if (LegacyRace().IsMatch(trimmed))
        {
            return Race;
        }

        // Known names come back in their canonical casing, e.g. "sport" becomes "Sport"; anything
        // unrecognised is returned trimmed but otherwise unchanged.
        return All.Select(m => m.Name).FirstOrDefault(n => string.Equals(n, trimmed, StringComparison.OrdinalIgnoreCase)) ?? trimmed;
    }

    /// <summary>
    /// Anchored at both ends, so "Carrera (16 autos)" matches but "Carrera (16 autos) extra" does
    /// not and passes through as is.
    /// </summary>
    [GeneratedRegex(@"^Carrera \(\d+ autos\)$", RegexOptions.IgnoreCase)]
    private static partial Regex LegacyRace();
}
