// Stand-in for the sound card behind NAudio.WinMM (winmm.dll does not exist on Linux/Mono):
// one virtual audio cable per process. Everything a WaveOutEvent plays is mixed, in real time,
// onto a 48 kHz mono timeline; every WaveInEvent records that timeline as a microphone would
// hear it (acoustic loss, plus a quiet noise floor), converted to the format it asked for.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace NAudio.Wave;

internal static class LoopbackCable
{
    public const int Rate = 48000;
    public const string ProductName = "Virtual audio cable";
    public const int DeviceCount = 1;

    /// <summary>What reaches the "microphone" from the "speaker": about -10 dB, as a real room path.</summary>
    public const float AcousticGain = 0.316f;
    /// <summary>Microphone self-noise, RMS about -60 dBFS.</summary>
    public const float NoiseRms = 0.001f;

    private const int RingSize = Rate * 8;
    private static readonly float[] _ring = new float[RingSize];
    // Absolute sample index + 1 held by each slot; a slot whose stamp differs is silence.
    private static readonly long[] _stamp = new long[RingSize];
    private static readonly object _lock = new();
    private static readonly Stopwatch _clock = Stopwatch.StartNew();

    /// <summary>Cable time in samples: the sample with this index is being heard now.</summary>
    public static long Now => (long)(_clock.Elapsed.TotalSeconds * Rate);

    public static void Mix(long pos, float[] samples, int count)
    {
        lock (_lock)
            for (int i = 0; i < count; i++)
            {
                long abs = pos + i;
                int slot = (int)(abs % RingSize);
                if (_stamp[slot] != abs + 1) { _stamp[slot] = abs + 1; _ring[slot] = samples[i]; }
                else _ring[slot] += samples[i];
            }
    }

    public static void Read(long pos, float[] dest, int count)
    {
        lock (_lock)
            for (int i = 0; i < count; i++)
            {
                long abs = pos + i;
                int slot = (int)(abs % RingSize);
                dest[i] = _stamp[slot] == abs + 1 ? _ring[slot] : 0f;
            }
    }

    public static void CheckDevice(int device, string function)
    {
        // -1 is WAVE_MAPPER (the default device).
        if (device < -1 || device >= DeviceCount) throw new MmException(MmResult.BadDeviceId, function);
    }
}

/// <summary>Streaming mono sample-rate converter: low-pass (when lowering the rate), then linear interpolation.</summary>
internal sealed class RateConverter
{
    private readonly double _step;
    private readonly Biquad[] _lowPass;
    private double _t = 1;   // position of the next output sample, in input samples from _prev
    private float _prev;

    public RateConverter(int inRate, int outRate)
    {
        _step = (double)inRate / outRate;
        // 4th-order Butterworth at 0.45 x the new rate keeps what the lower rate cannot hold from folding back.
        _lowPass = outRate < inRate
            ? new[] { new Biquad(inRate, 0.45 * outRate, 0.5412), new Biquad(inRate, 0.45 * outRate, 1.3066) }
            : Array.Empty<Biquad>();
    }

    public void Process(float[] input, int count, List<float> output)
    {
        foreach (var f in _lowPass) f.Run(input, count);
        for (; _t < count; _t += _step)
        {
            int i1 = (int)_t, i0 = i1 - 1;
            float a = i0 < 0 ? _prev : input[i0], b = input[i1];
            output.Add(a + (b - a) * (float)(_t - i1));
        }
        if (count > 0) { _t -= count; _prev = input[count - 1]; }
    }

    private sealed class Biquad
    {
        private readonly double _b0, _b1, _b2, _a1, _a2;
        private double _z1, _z2;

        public Biquad(double rate, double cutoff, double q)
        {
            double w = 2 * Math.PI * cutoff / rate, alpha = Math.Sin(w) / (2 * q), cos = Math.Cos(w), a0 = 1 + alpha;
            _b0 = (1 - cos) / 2 / a0; _b1 = (1 - cos) / a0; _b2 = _b0;
            _a1 = -2 * cos / a0; _a2 = (1 - alpha) / a0;
        }

        public void Run(float[] x, int count)
        {
            for (int i = 0; i < count; i++)
            {
                double y = _b0 * x[i] + _z1;
                _z1 = _b1 * x[i] - _a1 * y + _z2;
                _z2 = _b2 * x[i] - _a2 * y;
                x[i] = (float)y;
            }
        }
    }
}
