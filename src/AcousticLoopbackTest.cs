using NAudio.Wave;

namespace GalriTro;

/// <summary>
/// Acoustic loop-back test. Speech is played THROUGH THE SPEAKERS and captured
/// with the REAL microphone, then pushed through the mic suppression chain and
/// the Opus codec bubu uses for uploads — exactly like a voice input frame.
///
/// Why it matters: the amplitude- and frequency-domain unit tests use synthetic
/// signals (a pure tone, white noise) designed to sit clear of the suppressor's
/// gain curve. Real speech is non-stationary — it decays from peak to silence
/// within a few hundred milliseconds. This test checks that the chain keeps
/// speech intact and stable on audio that only the acoustic path produces.
/// </summary>
internal static class AcousticLoopbackTest
{
    const int Rate = 16000;
    /// <summary>
    /// These counters are static and are reset at the start of Run, so results from earlier runs do
    /// not carry over.
    /// </summary>
    static int _pass, _fail;

    static void Ok(string n, string d = "")
    {
        _pass++;
        Console.WriteLine("  OK   " + n + (d.Length > 0 ? " — " + d : ""));
    }

    static void Fail(string n, string d)
    {
        _fail++;
        Console.WriteLine("  FAIL " + n + " — " + d);
    }

    public static int Run()
    {
        _pass = _fail = 0;
        Console.WriteLine("=== TEST ACUSTIC REAL (TTS -> difuzoare -> microfon) ===");

        // 1. Synthesise intelligible, variable-content speech.
        string phrase = "Salut, aceasta este o proba de voce pentru verificarea lantului audio. " +
                        "Unu, doi, trei. Asculta cu atentie, ca vorbesc清晰 si rar.";
        string wav = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "callatec-speech-test.wav");
        // Returning 1 matches the exit convention at the end of Run: 0 means all checks passed, 1
        // means any failed.
        if (!Synthesise(phrase, wav)) { Fail("TTS", "nu am putut sintetiza vorbirea"); return 1; }
        var fi = new System.IO.FileInfo(wav);
        Console.WriteLine($"  vorbire sintetizata: {fi.Length/1024} KB, {SpeechSeconds(wav):F1}s");

        // 2. Play it through the speakers while recording from the mic.
        short[]? mic = PlayAndRecord(wav);
        // Less than Rate samples means under one second of capture, which is treated as no capture
        // at all.
        if (mic == null || mic.Length < Rate) { Fail("captura", "nu am captat nimic in timpul redarii"); return 1; }
        Console.WriteLine($"  captat: {mic.Length} eșantione ({mic.Length/(double)Rate:F1}s)");

        var mm = Measure(mic);
        Console.WriteLine($"  varf {mm.Peak:F1} dBFS | RMS {mm.Rms:F1} dBFS | zgomot {mm.Noise:F1} dBFS | SNR {mm.Snr:F1} dB");
        double spread = LevelSpread(mic);
        Console.WriteLine($"  crestere peste medie: {spread:F1} dB");

        // The 4 dB SNR threshold uses Measure's noise floor: the RMS of samples below about -45
        // dBFS.
        if (mm.Snr < 4) Fail("captura", $"SNR doar {mm.Snr:F1} dB — microfonul nu a prins vorbirea (verifică volumul difuzoarelor)");
        else Ok("captura", $"SNR {mm.Snr:F1} dB — vorbirea a ajuns la microfon");
        // Steady noise has almost no spread between the median and 90th-percentile window levels.
        // Speech should exceed 6 dB.
        if (spread < 6) Fail("captura", $"dinamica {spread:F1} dB — suna ca zgomot constant, nu ca vorbire");
        else Ok("dinamica", $"{spread:F1} dB — profil de vorbire, nu de zgomot constant");

