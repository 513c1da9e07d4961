/*
 * Checks the procedural audio generators. Their lengths in samples follow from SampleRate and the
 * requested durations. The tests also cover each generator's peak level, the MIDI-to-frequency
 * mapping, and that loops repeat identically and join without a click.
 */
using System;
using System.Linq;
using Game.Core.Audio;
using Xunit;

namespace Game.Core.Tests;

public class AudioTests
{
    private const int Rate = ProceduralAudio.SampleRate;

    /// <summary>
    /// The peak is the largest absolute sample value and shows the level each generator is scaled
    /// to.
    /// </summary>
    private static float Peak(float[] samples) => samples.Max(Math.Abs);

    [Fact]
    public void GeneratorsHaveTheirLengthsAndLevels()
    {
        var engine = ProceduralAudio.EngineLoop(0.5);
        var boost = ProceduralAudio.BoostLoop();
        var music = ProceduralAudio.MusicLoop();
        var notes = Enumerable.Repeat(ProceduralAudio.MidiToHz(72), 20).ToArray();
        var sequence = ProceduralAudio.Sequence(notes, 0.01);

        Assert.Equal(Rate / 2, engine.Length);
        Assert.Equal(Rate * 3 / 2, boost.Length);
        Assert.Equal(512000, music.Length);
        Assert.Equal(Rate / 4, ProceduralAudio.Beep(440, 0.25).Length);
        Assert.Equal(Rate, ProceduralAudio.Sweep(200, 800, 1).Length);
        Assert.Equal(Rate / 4, ProceduralAudio.Thump().Length);
        // Twenty notes of 320 samples each, followed by a tail of a quarter second.
        Assert.Equal(20 * 320 + Rate / 4, sequence.Length);

        Assert.Equal(0.8f, Peak(engine), 4);
        Assert.Equal(0.7f, Peak(boost), 4);
        Assert.Equal(0.7f, Peak(music), 4);
        Assert.Equal(1f, Peak(sequence));
        // MIDI note 69 maps to 440 Hz.
        Assert.Equal(440, ProceduralAudio.MidiToHz(69));
    }

    [Fact]
    public void LoopsWrapWithoutAClickAndBoostRepeats()
    {
        // Two separate calls yield identical samples, so the generator is deterministic.
        Assert.Equal(ProceduralAudio.BoostLoop(), ProceduralAudio.BoostLoop());

        foreach (var loop in new[] { ProceduralAudio.EngineLoop(), ProceduralAudio.BoostLoop(1.25), ProceduralAudio.MusicLoop() })
        {
            // The largest jump between neighbouring samples inside the loop.
            var largestStep = loop.Zip(loop.Skip(1), (a, b) => Math.Abs(b - a)).Max();
            // The jump from the last sample back to the first may be no larger than that, so
            // wrapping the loop adds no click.
            Assert.InRange(Math.Abs(loop[0] - loop[^1]), 0f, largestStep);
        }
    }
}
