/*
 * Turns per-step race samples into replay frames at the header's sample rate, and fills in timing
 * at the end. Record emits one frame for each frame index whose step from ReplayTiming.StepOfFrame
 * is at or before raceStep. A single call may therefore add several frames with the same state, or
 * none.
 */
using System.Collections.Generic;
using Game.Core.Tracks;

namespace Game.Core.Replays;

/// <summary>
/// Converts fixed-step race time into fixed-rate replay frames.
/// </summary>
public class ReplayRecording
{
    private readonly ReplayData _replay = new();
    /// <summary>
    /// Index of the next frame to emit; it only grows.
    /// </summary>
    private long _nextFrame;

    public ReplayRecording(string trackHash, string gameVersion, string carId, int sampleHz = ReplayTiming.DefaultSampleHz)
    {
        _replay.Header.TrackHash = trackHash;
        _replay.Header.GameVersion = gameVersion;
        _replay.Header.CarId = carId;
        _replay.Header.SampleHz = sampleHz;
    }

    public int FrameCount => _replay.Frames.Count;

    public void Record(long raceStep, Float3 position, Quat rotation, ReplayFlags flags, float steer, float heat)
    {
        while (ReplayTiming.StepOfFrame(_nextFrame, _replay.Header.SampleHz) <= raceStep)
        {
            _replay.Frames.Add(ReplayFrame.From(position, rotation, flags, steer, heat));
            _nextFrame++;
        }
    }

    public ReplayData Finish(long finalTimeMs, IReadOnlyList<long> checkpointTimesMs)
    {
        _replay.Header.FinalTimeMs = finalTimeMs;
        _replay.Header.CheckpointTimesMs = new List<long>(checkpointTimesMs);
        return _replay;
    }
}
