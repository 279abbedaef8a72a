namespace GalriTro;

/// <summary>
/// Adaptive acoustic echo canceller.
///
/// Subtracts speaker playback from the microphone in volume AND time:
/// - A normalised LMS filter, 2048 taps = 128 ms at 16 kHz, adapts to the
///   speaker→microphone impulse response measured during the playback.
/// - Once calibrated, the weights are FROZEN when the error signal grows well
///   above the residual measured while only echo was present, so those
///   seconds are never misread as echo.
/// </summary>
public sealed class AcousticEchoCanceller
{
    /// <summary>
    /// The circular buffers _w and _far are both this long, and both loops in Process walk exactly
    /// Taps entries.
    /// </summary>
    public const int Taps = 2048;                      // 128 ms at 16 kHz

    // The mic is decimated to 16 kHz before the filter — echo lives in 0—2 kHz,
    // so this is lossless — cutting the filter cost by 3 and keeping us real-time.
    private const int Down = 3;
    /// <summary>
    /// _farPos is where the next decimated far-end sample goes. _decPhase counts 48 kHz samples
    /// within the current group of Down.
    /// </summary>
    private int _farPos, _decPhase;
    private double _d0, _d1, _d2;                      // mic decimator history
    private double _f0, _f1, _f2;                      // far-end decimator history
    private readonly double[] _w = new double[Taps];

    // Reference = the 48 kHz speech mix heard right now. A step for the mic
    // capture — which is asynchronous and may swing within 20 ms — but EXACT
    // for the satellite tunes, which are scheduled seconds deep.
    private readonly short[] _refQ = new short[8192];  // ~170 ms queue
    /// <summary>
    /// The queue is empty when head equals tail. Pushing more than the queue length ahead of
    /// Process wraps the tail past the head and drops the backlog with no error.
    /// </summary>
    private int _refHead, _refTail;
    private readonly double[] _far = new double[Taps]; // decimated far-end history
    /// <summary>
    /// The leak shrinks each weight by 1e-7 per update, so weights the far end no longer drives
    /// slowly decay toward zero.
    /// </summary>
    private double _mu, _leak = 1e-7;                  // NLMS step; weight leak stabilises
    private bool _calibrating = true;

    private double _erle;
    private bool _farActive, _freeze;
    private long _samples;
    private double _micPowSmooth, _errPowSmooth;
    private double _farRmsSm, _errRmsSm;
    /// <summary>
    /// This is a slow average of |err| taken only while adapting. At 0.002 per 16 kHz sample it
    /// settles over a few thousand samples.
    /// </summary>
    private double _residualRef;      // calibrated |err| when only echo is present

    public AcousticEchoCanceller(double mu = 0.10) => _mu = mu;

    /// <summary>Echo return loss enhancement, in dB — rough, for diagnostics.</summary>
    public double ErleDb => _erle;
    public bool FarEndActive => _farActive;
    public bool Adapting => !_freeze;
    public double FarRms => _farRmsSm;
    public double ErrRms => _errRmsSm;
    public double ResidualRef => _residualRef;
    public double WeightEnergy => Wsum();

    /// <summary>Queue speech reference at 48 kHz, the mic's rate, while it plays.</summary>
    public void PushReference(short[] samples, int count) => PushReference(samples, 0, count);

    /// <summary>Queue one reference sample (48 kHz) for a single-sample Process call.</summary>
    public void PushReference(short sample)
    {
        _refQ[_refTail] = sample;
        if (++_refTail == _refQ.Length) _refTail = 0;
    }

    /// <summary>
    /// No bounds check is made here. offset + count must lie within samples.
    /// </summary>
    public void PushReference(short[] samples, int offset, int count)
    {
        for (int i = 0; i < count; i++)
        {
            _refQ[_refTail] = samples[offset + i];
            if (++_refTail == _refQ.Length) _refTail = 0;
        }
    }

    /// <summary>Clear adapted weights and queued reference — e.g. after a channel switch.</summary>
    public void Reset()
    {
        Array.Clear(_w, 0, _w.Length);
        Array.Clear(_far, 0, _far.Length);
        _refHead = _refTail = 0;
        _d0 = _d1 = 0;               // decimator state — phase 0 is valid at any offset
        _decPhase = 0;               // the ramp in Process re-zeroes the `prev` output
        _erle = 0;
        _freeze = _farActive = false;
        _samples = 0;
        _micPowSmooth = _errPowSmooth = 0;
        _farRmsSm = _errRmsSm = _residualRef = 0;
        _calibrating = true;
        _prevErr = _curErr = 0;
    }

