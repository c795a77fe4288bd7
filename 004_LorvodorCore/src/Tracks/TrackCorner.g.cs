#nullable enable

namespace Lorvodor.Core.Tracks
{
    public sealed record TrackCorner(string Number, string Name, string Direction, double? At);
}
