namespace Lorvodor.Core.Tracks
{
    public sealed record TrackCorner(string Number, string Name, string Direction, double? At)
    {
        /// <summary>
        /// The catalog's pit-straight row carries no turn direction: it marks the straight, not a corner.
        /// </summary>
        public bool PitStraight => string.IsNullOrEmpty(Direction);
    }
}
