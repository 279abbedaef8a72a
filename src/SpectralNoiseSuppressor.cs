namespace GalriTro;

/// <summary>
/// Suppressor de zgomot spectral cu fereastra Hann si reconstructie overlap-add.
///
/// Algoritm:
///   1. Cadre de 1024 esantioane cu fereastra Hann, hop 512 (50% overlap)
///   2. FFT 1024 puncte → 513 bin-uri de frecventa
///   3. Estimare zgomot per bin cu tracking adaptiv:
///      - scade rapid spre nivelul curent (0.97/0.03)
///      - creste lent (0.999/0.001) doar cand nu e detectata voce
///   4. Gain Wiener decision-directed, limitat inferior de floor-ul profilului
///   5. Netezire in frecventa, IFFT + overlap-add
/// </summary>
public sealed class SpectralNoiseSuppressor
{
    // Latenta STFT overlap-add (hop = 512 esantioane = 32 ms @16 kHz).
    // Motorul adauga aceasta intirziere in fata drum-ului audio cand motorul
    // spectral e activ, ca transmisia sa ramana continua.
    public const int LatencySamples = 512;

    /// <summary>
    /// N must equal 2 × Hop: analysis joins the previous and current Hop blocks into one N-point
    /// frame.
    /// </summary>
    private const int N = 1024;       // dimensiune FFT
    private const int Hop = 512;      // hop 32 ms

    private readonly Fft _fft = new(N);

    // Filtru Hann
    private readonly double[] _win = new double[N];
    // Fereastra de sinteza (Hann)
    private readonly double[] _winSynth = new double[N];

    // Bufferele pentru overlap-add
    private readonly double[] _olaTail = new double[Hop];
    private readonly short[] _prev = new short[Hop];
    private readonly short[] _cur = new short[Hop];

    // Spectrum (complex)
    private readonly double[] _re = new double[N];
    private readonly double[] _im = new double[N];

    // Noise PSD estimation
    private readonly double[] _noise = new double[DftBins];
    /// <summary>
    /// Arrays indexed by bin hold DftBins = 513 entries, bins 0 through N/2 of a real-input FFT.
    /// </summary>
    private readonly double[] _psd = new double[DftBins];  // preallocated to avoid per-frame new
    private readonly double[] _gain = new double[DftBins];
    private readonly double[] _prevGain = new double[DftBins];
    private readonly double[] _olaOut = new double[Hop];
    private readonly double[] _smoothFreq = new double[DftBins];

    private const int DftBins = N / 2 + 1;

    /// <summary>
    /// Number of input samples collected in _cur; a block is analysed when it reaches Hop.
    /// </summary>
    private int _curFill;
    private double _speechProb;

    private readonly Level _level;

    // Normalizare OLA sample-by-sample (fereastra Hann^2 non-constanta la start/end)
    private readonly double[] _norm = new double[Hop];

    private readonly double _snrFloorDb;  // gain floor in dB
    private readonly double _ddAlpha;     // decay decision-directed (asimetric)
    private readonly double _speechOnDb;  // prag speech detect
    private readonly double _maxAtten;    // atenuare maxima
    private readonly double _absNoiseFloor; // floor minim pt noise PSD
    private double _noiseMax;             // urmareste maximul zgomotului estimat

    // DIAGNOSTIC
    private long _frames;
    private double _lastSnrDb;
    private double _avgGain = 1.0;

    // Buffer output acumulat: motorul proceseaza cadre de dimensiune variabila,
    // dar OLA-ul produce blocuri fixe de 512.
    private readonly short[] _pending = new short[N];
    /// <summary>
    /// Number of samples queued at the start of _pending for the next call; zero means output is
    /// written directly.
    /// </summary>
    private int _pendingPos;

    public SpectralNoiseSuppressor(Level level)
    {
        _level = level;
        // Profiluri de atenuare: floor-ul de gain (dB), viteza decision-directed,
        // pragul de detectie a vocii si atenuarea maxima.
        switch (level)
        {
            case Level.Off:
                _snrFloorDb = 0; _ddAlpha = 0; _speechOnDb = 0;
                _maxAtten = 1.0; _absNoiseFloor = 0;
                break;
            case Level.Light:
                _snrFloorDb = 6; _ddAlpha = 0.90; _speechOnDb = 8;
                // -0.3 in log10 is about 0.50 linear, so Light attenuates each bin by at most
                // about 6 dB.
                _maxAtten = Math.Pow(10, -0.3); _absNoiseFloor = 4;
                break;
            case Level.Aggressive:
                _snrFloorDb = 22; _ddAlpha = 0.98; _speechOnDb = 4;
                // Aggressive allows down to about 0.079, roughly 22 dB of attenuation.
                _maxAtten = Math.Pow(10, -1.1); _absNoiseFloor = 4;
                break;
            default: // Normal
                _snrFloorDb = 13; _ddAlpha = 0.94; _speechOnDb = 6;
                _maxAtten = Math.Pow(10, -0.65); _absNoiseFloor = 4;
                break;
        }

        // Ferestre Hann pentru analiza si sinteza
        for (int i = 0; i < N; i++)
        {
            // Periodic Hann (divides by N, not N-1), so windows shifted by Hop overlap evenly.
            _win[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / N);   // Hann for overlap-add
            _winSynth[i] = _win[i];                                  // Hann (NOT sqrt)
        }

        // Normalizare OLA: sum Hann^2 la offset hop (2-frame overlap)
        for (int i = 0; i < Hop; i++)
        {
            double w1 = _win[i];
            double w2 = _win[i + Hop];
            // The window is applied at both analysis and synthesis, so overlap-add yields Hann²
            // sums; dividing by this per sample restores unit gain.
            _norm[i] = w1 * w1 + w2 * w2;
            // Keeps the division from blowing up where both squared windows are near zero.
            if (_norm[i] < 1e-6) _norm[i] = 1e-6;
        }

        // Initial noise estimate = 1 (flat PSD)
        for (int i = 0; i < DftBins; i++) { _noise[i] = 1.0; _prevGain[i] = 1.0; }
    }

