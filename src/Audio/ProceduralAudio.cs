/*
 * Synthesizes mono float sample buffers at a fixed rate entirely in code: engine and boost loops,
 * one-shot tones, note sequences, sweeps, a thump and an eight-bar music loop. Each generator
 * allocates its own array. Loops and music are rescaled in place by Normalize, Sequence is clipped
 * by Clamp, and the other one-shots keep their built-in gains. MusicLoop mixes notes, kicks and
 * hats into one buffer through helpers whose indexes wrap at the buffer end.
 */
using System;

namespace Game.Core.Audio;

public static class ProceduralAudio
{
    public const int SampleRate = 32000;
    private const double TwoPi = Math.PI * 2;

    /// <summary>
    /// Phase comes from n/frames, so exactly `cycles` fundamental periods fill the buffer; with the
    /// default 72, the half- and quarter-rate terms also finish 36 and 18 periods, so the end runs
    /// straight into the start.
    /// </summary>
    public static float[] EngineLoop(double seconds = 1.0, int cycles = 72)
    {
        int frames = (int)Math.Round(seconds * SampleRate);
        var samples = new float[frames];
        double[] gains = { 1.0, 0.55, 0.38, 0.22, 0.14, 0.09 };
        for (int n = 0; n < frames; n++)
        {
            double phase = (double)n / frames * TwoPi * cycles;
            double value = 0.5 * Math.Sin(phase * 0.5);
            for (int e = 0; e < gains.Length; e++)
            {
                value += gains[e] * Math.Sin(
                    phase * (e + 1) + (e == 0 ? 0.6 * Math.Sin(phase * 0.5) : 0.0));
            }
            value *= 0.85 + 0.15 * Math.Sin(phase * 0.25);
            samples[n] = (float)value;
        }
        return Normalize(samples, 0.8f);
    }

    public static float[] BoostLoop(double seconds = 1.5)
    {
        int frames = (int)Math.Round(seconds * SampleRate);
        // A tenth of a second (3,200 frames) of extra noise is generated past the loop and
        // crossfaded into its start.
        int over = SampleRate / 10;
        var raw = new float[frames + over];
        uint state = 12345;
        double brown = 0;
        for (int i = 0; i < raw.Length; i++)
        {
            state = state * 1664525 + 1013904223;
            // The top 24 bits divided by 2^24 give [0, 1), which is then mapped to [-1, 1).
            double white = (state >> 8) / 16777216.0 * 2 - 1;
            // One-pole low-pass: brown moves 12% of the way toward each white value, damping
            // highs; the ×3 below restores level before normalization.
            brown += (white - brown) * 0.12;
            raw[i] = (float)(brown * 3.0);
        }
        var samples = new float[frames];
        for (int i = 0; i < frames; i++)
        {
            samples[i] = raw[i];
        }
        // At i = 0, f = 0 and the sample is raw[frames], which directly follows the loop's last
        // sample, so wrapping is continuous; at i = 1,600 the mix is half and half.
        for (int i = 0; i < over; i++)
        {
            float f = i / (float)over;
            samples[i] = samples[i] * f + raw[frames + i] * (1 - f);
        }
        return Normalize(samples, 0.7f);
    }

    public static float[] Beep(
        double frequency, double seconds,
        double decayPerSecond = 6.0, double square = 0.0)
    {
        int frames = (int)Math.Round(seconds * SampleRate);
        var samples = new float[frames];
        // 32000 / 250 = 128 frames, a 4 ms linear attack; Math.Max keeps the divisor at least 1.
        int attack = Math.Max(1, SampleRate / 250);
        for (int n = 0; n < frames; n++)
        {
            double time = n / (double)SampleRate;
            double sine = Math.Sin(TwoPi * frequency * time);
            // square = 0 gives a pure sine and square = 1 a square wave of amplitude 0.6, so for
            // square in [0, 1] the voice stays within ±1.
            double voice = sine * (1 - square) + Math.Sign(sine) * square * 0.6;
            double envelope = Math.Exp(-decayPerSecond * time) * Math.Min(1.0, n / (double)attack);
            samples[n] = (float)(voice * envelope * 0.8);
        }
        return samples;
    }

