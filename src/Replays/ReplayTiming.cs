/*
 * Maps replay frame indexes to simulation steps, at 100 steps per second with halves rounded away
 * from zero, and then to milliseconds. At 30 Hz, frame 1 is step 3 (3.33) and frame 2 step 7
 * (6.67).
 */
using System;

namespace Game.Core.Replays;

public static class ReplayTiming
{
    public const int DefaultSampleHz = 30;

    public static int StepsPerSecond => 100;

    public static long StepOfFrame(long frame, int sampleHz)
    {
        return (long)Math.Round(frame * (double)StepsPerSecond / sampleHz, MidpointRounding.AwayFromZero);
    }

    public static long TimeMsOfFrame(long frame, int sampleHz)
    {
        return SimulationTime.StepsToMilliseconds(StepOfFrame(frame, sampleHz));
    }

    public static bool IsSampleStep(long step, int sampleHz, long nextFrame)
    {
        return step >= StepOfFrame(nextFrame, sampleHz);
    }
}
