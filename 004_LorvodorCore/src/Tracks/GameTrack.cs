namespace Lorvodor.Core.Tracks
{
    /// <summary>
    /// Reverse and Oval are true only where the CSV field reads exactly 1.
    /// </summary>
    public sealed record GameTrack(
        int CourseId,
        string Region,
        string Circuit,
        string Layout,
        bool Reverse,
        bool Oval,
        int LengthMeters,
        int Corners,
        string Surface);
}
