/*
 * Writes a recorded run as a gzip-compressed binary blob and reads it back, packing each frame's
 * rotation into 32 bits. Encode writes a fixed field order: magic, format version, three
 * length-prefixed strings, sample rate, final time, counted checkpoint times, then counted frames.
 * Decode reads that same order and rejects bad magic, versions outside 1..CurrentFormatVersion,
 * non-positive sample rates and out-of-range counts. It turns stream and gzip errors into
 * ReplayFormatException.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Game.Core.Replays;

/// <summary>
/// Bits 30-31 hold the index of the dropped largest component. Three 10-bit fields at shifts 20, 10
/// and 0 hold the other components in X, Y, Z, W order.
/// </summary>
public static class QuaternionCompression
{
    private const int Bits = 10;
    private const int MaxValue = (1 << Bits) - 1;
    /// <summary>
    /// Steps is 1022 rather than 1023, which makes it even: a component of 0 maps to exactly 511
    /// and decodes back to exactly 0.
    /// </summary>
    private const int Steps = (1 << Bits) - 2;
    /// <summary>
    /// About 1/√2. In a unit quaternion every component except the largest has a magnitude of at
    /// most this, so -Range..Range covers all stored values.
    /// </summary>
    private const float Range = 0.70710678f;

    public static uint Pack(Quat q)
    {
        q = q.Normalized();
        var comp = new[] { q.X, q.Y, q.Z, q.W };

        var largest = 0;
        for (var i = 1; i < 4; i++)
            if (Math.Abs(comp[i]) > Math.Abs(comp[largest])) largest = i;

        // q and -q are the same rotation. Flipping makes the dropped component positive, which
        // matches Unpack rebuilding it as a non-negative square root.
        var sign = comp[largest] < 0 ? -1f : 1f;
        var packed = (uint)largest << 30;
        var shift = 20;
        for (var i = 0; i < 4; i++)
        {
            if (i == largest) continue;
            // Maps -Range..Range onto 0..1. For example, 0.3 becomes (0.3 + 0.7071) / 1.4142 ≈
            // 0.712, and 0.712 * 1022 rounds to 728.
            var mapped = (comp[i] * sign + Range) / (Range * 2f);
            var v = (uint)Math.Max(0, Math.Min(Steps, (int)Math.Round(mapped * Steps)));
            packed |= v << shift;
            shift -= Bits;
        }
        return packed;
    }

    public static Quat Unpack(uint packed)
    {
        var largest = (int)(packed >> 30 & 3);
        var comp = new float[4];
        var shift = 20;
        var known = 0f;
        for (var i = 0; i < 4; i++)
        {
            if (i == largest) continue;
            var v = packed >> shift & MaxValue;
            shift -= Bits;
            comp[i] = ((float)v / Steps) * 2f * Range - Range;
            known += comp[i] * comp[i];
        }
        // Clamped at 0 because rounding can push the sum of the three squares slightly above 1.
        comp[largest] = (float)Math.Sqrt(Math.Max(0, 1f - known));
        return new Quat(comp[0], comp[1], comp[2], comp[3]).Normalized();
    }
}

public class ReplayFormatException : Exception
{
    public ReplayFormatException(string message, Exception? inner = null) : base(message, inner) { }
}

public static class ReplayCodec
{
    public const int CurrentFormatVersion = 1;
    /// <summary>
    /// These bounds are checked before anything is read or allocated, so a corrupt count cannot
    /// drive a huge loop or list.
    /// </summary>
    private const int MaxFrames = 1_000_000;
    private const int MaxCheckpoints = 10_000;

    private static readonly byte[] Magic = { (byte)'N', (byte)'R', (byte)'R', (byte)'P' };

    public static byte[] Encode(ReplayData replay)
    {
        using var ms = new MemoryStream();
        // Both wrappers leave the memory stream open. Closing this block finishes the gzip data,
        // so ToArray must come after it.
        using (var gz = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true))
        using (var w = new BinaryWriter(gz, Encoding.UTF8, leaveOpen: true))
        {
            var h = replay.Header;
            w.Write(Magic);
            w.Write(CurrentFormatVersion);
            w.Write(h.TrackHash ?? "");
            w.Write(h.GameVersion ?? "");
            w.Write(h.CarId ?? "");
            w.Write(h.SampleHz);
            w.Write(h.FinalTimeMs);
            w.Write(h.CheckpointTimesMs.Count);
            foreach (var c in h.CheckpointTimesMs) w.Write(c);
            w.Write(replay.Frames.Count);
            // Each frame is 19 uncompressed bytes: three int positions, the packed rotation, then
            // flags, steer and heat as one byte each.
            foreach (var f in replay.Frames)
            {
                w.Write(f.PositionXmm);
                w.Write(f.PositionYmm);
                w.Write(f.PositionZmm);
                w.Write(f.Rotation);
                w.Write((byte)f.Flags);
                w.Write(f.Steer);
                w.Write(f.Heat);
            }
        }
        return ms.ToArray();
    }

    public static ReplayData Decode(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0) throw new ReplayFormatException("Replay file is empty.");
        try
        {
            using var ms = new MemoryStream(bytes);
            using var gz = new GZipStream(ms, CompressionMode.Decompress);
            using var r = new BinaryReader(gz, Encoding.UTF8);
            // On a truncated stream ReadBytes returns fewer bytes. The length check then rejects
            // the file before any out-of-range index.
            var magic = r.ReadBytes(Magic.Length);
            for (var i = 0; i < Magic.Length; i++)
                if (magic.Length != Magic.Length || magic[i] != Magic[i])
                    throw new ReplayFormatException("Not a replay file.");
            var version = r.ReadInt32();
            if (version > CurrentFormatVersion || version < 1)
                throw new ReplayFormatException($"Unsupported replay format {version}.");
            var replay = new ReplayData();
            var h = replay.Header;
            h.FormatVersion = version;
            h.TrackHash = r.ReadString();
            h.GameVersion = r.ReadString();
            h.CarId = r.ReadString();
            h.SampleHz = r.ReadInt32();
            if (h.SampleHz <= 0) throw new ReplayFormatException("Invalid sample rate.");
            h.FinalTimeMs = r.ReadInt64();
            var checkpoints = r.ReadInt32();
            if (checkpoints < 0 || checkpoints > MaxCheckpoints) throw new ReplayFormatException("Invalid checkpoint count.");
            for (var i = 0; i < checkpoints; i++) h.CheckpointTimesMs.Add(r.ReadInt64());
            var frameCount = r.ReadInt32();
            if (frameCount < 0 || frameCount > MaxFrames) throw new ReplayFormatException("Invalid frame count.");
            replay.Frames.Capacity = frameCount;
            for (var i = 0; i < frameCount; i++)
            {
                replay.Frames.Add(new ReplayFrame
                {
                    PositionXmm = r.ReadInt32(),
                    PositionYmm = r.ReadInt32(),
                    PositionZmm = r.ReadInt32(),
                    Rotation = r.ReadUInt32(),
                    Flags = (ReplayFlags)r.ReadByte(),
                    Steer = r.ReadSByte(),
                    Heat = r.ReadByte()
                });
            }
            return replay;
        }
        catch (ReplayFormatException) { throw; }
        catch (Exception ex) when (ex is IOException or InvalidDataException or EndOfStreamException)
        {
            throw new ReplayFormatException("Replay file is damaged: " + ex.Message, ex);
        }
    }
}
