namespace Lorvodor.Core.Recording;

/// <summary>Converts the game's lap counter into the sequential session lap number shown in the app.
/// A forward jump in the game's counter carries over into the session number; when the counter goes back or repeats,
/// numbering simply continues with the next lap instead of starting over.</summary>
public static class LapNumbering
{
    /// <summary>
    /// With no previous lap the game's number is used directly. Example: previous (3, 5), game lap
    /// 6 gives 8; game lap 2 or 3 gives 6.
    /// </summary>
    public static int SessionLapNumber((int GameLap, int SessionLap)? previous, int gameLapNumber)
    {
        if (previous is not var (previousGameLap, previousSessionLap))
        {
            return gameLapNumber;
        }

        // A repeated or lower game counter still advances by exactly one, so session numbers never
        // go backwards or repeat.
        return gameLapNumber > previousGameLap
            ? previousSessionLap + (gameLapNumber - previousGameLap)
            : previousSessionLap + 1;
    }
}