    /// <summary>
    /// Cancel echo from one block at 48 kHz, reading `offset..offset+count`.
    /// Writes the echo-free block into `output`.
    /// </summary>
    public void Process(short[] mic, int count, short[] output)
        => Process(mic, 0, count, output);

    /// <summary>
    /// The output needs the same indexing as mic, because output[offset + n] is written for every
    /// n.
    /// </summary>
    public void Process(short[] mic, int offset, int count, short[] output)
    {
        for (int n = 0; n < count; n++)
        {
            int g = offset + n;
            // Reference: pop one queued sample per mic sample, or silence when
            // the queue is empty.
            double f = 0;
            // One reference sample is consumed per 48 kHz mic sample, the rate it is pushed at.
            if (_refHead != _refTail) { f = _refQ[_refHead]; if (++_refHead == _refQ.Length) _refHead = 0; }

            // 3-tap box-filter decimate both signals to 16 kHz.
            _d2 = _d1; _d1 = _d0; _d0 = mic[g];
            _f2 = _f1; _f1 = _f0; _f0 = f;
            // Two of every three input samples only emit an interpolated value. With Down = 3
            // those are at t = 1/3 and t = 2/3 between the last two filter outputs.
            if (++_decPhase < Down) { double t = _decPhase / (double)Down; output[offset + n] = Sat(_prevErr + (_curErr - _prevErr) * t); continue; }
            _decPhase = 0;
            double d = (_d0 + _d1 + _d2) / Down;
            double f16 = (_f0 + _f1 + _f2) / Down;

            // Echo estimate: weights × decimated far-end history.
            double echo = 0, farHist = 0;
            int idx = _farPos;
            for (int t = 0; t < Taps; t++)
            {
                double x = _far[idx];
                echo += _w[t] * x;
                farHist += x * x;
                if (--idx < 0) idx = Taps - 1;
            }
            // err is the decimated mic minus the estimated echo. It is also the NLMS error signal.
            double err = d - echo;

            double farRms = Math.Sqrt(farHist / Taps);
            // The far end counts as active above 25 RMS in sample units over the full 2048-tap
            // history.
            _farActive = farRms > 25;
            _farRmsSm += (farRms - _farRmsSm) * 0.02;
            _errRmsSm += (Math.Abs(err) - _errRmsSm) * 0.02;
            double ratio = _errRmsSm / (_farRmsSm + 1e-9);
            _freeze = _farActive && ratio > 2.5;   // double-talk: hold weights

            // Also freeze if error starts growing relative to baseline — catches truly diverging state
            _freeze |= _farActive && !_calibrating && _residualRef > 1.0 && _errRmsSm > _residualRef * 3;

            if (_farActive && !_freeze)
            {
                // Dividing by the far-end history energy normalises the step. The 1e-6 keeps the
                // division finite when the history is all zeros.
                double scale = _mu / (farHist + 1e-6);
                idx = _farPos;
                for (int t = 0; t < Taps; t++)
                {
                    _w[t] = _w[t] * (1 - _leak) + scale * err * _far[idx];
                    if (--idx < 0) idx = Taps - 1;
                }
                _residualRef += (Math.Abs(err) - _residualRef) * 0.002;
            }

            // After calibration (1.5 s at 16 kHz), exit the calibrating mode permanently.
            if (_calibrating)
                _calibrating = _samples < 24000;

            _far[_farPos] = f16;
            if (++_farPos == Taps) _farPos = 0;
            _samples++;

            // The ERLE is updated every 512 decimated samples (32 ms). Each update blends 12 % of
            // the new estimate, clamped to 0..60 dB.
            if ((_samples & 511) == 0 && _farActive && _micPowSmooth > 1e-9)
            {
                double erle = 10 * Math.Log10(_micPowSmooth / (_errPowSmooth + 1e-9));
                _erle = _erle * 0.88 + Math.Clamp(erle, 0, 60) * 0.12;
            }
            _micPowSmooth = _micPowSmooth * 0.995 + d * d * 0.005;
            _errPowSmooth = _errPowSmooth * 0.995 + err * err * 0.005;

            // The next two 48 kHz samples ramp from the previous to the current
            // decimated error.
            _prevErr = _curErr;
            _curErr = err;
            output[offset + n] = Sat(err);
        }
    }
    private double _prevErr, _curErr;

    /// <summary>
    /// Output is clamped to ±30000 rather than the full short range, which leaves headroom below
    /// full scale.
    /// </summary>
    private static short Sat(double v) => (short)(v > 30000 ? 30000 : v < -30000 ? -30000 : v);


    private double Wsum()
    {
        double s = 0;
        for (int i = 0; i < Taps; i++) s += _w[i] * _w[i];
        return s;
    }
}
