/*
 * Immutable value records holding a three-axis float vector and one float per wheel.
 */
namespace Lorvodor.Core.Telemetry;

public readonly record struct Vector3(float X, float Y, float Z);
public readonly record struct WheelData(float FrontLeft, float FrontRight,
    float RearLeft, float RearRight);