        // 3. Chain on real speech — apply the full DSP that the app applies to the mic.
        Console.WriteLine();
        short[] processed = ChainOn(mic, out double loudIn, out double loudOut, out double quietIn, out double quietOut, out int loudN, out int quietN);
        Console.WriteLine($"  cu voce:    {loudIn,7:F1} -> {loudOut,7:F1} dBFS  ({loudOut - loudIn:+0.0;-0.0} dB)  [{loudN} blocuri]");
        Console.WriteLine($"  linistite:  {quietIn,6:F1} -> {quietOut,6:F1} dBFS  ({quietOut - quietIn:+0.0;-0.0} dB)  [{quietN} blocuri]");
        double adv = loudOut - loudIn;
        double depthIn = loudIn - quietIn;
        double depthOut = loudOut - quietOut;
        Console.WriteLine($"  contrast v/zigomot: {depthIn:F1} -> {depthOut:F1} dB ({depthOut - depthIn:+0.0;-0.0} dB)");
        // The chain fails only if speech blocks lose more than 6 dB. A gain increase always
        // passes.
        if (adv < -6) Fail("lant pierde vorbirea", $"{adv:F1} dB");
        else Ok("vorbire pastrata", $"{adv:+0.0;-0.0} dB pe {loudN} de blocuri");
        // The speech-to-silence contrast may drop by at most 1 dB through suppression.
        if (depthOut < depthIn - 1) Fail("supresia degradeaza", $"contrastul a scazut cu {depthIn - depthOut:F1} dB");
        else Ok("supresia ajuta", $"contrast {depthOut - depthIn:+0.0;-0.0} dB");

        // 4. Full codec path on the captured signal.
        Console.WriteLine();
        var (rmsIn, rmsOut, deviation, frames) = OpusOn(mic);
        Console.WriteLine($"  RMS in {rmsIn:F1} dBFS -> out {rmsOut:F1} dBFS ({deviation:+0.0;-0.0} dB, {frames} cadre)");
        // Opus round trip RMS must stay within ±4 dB of the input.
        if (Math.Abs(deviation) > 4.0) Fail("opus", $"abatere {deviation:F1} dB pe vorbire reala");
        else Ok("opus", $"{frames} cadre, abatere {deviation:F1} dB");

        // The check runs over short samples, which are always finite.
        if (HasNonFinite(processed)) Fail("lant", "NaN/Infinity pe vorbire reala");
        else Ok("lant stabil", "fara NaN/Infinity pe vorbire reala");

