namespace Lorvodor.Capture;

/// <summary>
/// The setup chosen before a recording starts — saved with the session so the site
/// can show an honest context for it. All three: comparing a nine-lap race-on-hards
/// run against an eighteen-lap leisurely-on-mediums run would be noise.
/// </summary>
public sealed record SessionSetup(
    string? Name = null,
    string? GameMode = null,
    string? TyreCompound = null);
