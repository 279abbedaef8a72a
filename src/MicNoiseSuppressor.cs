/*
 * Cleans frames of 16-bit microphone samples and keeps state between Process calls, so frames must
 * arrive in order from one stream at the constructor's sample rate. The constructor maps a Level
 * to fixed thresholds, cutoffs and switches. Process filters each frame through the Biquad
 * cascade, tracks a noise floor, moves the gate and its fade, adjusts the gain and writes the
 * scaled, clipped samples. Reset returns the running state to its start values.
 */
namespace GalriTro;

/// <summary>
/// Curata semnalul microfonului inainte de transmisie, ca vocea sa treaca
/// iar zgomotul de fond, tastatura si mormaiala PC-ului sa NU treaca.
///
/// Trei filtre:
///  1) Filtru trece-banda: HP ~90 Hz (tai mormaiala motoarelor), LP ~7000 Hz
///     (tai sasaitul/tastele).
///  2) Poarta (noise gate) cu hysteresis: deschide cand vocea e clar peste
///     zgomotul de fond, ramane deschisa ~[hold], apoi se inchide. Pragul de
///     inchidere e mai jos decat cel de deschidere — asta evita clipirea.
///  3) AGC lent: ridica volumul vocii dupa varful netezit al semnalului,
///     doar cat timp poarta e deschisa.
///
/// <see cref="MicNoiseSuppressor.Level.Aggressive"/> e pentru birou zgomotos;
/// <see cref="MicNoiseSuppressor.Level.Light"/> pentru o camera linistita.
/// </summary>
public sealed class MicNoiseSuppressor
{
    public enum Level
    {
        Off,
        Light,
        Normal,
        Aggressive,
    }

    /// <summary>
    /// Field initializers run first, so the gate and AGC stay on for every level except Light,
    /// which turns both off and keeps only the filters; Normal and any undefined value take the
    /// default branch.
    /// </summary>
    public MicNoiseSuppressor(Level level, int sampleRate)
    {
        _enabled = level != Level.Off;
        _sampleRate = sampleRate;

        switch (level)
        {
            case Level.Off:
                _openRatio = 0;
                _closeRatio = 0;
                _floorAlpha = 0;
                _hpCut = 0;
                _lpCut = 0;
                break;

            case Level.Light:
                _gateEnabled = false;
                _agcEnabled = false;
                _openRatio = 2.0;
                _closeRatio = 1.25;
                _floorAlpha = 0.0006;
                _hpCut = 70;
                _lpCut = 7800;
                break;

            case Level.Aggressive:
                _openRatio = 5.5;
                _closeRatio = 2.2;
                _floorAlpha = 0.004;
                _hpCut = 160;
                _lpCut = 6000;
                break;

            default:
                _openRatio = 3.8;
                _closeRatio = 1.8;
                _floorAlpha = 0.0015;
                _hpCut = 90;
                _lpCut = 7000;
                break;
        }
    }

    private readonly double _openRatio;
    private readonly double _closeRatio;
    private readonly double _floorAlpha;
    private readonly double _hpCut;
    private readonly double _lpCut;
    private readonly bool _enabled;
    private readonly bool _gateEnabled = true;
    private readonly bool _agcEnabled = true;
    private readonly int _sampleRate;

    private Biquad _hp1, _hp2;
    private Biquad _lp1, _lp2;
    private bool _filtersReady;

    private double _rms;
    /// <summary>
    /// This is the start value: with Normal's ratios the first frame's thresholds are 120 × 3.8 =
    /// 456 to open and 120 × 1.8 = 216 to close.
    /// </summary>
    private double _noiseFloor = 120;
    private bool _gateOpen;

    private int _holdFrames;
    private const int HoldFrames = 15;
    private const int FadeFrames = 3;
    /// <summary>
    /// Gate envelope from 0 (muted) to 1, moved by a third per frame, so opening or closing takes
    /// FadeFrames frames.
    /// </summary>
    private double _fade;

    private double _gain = 1.0;
    private double _peakSmooth = 4000;

    public bool GateOpen => _gateOpen;
    public double NoiseFloor => _noiseFloor;
    public double LastRms => _rms;
    public double AppliedGain => _gain;

    private double[] _work = Array.Empty<double>();