    public static float[] Sequence(double[] frequencies, double noteSeconds, double decayPerSecond = 5.0)
    {
        // Each note starts noteSeconds after the last but rings 0.25 s longer, with a
        // quarter-second tail for the last one. Example: three 0.1 s notes give an output of 9,600
        // + 8,000 = 17,600 frames, and the last 11,200-frame tone, starting at 6,400, ends exactly
        // there.
        int perNote = (int)Math.Round(noteSeconds * SampleRate);
        int tail = SampleRate / 4;
        var output = new float[perNote * frequencies.Length + tail];
        for (int note = 0; note < frequencies.Length; note++)
        {
            var tone = Beep(frequencies[note], noteSeconds + 0.25, decayPerSecond, 0.0);
            for (int n = 0; n < tone.Length && note * perNote + n < output.Length; n++)
            {
                output[note * perNote + n] += tone[n];
            }
        }
        // Overlapping notes can sum beyond ±1, so samples are clipped rather than rescaled.
        return Clamp(output);
    }

    public static float[] Sweep(double fromHz, double toHz, double seconds)
    {
        int frames = (int)Math.Round(seconds * SampleRate);
        var samples = new float[frames];
        double phase = 0;
        for (int n = 0; n < frames; n++)
        {
            double x = n / (double)frames;
            // Phase accumulates from the current frequency each frame, so pitch glides linearly
            // from fromHz to toHz without jumps while amplitude falls linearly from 0.8 toward 0.
            phase += TwoPi * (fromHz + (toHz - fromHz) * x) / SampleRate;
            samples[n] = (float)(Math.Sin(phase) * (1 - x) * 0.8);
        }
        return samples;
    }

    public static float[] Thump(double seconds = 0.25)
    {
        int frames = (int)Math.Round(seconds * SampleRate);
        var samples = new float[frames];
        double phase = 0;
        for (int n = 0; n < frames; n++)
        {
            double time = n / (double)SampleRate;
            // Pitch drops from 148 Hz toward 38 Hz; the e^(-12t) amplitude is about 0.05 at the
            // default 0.25 s end.
            double frequency = 110 * Math.Exp(-14 * time) + 38;
            phase += TwoPi * frequency / SampleRate;
            samples[n] = (float)(Math.Sin(phase) * Math.Exp(-12 * time) * 0.95);
        }
        return samples;
    }

    // 8-bar loop at 120 BPM.
    public static float[] MusicLoop()
    {
        // The buffer holds 8 bars × 4 beats × 0.5 s = 16 s, that is 512,000 frames.
        double beat = 0.5;
        var output = new float[(int)Math.Round(8 * 4 * beat * SampleRate)];
        int[][] bars =
        {
            new[] { 45, 57, 60, 64 }, new[] { 41, 53, 57, 60 },
            new[] { 48, 55, 60, 64 }, new[] { 43, 55, 59, 62 },
            new[] { 45, 57, 60, 64 }, new[] { 41, 53, 57, 60 },
            new[] { 43, 55, 59, 62 }, new[] { 45, 57, 60, 64 }
        };
        // Chord indexes per sixteenth; all are 1 to 3, so the bass note at index 0 is never
        // plucked.
        int[] pluck = { 1, 2, 3, 2, 1, 2, 3, 2, 1, 2, 3, 2, 1, 3, 2, 3 };
        for (int bar = 0; bar < 8; bar++)
        {
            int[] chord = bars[bar];
            double barStart = bar * 4 * beat;

            for (int eighth = 0; eighth < 8; eighth++)
            {
                AddTone(
                    output, barStart + eighth * beat / 2.0, beat / 2.0 * 0.9,
                    MidiToHz(chord[0]), 0.34, 7.0, 0.6);
            }
            for (int sixteenth = 0; sixteenth < 16; sixteenth++)
            {
                AddTone(
                    output, barStart + sixteenth * beat / 4.0, beat / 4.0 * 1.6,
                    MidiToHz(chord[pluck[sixteenth]] + 12), 0.15, 9.0, 0.35);
            }
            for (int voice = 1; voice < chord.Length; voice++)
            {
                AddTone(output, barStart, 4 * beat, MidiToHz(chord[voice]), 0.05, 0.4, 0.0, 0.3);
            }
            for (int beatInBar = 0; beatInBar < 4; beatInBar++)
            {
                AddKick(output, barStart + beatInBar * beat, 0.42);
                // Seed bar × 8 + beatInBar differs for every hat, so each hit gets its own noise.
                AddHat(output, barStart + beatInBar * beat + beat / 2.0, 0.11, bar * 8 + beatInBar);
            }
        }
        return Normalize(output, 0.7f);
    }

