/*
 * Bit flags recorded per replay frame, stored in a byte, and the interpolated pose that
 * ReplayPlayback returns.
 */
using System;

namespace Game.Core.Replays;

[Flags]
public enum ReplayFlags : byte
{
    None = 0,
    Boost = 1 << 0,
    Wings = 1 << 1,
    Grounded = 1 << 2,
    Jump = 1 << 3,
    Overheated = 1 << 4
}

public struct ReplayPose
{
    public Game.Core.Tracks.Float3 Position;
    public Quat Rotation;
    public ReplayFlags Flags;
    public float Steer;
    public float Heat;
    public bool Ended;
}
