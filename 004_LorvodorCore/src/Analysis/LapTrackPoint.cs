namespace Lorvodor.Core.Analysis;

/// <summary>One sample of a lap's track line: where it was (X,Z) and the session time it was logged at (PacketId).</summary>
public readonly record struct LapTrackPoint(int PacketId, double X, double Z);
