/*
 * Converts counts of fixed 10 ms simulation steps to milliseconds and formats a millisecond count
 * as a signed minutes:seconds.thousandths string in invariant culture.
 */
using System.Globalization;

namespace Game.Core;

public static class SimulationTime
{
    public const int StepMilliseconds = 10;
    public const float FixedDeltaTime = StepMilliseconds / 1000f;

    public static long StepsToMilliseconds(long steps)
    {
        return steps * StepMilliseconds;
    }

    public static string FormatMilliseconds(long milliseconds)
    {
        var sign = milliseconds < 0 ? "-" : "";
        var absolute = System.Math.Abs(milliseconds);
        var minutes = absolute / 60000;
        var seconds = absolute / 1000 % 60;
        var thousandths = absolute % 1000;
        // For example, -83045 gives sign "-", 1 minute, 83 % 60 = 23 seconds and 45 thousandths,
        // so the result is "-1:23.045".
        return string.Format(CultureInfo.InvariantCulture, "{0}{1}:{2:00}.{3:000}", sign, minutes, seconds, thousandths);
    }
}