    public static double MidiToHz(int note)
    {
        // Note 69 maps to 440 Hz and every 12 steps doubles, so 57 gives 220 Hz and 81 gives 880
        // Hz.
        return 440.0 * Math.Pow(2.0, (note - 69) / 12.0);
    }

    private static void AddTone(
        float[] buffer, double startSeconds, double lengthSeconds, double hz,
        double gain, double decay, double saw, double attack = 0.004)
    {
        int start = (int)Math.Round(startSeconds * SampleRate);
        int frames = (int)Math.Round(lengthSeconds * SampleRate);
        for (int n = 0; n < frames; n++)
        {
            // Notes add into the buffer so overlaps mix, and the index wraps, so a note running
            // past the end of bar 8 sounds at the start of bar 1.
            int index = (start + n) % buffer.Length;
            double time = n / (double)SampleRate;
            double phase = hz * time;
            double sine = Math.Sin(TwoPi * phase);
            // A sawtooth ranging from -1 to 1; saw sets how much of it is blended into the sine.
            double sawtooth = 2 * (phase - Math.Floor(phase + 0.5));
            double value = sine * (1 - saw) + sawtooth * saw;
            double envelope = Math.Exp(-decay * time) * Math.Min(1.0, time / attack);
            buffer[index] += (float)(value * envelope * gain);
        }
    }

    private static void AddKick(float[] buffer, double startSeconds, double gain)
    {
        int start = (int)Math.Round(startSeconds * SampleRate);
        int frames = (int)(0.22 * SampleRate);
        double phase = 0;
        for (int n = 0; n < frames; n++)
        {
            double time = n / (double)SampleRate;
            double frequency = 140 * Math.Exp(-22 * time) + 42;
            phase += TwoPi * frequency / SampleRate;
            double envelope = Math.Exp(-14 * time);
            buffer[(start + n) % buffer.Length] += (float)(Math.Sin(phase) * envelope * gain);
        }
    }

    private static void AddHat(float[] buffer, double startSeconds, double gain, int seed)
    {
        int start = (int)Math.Round(startSeconds * SampleRate);
        int frames = (int)(0.05 * SampleRate);
        uint state = (uint)(seed * 2654435761L + 1);
        double previous = 0;
        for (int n = 0; n < frames; n++)
        {
            state = state * 1664525 + 1013904223;
            double white = (state >> 8) / 16777216.0 * 2 - 1;
            double bright = white - previous;
            previous = white;
            double time = n / (double)SampleRate;
            buffer[(start + n) % buffer.Length] +=
                (float)(bright * Math.Exp(-60 * time) * gain);
        }
    }

    /// <summary>
    /// Scales in place so the largest absolute sample equals peak; e.g. a maximum of 2.5 with peak
    /// 0.8 gives scale 0.32. Empty or near-silent input (maximum ≤ 1e-6) is returned unchanged to
    /// avoid dividing by about zero.
    /// </summary>
    private static float[] Normalize(float[] samples, float peak)
    {
        float current = 0;
        foreach (float value in samples)
        {
            current = Math.Max(current, Math.Abs(value));
        }
        if (current <= 1e-6f)
        {
            return samples;
        }
        float scale = peak / current;
        for (int n = 0; n < samples.Length; n++)
        {
            samples[n] *= scale;
        }
        return samples;
    }

    private static float[] Clamp(float[] samples)
    {
        for (int n = 0; n < samples.Length; n++)
        {
            samples[n] = Math.Max(-1f, Math.Min(1f, samples[n]));
        }
        return samples;
    }
}
