/*
 * Reconstructs a replay pose at any time by finding the recorded frames on either side of it and
 * interpolating between them. Frame times come from ReplayTiming. An estimated index is corrected
 * by walking until frame index is at or before timeMs and the next frame is after it. Past the
 * last frame the last pose is held with Ended set.
 */
using System;

namespace Game.Core.Replays;

public static class ReplayPlayback
{
    public static ReplayPose Sample(ReplayData replay, long timeMs)
    {
        var frames = replay.Frames;
        if (frames.Count == 0)
        {
            return new ReplayPose { Rotation = Quat.Identity, Ended = true };
        }
        int sampleHz = replay.Header.SampleHz;
        // Estimate only; rounding in frame times can leave it one off, which the loops below
        // correct.
        long raw = (long)Math.Floor(timeMs / 1000.0 * sampleHz);
        long index = Math.Max(0, Math.Min(frames.Count - 1, raw));
        while (index > 0 && ReplayTiming.TimeMsOfFrame(index, sampleHz) > timeMs)
        {
            index--;
        }
        while (index + 1 < frames.Count && ReplayTiming.TimeMsOfFrame(index + 1, sampleHz) <= timeMs)
        {
            index++;
        }
        var a = frames[(int)index];
        // At or before time zero, or on the last frame, the pose is that frame exactly; Ended is
        // set only for the last frame at a positive time.
        if (index + 1 >= frames.Count || timeMs <= 0)
        {
            return Pose(a, a, 0.0f, index + 1 >= frames.Count && timeMs > 0);
        }
        var b = frames[(int)index + 1];
        long at = ReplayTiming.TimeMsOfFrame(index, sampleHz);
        long bt = ReplayTiming.TimeMsOfFrame(index + 1, sampleHz);
        // Fraction of the way from frame a to frame b; a zero gap gives 0 instead of dividing by
        // zero.
        float t = bt > at ? (float)(timeMs - at) / (bt - at) : 0.0f;
        return Pose(a, b, Math.Max(0.0f, Math.Min(1.0f, t)), false);
    }

    private static ReplayPose Pose(ReplayFrame a, ReplayFrame b, float t, bool ended)
    {
        var pa = a.Position;
        var pb = b.Position;
        return new ReplayPose
        {
            Position = pa + (pb - pa) * t,
            Rotation = Quat.Nlerp(a.RotationQuat, b.RotationQuat, t),
            // Boolean flags take the next frame's value from the midpoint.
            Flags = t < 0.5f ? a.Flags : b.Flags,
            Steer = a.SteerValue + (b.SteerValue - a.SteerValue) * t,
            Heat = a.HeatValue + (b.HeatValue - a.HeatValue) * t,
            Ended = ended
        };
    }
}
