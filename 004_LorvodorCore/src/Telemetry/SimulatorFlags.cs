/*
 * Names simulator states as single bits of a 16-bit value, so several can be set at once and
 * combined with bitwise OR.
 */
namespace Lorvodor.Core.Telemetry;

[Flags]
public enum SimulatorFlags : short
{
    None = 0,
    CarOnTrack = 1 << 0,
    Paused = 1 << 1,
    LoadingOrProcessing = 1 << 2,
    InGear = 1 << 3,
    HasTurbo = 1 << 4,
    RevLimiterAlertActive = 1 << 5,
    HandbrakeActive = 1 << 6,
    LightsActive = 1 << 7,
    HighBeamActive = 1 << 8,
    LowBeamActive = 1 << 9,
    AsmActive = 1 << 10,
    TcsActive = 1 << 11,
}
