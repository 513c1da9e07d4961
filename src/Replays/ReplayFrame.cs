/*
 * Defines a small quaternion type and the compact replay frame. The frame stores position in whole
 * millimetres, rotation packed by QuaternionCompression, and steer and heat as single bytes.
 * ReplayFrame.From quantises live values, and the computed properties turn them back into floats
 * with bounded loss. ReplayHeader and ReplayData are the in-memory form that ReplayCodec writes
 * and reads.
 */
using System;
using System.Collections.Generic;
using Game.Core.Tracks;

namespace Game.Core.Replays;

public readonly struct Quat
{
    public readonly float X, Y, Z, W;
    public static readonly Quat Identity = new(0, 0, 0, 1);

    public Quat(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }

    public float Dot(Quat o) => X * o.X + Y * o.Y + Z * o.Z + W * o.W;

    public Quat Normalized()
    {
        var l = (float)Math.Sqrt(X * X + Y * Y + Z * Z + W * W);
        // A near-zero quaternion has no direction, so Identity is returned instead of dividing by
        // almost zero.
        return l > 1e-8f ? new Quat(X / l, Y / l, Z / l, W / l) : Identity;
    }

    public static Quat Nlerp(Quat a, Quat b, float t)
    {
        // Negating b when the dot product is negative makes the blend take the shorter way between
        // the two orientations.
        if (a.Dot(b) < 0) b = new Quat(-b.X, -b.Y, -b.Z, -b.W);
        return new Quat(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t, a.W + (b.W - a.W) * t).Normalized();
    }

    /// <summary>Angle between two orientations in radians.</summary>
    public static float Angle(Quat a, Quat b)
    {
        // Abs treats q and -q as one orientation, and Min keeps rounding from pushing the Acos
        // argument above 1. A dot of 1 gives 0, and a dot of 0 gives π.
        var dot = Math.Min(1f, Math.Abs(a.Normalized().Dot(b.Normalized())));
        return (float)(2.0 * Math.Acos(dot));
    }
}

public struct ReplayFrame
{
    public int PositionXmm;
    public int PositionYmm;
    public int PositionZmm;
    public uint Rotation;
    public ReplayFlags Flags;
    /// <summary>-127..127 maps to -1..1.</summary>
    public sbyte Steer;
    /// <summary>0..255 maps to 0..1.</summary>
    public byte Heat;

    public const float MillimetersPerMeter = 1000f;

    /// <summary>
    /// Inputs are clamped first. For example, steer 0.5 gives Math.Round(63.5) = 64, since default
    /// rounding goes to the even neighbour, and a position of 1.5 m gives 1500 mm.
    /// </summary>
    public static ReplayFrame From(Float3 position, Quat rotation, ReplayFlags flags, float steer, float heat) => new()
    {
        PositionXmm = Quantize(position.X),
        PositionYmm = Quantize(position.Y),
        PositionZmm = Quantize(position.Z),
        Rotation = QuaternionCompression.Pack(rotation),
        Flags = flags,
        Steer = (sbyte)Math.Round(Math.Max(-1f, Math.Min(1f, steer)) * 127),
        Heat = (byte)Math.Round(Math.Max(0f, Math.Min(1f, heat)) * 255)
    };

    public Float3 Position => new(PositionXmm / MillimetersPerMeter, PositionYmm / MillimetersPerMeter, PositionZmm / MillimetersPerMeter);
    public Quat RotationQuat => QuaternionCompression.Unpack(Rotation);
    public float SteerValue => Steer / 127f;
    public float HeatValue => Heat / 255f;

    private static int Quantize(float meters) => (int)Math.Round(meters * MillimetersPerMeter);
}

public class ReplayHeader
{
    public int FormatVersion = ReplayCodec.CurrentFormatVersion;
    public string TrackHash = "";
    public string GameVersion = "";
    public string CarId = "";
    public int SampleHz = ReplayTiming.DefaultSampleHz;
    public long FinalTimeMs;
    public List<long> CheckpointTimesMs = new();
}

public class ReplayData
{
    public ReplayHeader Header = new();
    public List<ReplayFrame> Frames = new();
}
