/*
 * Tests replay recording, the gzip-based codec and playback. A raced recording must round-trip
 * through Encode and Decode with its frames and header intact. Playback is checked for
 * interpolation, the end state and flag switching. The decoder must reject corrupted header
 * fields, non-gzip input and truncated input. Quaternion packing must map q and -q to the same
 * value and come back within a small angle.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Game.Core.Racing;
using Game.Core.Replays;
using Game.Core.Tracks;
using Xunit;

namespace Game.Core.Tests;

public class ReplayTests
{
    /// <summary>
    /// Encode returns a gzip stream, so the tests decompress it, patch raw bytes and compress them
    /// again.
    /// </summary>
    private static byte[] Gzip(byte[] payload)
    {
        using var ms = new MemoryStream();
        // The inner block disposes the GZipStream, which writes the rest of the compressed data
        // before the array is taken.
        using (var gz = new GZipStream(ms, CompressionMode.Compress))
        {
            gz.Write(payload);
        }

        return ms.ToArray();
    }

    private static byte[] Gunzip(byte[] bytes)
    {
        using var gz = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress);
        using var ms = new MemoryStream();
        gz.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Frames are taken at the default rate, which the header check below shows is 30 Hz.
    /// </summary>
    private static ReplayRecording Recording() => new ReplayRecording("hash", "1.0", "car_1", ReplayTiming.DefaultSampleHz);

    [Fact]
    public void RecordedRaceSurvivesEncodingAndPlaysBack()
    {
        // No countdown, so recording starts at running step 0.
        var race = new RaceSession(1, 0);
        var recording = Recording();
        while (race.Phase == RacePhase.Running)
        {
            // Each step is recorded before stepping, covering steps 0 to 100. z is half the step
            // number.
            recording.Record(race.RaceSteps, new Float3(0, 0, race.RaceSteps * 0.5f), Quat.Identity,
                             ReplayFlags.Grounded, 0.5f, race.RaceSteps / 100f);
            if (race.RaceSteps == 50)
                race.PassCheckpoint(1);
            if (race.RaceSteps == 100)
                race.PassFinish();
            race.Step();
        }

        var replay = recording.Finish(race.FinalTimeMs.Value, race.SplitTimesMs);
        var decoded = ReplayCodec.Decode(ReplayCodec.Encode(replay));

        // 1000 ms at 30 Hz gives frames 0 through 30, which makes 31.
        Assert.Equal(31, decoded.Frames.Count);
        Assert.Equal(replay.Frames, decoded.Frames);
        Assert.Equal(("hash", "1.0", "car_1", 30, 1000L), (decoded.Header.TrackHash, decoded.Header.GameVersion,
                     decoded.Header.CarId, decoded.Header.SampleHz, decoded.Header.FinalTimeMs));
        // The checkpoint passed at step 50 is stored as 500 ms.
        Assert.Equal(new long[] { 500 }, decoded.Header.CheckpointTimesMs);

        // Frame 1 is at step 3 (30 ms, z 1.5) and frame 2 at step 7 (70 ms, z 3.5).
        var mid = ReplayPlayback.Sample(decoded, 50);
        // 50 ms lies midway between the two frames, so position is interpolated linearly to 2.5.
        Assert.Equal(2.5f, mid.Position.Z, 3);
        Assert.Equal(0.5f, mid.Steer, 2);
        Assert.False(mid.Ended);
        // Past the final time, playback holds the last frame (step 100, z 50) and reports Ended.
        var end = ReplayPlayback.Sample(decoded, 1001);
        Assert.Equal(50f, end.Position.Z, 3);
        Assert.True(end.Ended);
    }

    [Theory]
    [InlineData(0, 0x50524E58)]
    [InlineData(4, 2)]
    [InlineData(4, 0)]
    [InlineData(11, 0)]
    [InlineData(23, -1)]
    [InlineData(27, -1)]
    public void DecodeRejectsABadHeaderField(int offset, int value)
    {
        // An empty replay yields the smallest valid payload to corrupt.
        var payload = Gunzip(ReplayCodec.Encode(new ReplayData()));
        // Each case overwrites one little-endian 32-bit field at the given offset of the raw
        // payload with a value the decoder must refuse. The payload is then re-gzipped, so only
        // that field is wrong.
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(offset), value);

        Assert.Throws<ReplayFormatException>(() => ReplayCodec.Decode(Gzip(payload)));
    }

    [Fact]
    public void DecodeRejectsEmptyForeignAndTruncatedBytes()
    {
        var recording = Recording();
        recording.Record(100, new Float3(1, 2, 3), Quat.Identity, ReplayFlags.None, 0, 0);
        var bytes = ReplayCodec.Encode(recording.Finish(1000, new long[0]));

        // The three inputs are empty input, eight bytes that are not a gzip stream, and the first
        // half of a valid stream.
        Assert.Throws<ReplayFormatException>(() => ReplayCodec.Decode(new byte[0]));
        Assert.Throws<ReplayFormatException>(() => ReplayCodec.Decode(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }));
        Assert.Throws<ReplayFormatException>(() => ReplayCodec.Decode(bytes.Take(bytes.Length / 2).ToArray()));
    }

    [Theory]
    [InlineData(0.9f, 0.1f, -0.3f, 0.2f)]
    [InlineData(0.1f, -0.8f, 0.3f, 0.4f)]
    [InlineData(0.3f, 0.2f, 0.7f, -0.6f)]
    [InlineData(-0.2f, 0.1f, 0.1f, -0.95f)]
    public void QuaternionsPackWithinASmallAngle(float x, float y, float z, float w)
    {
        // Normalizing first means packing always sees a unit quaternion.
        var q = new Quat(x, y, z, w).Normalized();

        var packed = QuaternionCompression.Pack(q);

        // q and -q describe the same rotation and must pack to the same value.
        Assert.Equal(packed, QuaternionCompression.Pack(new Quat(-x, -y, -z, -w)));
        // The unpacked rotation may differ from q by an angle of at most 0.005.
        Assert.InRange(Quat.Angle(q, QuaternionCompression.Unpack(packed)), 0f, 0.005f);
    }

    [Fact]
    public void RecordingRepeatsTheStateOverSkippedFrames()
    {
        var recording = Recording();
        recording.Record(0, new Float3(0, 0, 0), Quat.Identity, ReplayFlags.None, 0, 0);
        recording.Record(10, new Float3(0, 0, 5), Quat.Identity, ReplayFlags.None, 0, 0);

        var frames = recording.Finish(100, new long[0]).Frames;

        // 100 ms at 30 Hz makes four frames. The frames between the two records carry the step-10
        // state (z 5) rather than an interpolated value.
        Assert.Equal(new[] { 0f, 5f, 5f, 5f }, frames.Select(f => f.Position.Z));
    }

    [Fact]
    public void PlaybackHoldsBeforeStartSwitchesFlagsAtMidpointAndEndsWhenEmpty()
    {
        var recording = Recording();
        recording.Record(0, new Float3(0, 0, 0), Quat.Identity, ReplayFlags.Grounded, 0, 0);
        recording.Record(3, new Float3(0, 0, 3), Quat.Identity, ReplayFlags.Boost, 0, 0);
        // The two records fall on frame 0 (0 ms) and frame 1 (30 ms).
        var replay = recording.Finish(30, new long[0]);

        var before = ReplayPlayback.Sample(replay, -10);
        // A time before the start holds the first frame and is not yet ended.
        Assert.Equal((0f, ReplayFlags.Grounded, false), (before.Position.Z, before.Flags, before.Ended));
        Assert.Equal(ReplayFlags.Grounded, ReplayPlayback.Sample(replay, 14).Flags);
        // Flags are not blended; they switch at the midpoint between frames, so 14 ms still gives
        // Grounded and 15 ms gives Boost.
        Assert.Equal(ReplayFlags.Boost, ReplayPlayback.Sample(replay, 15).Flags);

        var empty = ReplayPlayback.Sample(new ReplayData(), 100);
        // A replay without frames counts as ended and returns the identity rotation.
        Assert.True(empty.Ended);
        Assert.Equal(Quat.Identity, empty.Rotation);
    }
}