    public double SpeechProbability => _speechProb;
    public double LastSnrDb => _lastSnrDb;
    public double AverageGain => _avgGain;

    /// <summary>
    /// Level-derived settings and _noiseMax are kept; only streaming and tracking state returns to
    /// its start values.
    /// </summary>
    public void Reset()
    {
        // Reset buffered state — safe for cross-call reuse
        Array.Clear(_olaTail);
        Array.Clear(_prev);
        Array.Clear(_cur);
        Array.Clear(_pending);
        _pendingPos = 0;
        _curFill = 0;
        _speechProb = 0;
        _frames = 0;
        _lastSnrDb = 0;
        _avgGain = 1.0;
        for (int i = 0; i < DftBins; i++) { _noise[i] = 1.0; _prevGain[i] = 1.0; }
    }

    /// <summary>
    /// Emits exactly count samples per call, delayed by the block latency; the samples not yet
    /// available are zeros.
    /// </summary>
    public void Process(short[] input, int count, short[] output)
    {
        // Contract: input[0..count) si output[0..count) trebuie sa aiba cel putin
        // `count` elemente alocate.
        if (input.Length < count || output.Length < count)
            throw new ArgumentException(
                $"SpectralNoiseSuppressor: buffer prea mic pentru count={count} " +
                $"(input={input.Length}, output={output.Length}); " +
                $"trebuie cel putin {count} elemente.");
        // Queued output from earlier calls is drained first so sample order is kept.
        int outPos = Math.Min(_pendingPos, count);
        Array.Copy(_pending, 0, output, 0, outPos);
        _pendingPos -= outPos;
        Array.Copy(_pending, outPos, _pending, 0, _pendingPos);

        for (int i = 0; i < count; i++)
        {
            _cur[_curFill++] = input[i];
            if (_curFill == Hop)
            {
                AnalyzeBlock();

                // The limit is how much room remains in the caller's output.
                int fits = Math.Min(Hop, count - outPos);
                for (int j = 0; j < fits; j++)
                    output[outPos + j] = Saturate(_olaOut[j]);
                // The rest of the block is queued for the next call (fewer than Hop samples stay
                // queued between calls, so _pending never fills).
                for (int j = fits; j < Hop; j++)
                    _pending[_pendingPos++] = Saturate(_olaOut[j]);
                outPos += fits;
                // The current block becomes the first half of the next analysis frame.
                Array.Copy(_cur, 0, _prev, 0, Hop);
                _curFill = 0;
            }
        }
        // Umple restul cadrului cu zero daca OLA n-a produs destule esantioane
        // in apelul curent (latenta de analiza).
        for (int i = outPos; i < count; i++)
            output[i] = 0;
    }

    private static short Saturate(double v)
    {
        // Clipping at ±30000 rather than the short range leaves headroom after gain and
        // normalisation.
        return (short)(v > 30000 ? 30000 : v < -30000 ? -30000 : v);
    }