    /// <summary>
    /// input and out16 must hold at least count samples, and echoAtten is multiplied into the final
    /// gain. Returns false when out16 was zeroed because the gate is shut, and true otherwise.
    /// </summary>
    public bool Process(short[] input, short[] out16, int count, double echoAtten, out double gainApplied)
    {
        if (_work.Length < count)
            _work = new double[count];

        if (!_enabled)
        {
            // BlockCopy counts bytes, hence count * 2; the RMS computed here is not smoothed.
            Buffer.BlockCopy(input, 0, out16, 0, count * 2);
            gainApplied = 1;
            _gateOpen = true;
            double raw = 0;
            for (var i = 0; i < count; i++)
                raw += (double)input[i] * input[i];
            _rms = Math.Sqrt(raw / count);
            return true;
        }

        // 1) filtru
        double eSum = 0, peak = 0;
        for (var i = 0; i < count; i++)
        {
            double x = input[i];
            if (_enabled)
            {
                // The filters are set up on first use and again after Reset, and setup also clears
                // their history.
                if (!_filtersReady)
                {
                    _hp1.InitHighPass(_hpCut, _sampleRate);
                    _hp2.InitHighPass(_hpCut, _sampleRate);
                    _lp1.InitLowPass(_lpCut, _sampleRate);
                    _lp2.InitLowPass(_lpCut, _sampleRate);
                    _filtersReady = true;
                }

                // Each side runs two identical sections for a steeper slope, with the high-pass
                // pair before the low-pass pair.
                x = _hp1.Step(x);
                x = _hp2.Step(x);
                x = _lp1.Step(x);
                x = _lp2.Step(x);
            }
            _work[i] = x;

            eSum += x * x;
            var ax = x < 0 ? -x : x;
            if (ax > peak) peak = ax;
        }

        var rms = Math.Sqrt(eSum / count);
        // Smoothed across frames at 60% old and 40% new, so a single click moves it less than
        // steady speech.
        _rms = _rms * 0.6 + rms * 0.4;

        // 2) noise floor (scade rapid, creste lent)
        var openTh = Math.Max(_noiseFloor * _openRatio, 60);
        var closeTh = Math.Max(_noiseFloor * _closeRatio, 40);
        // The floor falls four times faster than it rises: with Normal's alpha of 0.0015, a floor
        // of 120 and an RMS of 20 gives 120 − 100 × 0.006 = 119.4.
        if (_rms < _noiseFloor)
            _noiseFloor += (_rms - _noiseFloor) * _floorAlpha * 4;
        else
            _noiseFloor += (_rms - _noiseFloor) * _floorAlpha;

        if (_noiseFloor < 20) _noiseFloor = 20;

        // 3) poarta cu hold
        if (!_gateEnabled)
        {
            _gateOpen = true;
        }
        else if (_gateOpen)
        {
            // Hysteresis: a frame between the two thresholds leaves the gate in whichever state it
            // is already in.
            if (_rms < closeTh)
            {
                // Closing takes 16 quiet frames in a row: 15 to count the hold down, then one to
                // close.
                if (_holdFrames > 0) _holdFrames--;
                else _gateOpen = false;
            }
            else
            {
                _holdFrames = HoldFrames;
            }
        }
        else
        {
            if (_rms > openTh)
            {
                _gateOpen = true;
                _holdFrames = HoldFrames;
            }
        }

        // 4) fade la deschiderea / inchiderea portii
        if (_gateOpen)
        {
            if (_fade < 1.0) _fade = Math.Min(1, _fade + 1.0 / FadeFrames);
        }
        else
        {
            if (_fade > 0) _fade = Math.Max(0, _fade - 1.0 / FadeFrames);
        }

        // Muted frames still update _peakSmooth, with a faster 10% weight, so the AGC restarts
        // from a recent peak.
        if (_fade <= 0.001)
        {
            gainApplied = 0;
            Array.Clear(out16, 0, count);
            _peakSmooth = _peakSmooth * 0.9 + peak * 0.1;
            return false;
        }

        // 5) AGC lent + limita
        _peakSmooth = _peakSmooth * 0.95 + peak * 0.05;
        if (_gateOpen && _agcEnabled)
        {
            // Targets a smoothed peak of 5800: a peak of 4000 wants a gain of 1.45, and peaks
            // under 2000 want 2.9, which the clamp cuts to 2.
            var want = 5800.0 / Math.Max(2000, _peakSmooth);
            // The gain moves at most 0.04 per frame, so going from 1.0 to 1.45 takes 12 frames;
            // while the gate is shut, or in Light, the gain holds.
            _gain += Math.Clamp(want - _gain, -0.04, 0.04);
            _gain = Math.Clamp(_gain, 1.0, 2.0);
        }

        var g = _gain * _fade * echoAtten;
        gainApplied = g;

        for (var i = 0; i < count; i++)
        {
            var v = _work[i] * g;
            // Samples are clipped to ±30000 before the cast, inside the short range, so the cast
            // never wraps.
            if (v > 30000) v = 30000;
            else if (v < -30000) v = -30000;

            out16[i] = (short)v;
        }

        return true;
    }

    public void Reset()
    {
        _noiseFloor = 120;
        _rms = 0;
        _gateOpen = false;
        _holdFrames = 0;
        _fade = 0;
        _gain = 1.0;
        _peakSmooth = 4000;
        _filtersReady = false;
    }

    private struct Biquad
    {
        private double _b0, _b1, _b2, _a1, _a2;
        private double _x1, _x2, _y1, _y2;

        /// <summary>
        /// Second-order design with a Q of 0.7071; the coefficients are divided by a0 so Step needs
        /// no division, and each Init also clears the history.
        /// </summary>
        public void InitHighPass(double cutoffHz, double sampleRate)
        {
            var w = 2 * Math.PI * cutoffHz / sampleRate;
            var cos = Math.Cos(w);
            var alpha = Math.Sin(w) / (2 * 0.7071);
            var a0 = 1 + alpha;
            _b0 = (1 + cos) / 2 / a0;
            _b1 = -(1 + cos) / a0;
            _b2 = (1 + cos) / 2 / a0;
            _a1 = -2 * cos / a0;
            _a2 = (1 - alpha) / a0;
            _x1 = _x2 = _y1 = _y2 = 0;
        }

        public void InitLowPass(double cutoffHz, double sampleRate)
        {
            var w = 2 * Math.PI * cutoffHz / sampleRate;
            var cos = Math.Cos(w);
            var alpha = Math.Sin(w) / (2 * 0.7071);
            var a0 = 1 + alpha;
            _b0 = (1 - cos) / 2 / a0;
            _b1 = (1 - cos) / a0;
            _b2 = (1 - cos) / 2 / a0;
            _a1 = -2 * cos / a0;
            _a2 = (1 - alpha) / a0;
            _x1 = _x2 = _y1 = _y2 = 0;
        }

        public double Step(double x)
        {
            var y = _b0 * x + _b1 * _x1 + _b2 * _x2 - _a1 * _y1 - _a2 * _y2;
            _x2 = _x1;
            _x1 = x;
            _y2 = _y1;
            _y1 = y;
            return y;
        }
    }
}