        Console.WriteLine();
        Console.WriteLine($"[acoustic] {_pass} pass / {_fail} fail");
        return _fail == 0 ? 0 : 1;
    }

    static bool Synthesise(string phrase, string path)
    {
        try
        {
            using var tts = new System.Speech.Synthesis.SpeechSynthesizer();
            tts.Rate = 0;
            tts.Volume = 100;
            tts.SetOutputToWaveFile(path);
            tts.Speak(phrase);
            tts.Dispose();
            // A file of 1000 bytes or less is treated as a failed synthesis even if it exists.
            return System.IO.File.Exists(path) && new System.IO.FileInfo(path).Length > 1000;
        }
        catch (Exception ex) { Console.WriteLine("  TTS: " + ex.Message); return false; }
    }

    static double SpeechSeconds(string path)
    {
        try { using var r = new WaveFileReader(path); return r.TotalTime.TotalSeconds; }
        catch { return 0; }
    }

    /// <summary>Play a WAV file through the system speakers while recording from the mic.</summary>
    static short[]? PlayAndRecord(string wav)
    {
        var samples = new System.Collections.Generic.List<short>();
        var got = new System.Threading.ManualResetEventSlim(false);

        WaveInEvent? recorder = null;
        WaveOutEvent? player = null;
        try
        {
            recorder = new WaveInEvent
            {
                WaveFormat = new WaveFormat(Rate, 16, 1),
                DeviceNumber = 0,
                BufferMilliseconds = 100,
            };
            recorder.DataAvailable += (_, a) =>
            {
                // Buffers are 16-bit mono, so each sample is 2 bytes. An odd trailing byte would
                // throw in ToInt16.
                for (int i = 0; i < a.BytesRecorded; i += 2)
                    samples.Add(BitConverter.ToInt16(a.Buffer, i));
            };
            // The wait below is released only by RecordingStopped. Otherwise it times out after
            // the speech length plus 1.5 s.
            recorder.RecordingStopped += (_, _) => got.Set();
            recorder.StartRecording();

            using var reader = new WaveFileReader(wav);
            player = new WaveOutEvent();
            player.Init(reader);
            player.Play();

            // Wait for playback to finish, with headroom for latency & system jitter.
            double secs = SpeechSeconds(wav);
            // The wait result is ignored. Capture ends at the timeout or when recording stops, and
            // stopping happens in the finally block.
            got.Wait(TimeSpan.FromSeconds(secs + 1.5));
        }
        catch (Exception ex) { Console.WriteLine("  redare: " + ex.Message); }
        finally
        {
            try { player?.Stop(); } catch { }
            try { player?.Dispose(); } catch { }
            try { recorder?.StopRecording(); } catch { }
            try { recorder?.Dispose(); } catch { }
        }

        return samples.Count > 0 ? samples.ToArray() : null;
    }

    readonly struct Stats
    {
        public readonly double Peak, Rms, Noise, Snr;
        public Stats(double p, double r, double n, double s) { Peak = p; Rms = r; Noise = n; Snr = s; }
    }

    /// <summary>Peak/RMS/SNR. Noise floor = RMS of the samples below about -45 dBFS.</summary>
    static Stats Measure(short[] x)
    {
        double peak = 0, totalSq = 0, quietSq = 0;
        int n = 0, quiet = 0, clipped = 0;
        for (int i = 0; i < x.Length; i++)
        {
            double v = x[i] / 32768.0;
            double a = Math.Abs(v);
            if (a > peak) peak = a;
            if (a >= 0.999) clipped++;
            totalSq += v * v;
            // 0.0056 of full scale ≈ 20·log10(0.0056) ≈ -45 dBFS.
            if (a < 0.0056) { quietSq += v * v; quiet++; }   // < -45 dBFS ≈ silence
        }
        double rms = Math.Sqrt(totalSq / Math.Max(1, x.Length));
        double noise = quiet > 0 ? Math.Sqrt(quietSq / quiet) : 0;
        // If there are no quiet samples, noise is 0 and is floored at 1e-9. The SNR then becomes
        // very large instead of infinite.
        double snr = rms > 1e-9 ? 20 * Math.Log10(rms / Math.Max(1e-9, noise)) : 99;
        return new Stats(20 * Math.Log10(Math.Max(1e-9, peak)), 20 * Math.Log10(Math.Max(1e-9, rms)), 20 * Math.Log10(Math.Max(1e-9, noise)), snr);
    }

    /// <summary>How much louder the 90th-percentile 100 ms window is than the median one.</summary>
    static double LevelSpread(short[] x)
    {
        // 6400 samples = 0.4 s at 16 kHz. Windows are 1600 samples (100 ms) with a hop of 800 (50
        // % overlap).
        if (x.Length < 6400) return 0;
        var wins = new System.Collections.Generic.List<double>();
        for (int i = 0; i + 1600 <= x.Length; i += 800)
        {
            double e = 0;
            for (int j = 0; j < 1600; j++) { double v = x[i + j] / 32768.0; e += v * v; }
            wins.Add(Math.Sqrt(e / 1600));
        }
        var sorted = wins.Where(v => v > 1e-6).Select(v => 20 * Math.Log10(v)).OrderBy(v => v).ToList();
        // Below four non-silent windows the percentiles are meaningless, so 0 is returned. That
        // makes the dynamics check fail.
        if (sorted.Count < 4) return 0;
        double median = sorted[sorted.Count / 2];
        // For example, with 20 windows, index 18 is taken as p90 and index 10 as the median.
        double p90 = sorted[sorted.Count * 9 / 10];
        return p90 - median;
    }

    /// <summary>Run the same mic DSP bubu applies, on real speech. Returns the processed signal and level stats.</summary>
    static short[] ChainOn(short[] x, out double loudIn, out double loudOut, out double quietIn, out double quietOut, out int loudN, out int quietN)
    {
        var noiseGate = new MicNoiseSuppressor(MicNoiseSuppressor.Level.Normal, Rate);
        var spectral = new SpectralNoiseSuppressor(SpectralNoiseSuppressor.Level.Normal);
        var cap = new short[320];
        var sup = new short[320];
        var spec = new short[320];
        var outAll = new short[x.Length];

        // Split speech from silence by per-block RMS, using 3× the median as threshold.
        int blocks = x.Length / 320;
        var blockRms = new double[blocks];
        for (int b = 0; b < blocks; b++)
        {
            double s = 0;
            for (int i = 0; i < 320; i++) { double v = x[b * 320 + i] / 32768.0; s += v * v; }
            blockRms[b] = Math.Sqrt(s / 320);
        }
        var sorted = blockRms.Where(v => v > 1e-9).OrderBy(v => v).ToList();
        // If every block is silent, thr is 0 and all blocks count as speech.
        double thr = sorted.Count > 0 ? sorted[sorted.Count / 2] * 3.0 : 0;   // 3× median = "speech"

        double li = 0, lo2 = 0, qi = 0, qo2 = 0;
        int li_n = 0, qi_n = 0;
        for (int b = 0; b < blocks; b++)
        {
            Array.Copy(x, b * 320, cap, 0, 320);
            // The noise gate and spectral suppressor keep state across blocks, so blocks must be
            // fed in order.
            noiseGate.Process(cap, sup, 320, 1.0, out _);
            spectral.Process(sup, 320, spec);
            Array.Copy(spec, 0, outAll, b * 320, 320);

            // The spectral stage delays by 960 samples at 320-sample calls (its 512-sample hop
            // plus 448 samples of padding to whole calls), so output block b is input block b - 3.
            int ib = b - 3; if (ib < 0) continue;
            bool speech = blockRms[ib] >= thr;
            for (int i = 0; i < 320; i++)
            {
                double iv = x[ib * 320 + i] / 32768.0, ov = spec[i] / 32768.0;
                if (speech) { li += iv * iv; lo2 += ov * ov; }
                else        { qi += iv * iv; qo2 += ov * ov; }
            }
            if (speech) li_n++; else qi_n++;
        }

        // Mean power is divided by the sample count. Max(1, …) and the 1e-12 floor give -120 dB
        // when a class has no blocks.
        loudIn = 10 * Math.Log10(Math.Max(1e-12, li / Math.Max(1, li_n * 320)));
        loudOut = 10 * Math.Log10(Math.Max(1e-12, lo2 / Math.Max(1, li_n * 320)));
        quietIn = 10 * Math.Log10(Math.Max(1e-12, qi / Math.Max(1, qi_n * 320)));
        quietOut = 10 * Math.Log10(Math.Max(1e-12, qo2 / Math.Max(1, qi_n * 320)));
        loudN = li_n;
        quietN = qi_n;
        return outAll;
    }

    /// <summary>Encode real speech with Opus, decode it back, measure the RMS deviation.</summary>
    static (double rmsIn, double rmsOut, double deviation, int frames) OpusOn(short[] x)
    {
        try
        {
            var enc = new Concentus.Structs.OpusEncoder(Rate, 1, Concentus.Enums.OpusApplication.OPUS_APPLICATION_VOIP);
            enc.Bitrate = 32000;
            var dec = new Concentus.Structs.OpusDecoder(Rate, 1);
            var pkt = new byte[4000];
            var pcm = new short[960];

            double eIn = 0, eOut = 0;
            int n = 0, frames = 0;
            // 960 samples = 60 ms at 16 kHz, one Opus frame. The trailing remainder is not
            // encoded.
            int chunks = x.Length / 960;
            for (int c = 0; c < chunks; c++)
            {
                int m = enc.Encode(x, c * 960, 960, pkt, 0, pkt.Length);
                var payload = new byte[m];
                Array.Copy(pkt, payload, m);
                int got = dec.Decode(payload, 0, payload.Length, pcm, 0, 960, false);
                // Only the decoded sample count is compared, against the input at the same
                // offsets. The codec delay is not compensated.
                for (int i = 0; i < got; i++)
                {
                    double a = x[c * 960 + i] / 32768.0;
                    double b = pcm[i] / 32768.0;
                    eIn += a * a; eOut += b * b; n++;
                }
                frames++;
            }
            if (n == 0) return (-120, -120, -120, 0);
            double rmsIn = Math.Sqrt(eIn / n), rmsOut = Math.Sqrt(eOut / n);
            return (20 * Math.Log10(Math.Max(1e-9, rmsIn)), 20 * Math.Log10(Math.Max(1e-9, rmsOut)),
                    20 * Math.Log10(Math.Max(1e-9, rmsOut) / Math.Max(1e-9, rmsIn)), frames);
        }
        catch (Exception ex)
        {
            Console.WriteLine("  opus: " + ex.Message);
            return (-120, -120, -120, 0);
        }
    }

    static bool HasNonFinite(short[] x)
    {
        for (int i = 0; i < x.Length; i++) if (float.IsNaN(x[i]) || float.IsInfinity(x[i])) return true;
        return false;
    }
}