    private void AnalyzeBlock()
    {
        // Analiza cu fereastra Hann peste blocul anterior + cel curent,
        // gain Wiener aplicat per bin, sinteza Hann cu normalizare OLA.
        for (int i = 0; i < Hop; i++)
        {
            _re[i]        = _prev[i]  * _win[i];
            _re[Hop + i]  = _cur[i]   * _win[Hop + i];
        }
        Array.Clear(_im, 0, N);

        _fft.Forward(_re, _im);

        // Power spectrum
        for (int i = 0; i < DftBins; i++)
            _psd[i] = _re[i] * _re[i] + _im[i] * _im[i];

        // Cap per-bin la 10000× — noise PSD poate fi aproape 0,
        // iar SNR-ul poate exploda spuriu.
        const double NSDCap = 10000.0;
        double speechSnr = 0;
        // Bin 0 (DC) is left out of both the SNR average and the noise tracking.
        for (int i = 1; i < DftBins; i++)
            speechSnr += Math.Min(_psd[i] / (_noise[i] + 1e-30), NSDCap);
        speechSnr /= (DftBins - 1);

        double curSnrDb = 10 * Math.Log10(speechSnr + 1e-12);
        _lastSnrDb = curSnrDb;

        // VAD netezit, prag dat de profil (_speechOnDb)
        double rawProb = Math.Clamp((curSnrDb - _speechOnDb) / 6.0, 0, 1);
        // Exponential smoothing with weight 0.12 per frame, so one loud frame moves the
        // probability only a little.
        _speechProb = _speechProb * 0.88 + rawProb * 0.12;
        bool speechLikely = _speechProb > 0.5;
        _frames++;

        // Noise PSD tracking per-bin
        double curNoise = 0;
        for (int i = 1; i < DftBins; i++)
        {
            double v = _psd[i], n = _noise[i];
            // Noise falls quickly toward quieter frames but grows slowly and only when speech is
            // unlikely, so speech is not learnt as noise.
            if (v < n) n = n * 0.97 + v * 0.03;
            else if (!speechLikely) n = n * 0.999 + v * 0.001;  // fara voce → track slow
            _noise[i] = n;
            curNoise += n;
        }
        curNoise /= (DftBins - 1);
        // Set to 5% above the new mean; it never decreases, including across Reset.
        if (curNoise > _noiseMax) _noiseMax = curNoise * 1.05;  // creste RAPID, nu se micsoreaza

        // Noise PSD floor = max(floor absolut, 0.1 × noiseMax).
        double absMinNoise = Math.Max(_absNoiseFloor, _noiseMax * 0.10);
        for (int i = 1; i < DftBins; i++)
            if (_noise[i] < absMinNoise) _noise[i] = absMinNoise;

        double gainFloorLin = Math.Pow(10.0, -_snrFloorDb / 20.0);
        // The gain can never drop below the larger of the profile floor and _maxAtten; with
        // Normal, 10^(-13/20) ≈ 0.224 beats 0.224 from _maxAtten.
        if (gainFloorLin < _maxAtten) gainFloorLin = _maxAtten;

        // Decision-directed SNR + Ephraim-Malah clamp-uri
        double sumGain = 0;
        for (int i = 1; i < DftBins; i++)
        {
            double snr = _psd[i] / (_noise[i] + 1e-30);

            //   ξ = α × G_prev² × gamma + (1-α) × max(gamma-1, 0)
            //   gamma = psd / noise
            //   g = ξ / (1 + ξ)      → varianta Wiener per-frame
            double prevPsdEst = _prevGain[i] * _prevGain[i] * snr;
            // _ddAlpha weights last frame's cleaned estimate against the current raw excess SNR; a
            // high alpha gives smoother, less "musical" noise.
            double xi = _ddAlpha * prevPsdEst + (1.0 - _ddAlpha) * Math.Max(snr - 1.0, 0);
            double g = xi / (1.0 + xi);
            if (double.IsNaN(g) || double.IsInfinity(g)) g = gainFloorLin;
            if (g < gainFloorLin) g = gainFloorLin;
            if (g < _maxAtten) g = _maxAtten;
            if (g > 1.0) g = 1.0;

            // Smoothing asimetric: 45% la atac, minim 70% din gain-ul anterior la release.
            double gain;
            if (g > _prevGain[i]) gain = 0.45 * g + 0.55 * _prevGain[i];
            else { gain = g; if (gain < _prevGain[i] * 0.7) gain = _prevGain[i] * 0.7; }
            _prevGain[i] = gain;

            _gain[i] = gain;
            sumGain += gain;
        }

        _avgGain = sumGain / (DftBins - 1);

        // DC bin: forateaza la 1.0 (nici atenuare DC nici bloc spectral)
        _gain[0] = 1.0;
        // Bin 512 (Nyquist) copies bin 511 since it was skipped in the gain loop.
        _gain[512] = _gain[511];

        // Netezire in frecventa pe 3 bin-uri (0.25, 0.5, 0.25)
        _smoothFreq[0] = _gain[0];
        for (int i = 1; i < DftBins - 1; i++)
            _smoothFreq[i] = 0.25 * _gain[i - 1] + 0.50 * _gain[i] + 0.25 * _gain[i + 1];
        _smoothFreq[DftBins - 1] = _smoothFreq[DftBins - 2];
        Array.Copy(_smoothFreq, _gain, DftBins);
        _gain[0] = 1.0;  // forateza DC din smoothing

        // Apply gain (mirror low→high pentru interpretare DFT real-valued)
        for (int i = 0; i < N; i++)
        {
            // For i above N/2 the gain of bin N - i is used, keeping the spectrum
            // conjugate-symmetric so the inverse stays real.
            double g = _gain[i < DftBins ? i : N - i];
            _re[i] *= g;
            _im[i] *= g;
        }

        _fft.Inverse(_re, _im);

        // OLA output direct (Hann^2 per-sample normalizare)
        for (int i = 0; i < Hop; i++)
        {
            // The first half of this frame plus the saved second half of the previous one gives
            // Hop finished samples.
            _olaOut[i] = (_re[i] * _winSynth[i] + _olaTail[i]) / _norm[i];
            _olaTail[i] = _re[Hop + i] * _winSynth[Hop + i];
        }
    }

    public enum Level { Off = 0, Light = 1, Normal = 2, Aggressive = 3 }
}
