/*
 * Bundles one row's display text and icon, each with its color.
 */
namespace Lorvodor.Capture.App;

/// <summary>
/// As a positional record, two rows are equal when all eight values match.
/// </summary>
public sealed record LapRow(
    string Name,
    string Time,
    Color TimeColor,
    string Delta,
    Color DeltaColor,
    IconKind Icon,
    Color IconColor,
    string IconHint);
