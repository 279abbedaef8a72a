/*
 * Self-test for MicNoiseSuppressor that needs no microphone: it builds seeded synthetic noise and
 * voice-like signals at 48 kHz and feeds them in 20 ms frames of 960 samples. It checks how each
 * level behaves on steady noise, how long the Normal gate stays open on speech and how quickly it
 * first opens, whether speech is kept over noise, and how large the sample steps are around the
 * gate opening. Every result goes through Check, which updates shared static counters that Run
 * resets first. Run returns 0 when every check passed and 2 otherwise.
 */
using System;

namespace GalriTro;

/// <summary>
/// Autotest: poarta de zgomot + chestii legate de AGC (reglarea castigului in amplificator).
///
/// Poarta trebuie sa taie ZGOMOTUL DE FUNDAL (rumble + hiss constant) si sa lase
/// VORBIREA. Fara microfon: sintetizam noi semnalele, cu niveluri cunoscute.
/// </summary>
internal static class AudioSelfTest
{
    /// <summary>
    /// 48,000 Hz with 960-sample frames gives 20 ms per frame, which the frame-count thresholds
    /// below depend on.
    /// </summary>
    private const int HZ = 48000, FRAME = 960;
    private static int _fails, _checks;

    /// <summary>
    /// Counts a failure whenever cond is false and prints the verdict together with any detail
    /// text.
    /// </summary>
    private static void Check(string name, bool cond, string detail = "")
    {
        _checks++;
        if (!cond) _fails++;
        Console.WriteLine($"  {(cond ? "OK  " : "FAIL")} {name}{(detail.Length > 0 ? " — " + detail : "")}");
    }

    /// <summary>Zgomot gri = hiss + rumble, semnal constant fara schimbari.</summary>
    private static short[] MakeNoise(int frames, double rumbleAmp, double hissAmp, int seed)
    {
        // The fixed seed makes the noise the same on every run, so the thresholds can be exact
        // counts.
        var rng = new Random(seed);
        var buf = new short[frames * FRAME];
        double brown = 0;
        for (int i = 0; i < buf.Length; i++)
        {
            double w = rng.NextDouble() * 2 - 1;
            // A leaky integrator of white noise: each sample keeps 98.5% of the previous value and
            // adds 1.5% of new noise, which concentrates its energy at low frequencies.
            brown = brown * 0.985 + w * 0.015;                                         // rumble < ~150 Hz
            double rumble = Math.Sin(2 * Math.PI * 60 * i / HZ) * rumbleAmp
                          + Math.Sin(2 * Math.PI * 120 * i / HZ) * rumbleAmp * 0.6;    // 60–120 Hz
            double hiss = w * hissAmp;                                                  // fond uniform
            double v = rumble + brown * rumbleAmp * 8 + hiss;
            // Clamps to ±30000 before converting, so the sum never wraps around the short range.
            buf[i] = (short)Math.Clamp(v, -30000, 30000);
        }
        return buf;
    }

    /// <summary>
    /// Vorbire sintetica ≈ 110 Hz fundamentala + armonici, cu vibratie si amplitudine
    /// modulata intre silabe.
    /// </summary>
    private static short[] MakeSpeech(int frames, double amp, int seed)
    {
        var buf = new short[frames * FRAME];
        var rng = new Random(seed);
        for (int i = 0; i < buf.Length; i++)
        {
            double t = (double)i / HZ;
            // fundamentala modulata (85–135 Hz)
            double f0 = 110 + 25 * Math.Sin(2 * Math.PI * 4.5 * t);
            double v = 0;
            // Sums harmonics 1 to 8 with amplitude 1/h, so higher harmonics get progressively
            // weaker.
            for (int h = 1; h <= 8; h++) v += Math.Sin(2 * Math.PI * f0 * h * t) / h; // serie
            // The envelope 0.6 + 0.4·sin runs between 0.2 and 1.0 of amp, five times per second.
            v *= amp * (0.6 + 0.4 * Math.Sin(2 * Math.PI * 5.0 * t));                   // vibratie
            v += (rng.NextDouble() * 2 - 1) * amp * 0.02;                               // respiratie
            v = Math.Clamp(v, -30000, 30000);
            buf[i] = (short)v;
        }
        return buf;
    }

    /// <summary>
    /// Computes the RMS of the samples in [off, off+len) in double; len must be positive, otherwise
    /// the division gives NaN.
    /// </summary>
    private static double Rms(short[] b, int off, int len)
    {
        double s = 0; for (int i = 0; i < len; i++) s += (double)b[off + i] * b[off + i];
        return Math.Sqrt(s / len);
    }

    public static int Run()
    {
        _fails = 0; _checks = 0;
        Console.WriteLine("[audio-selftest] lant de reducere a zgomotului de fundal");
        Console.WriteLine($"[audio-selftest] {FRAME} esantioane/cadru @ {HZ}Hz (20ms)");

        // ---------------------------------------------------------- pauza: poarta sta inchisa
        int framesP = 50;
        // 50 frames is 48,000 samples, one second, which the modulo-HZ indexing further down
        // relies on.
        var noise = MakeNoise(framesP, 260, 55, 12345);
        double noiseRms = Rms(noise, 0, framesP * FRAME);
        Console.WriteLine($"[audio-selftest] zgomot de intrare: RMS {noiseRms:0} ({Db(noiseRms)})");

        foreach (var level in new[] { MicNoiseSuppressor.Level.Off, MicNoiseSuppressor.Level.Light,
                                      MicNoiseSuppressor.Level.Normal, MicNoiseSuppressor.Level.Aggressive })
        {
            var mic = new MicNoiseSuppressor(level, HZ);
            var outBuf = new short[FRAME];
            int open = 0; double outRms = 0;
            for (int f = 0; f < framesP; f++)
            {
                var inF = new short[FRAME];
                Buffer.BlockCopy(noise, f * FRAME * 2, inF, 0, FRAME * 2);
                // Counts a frame as open when Process returns true and averages output RMS over
                // open frames only; closed frames do not lower the average.
                if (mic.Process(inF, outBuf, FRAME, 1.0, out var _)) { open++; outRms += Rms(outBuf, 0, FRAME); }
            }
            double avg = open > 0 ? outRms / open : 0;
            // Expresses the average open-frame output relative to the input noise RMS; with no
            // open frames the 1e-9 floor makes the figure strongly negative.
            double cutDb = noiseRms > 0 ? 20 * Math.Log10(Math.Max(avg, 1e-9) / noiseRms) : 0;
            string info = open == 0 ? "poarta închisă tot timpul (0/50 cadre)"
                                    : $"{open / (double)framesP * 100:0}% cadre deschise, iesire RMS {avg:0} ({cutDb:+0.0;-0.0} dB)";
            switch (level)
            {
                // Off NU trebuie sa taie si nici sa amplifice: nici poarta, nici AGC.
                // Fara aceasta comparatie ar putea ajunge un reglaj AGC gresit.
                case MicNoiseSuppressor.Level.Off:
                    // Off passes only when all 50 frames are open and the output stays within 1.5
                    // dB of the input.
                    Check("Off: audio neatins (nici poarta, nici AGC)", open == framesP && Math.Abs(cutDb) < 1.5, info);
                    break;
                // Light lasa poarta deschisa: filtreaza, dar nu taie.
                case MicNoiseSuppressor.Level.Light:
                    Check("Usor: filtreaza, dar nu taie (poarta deschisă)", open == framesP && cutDb < -3, info);
                    break;
                case MicNoiseSuppressor.Level.Normal:
                    // Normal may let through up to 6 of the 50 frames.
                    Check("Normal: poarta închisă pe zgomot constant", open <= 6, info);
                    break;
                case MicNoiseSuppressor.Level.Aggressive:
                    Check("Agresiv: poarta închisă complet", open == 0, info);
                    break;
            }
            Console.WriteLine($"    {level,-11} {info}");
        }

        // ---------------------------------------------------------- vorbire + pauza
        int framesS = 75; // 1.5s de vorbire
        var speech = MakeSpeech(framesS, 1800, 777);
        double speechRms = Rms(speech, 0, framesS * FRAME);

        var mic2 = new MicNoiseSuppressor(MicNoiseSuppressor.Level.Normal, HZ);
        var frame = new short[FRAME];
        int gateOpenFrames = 0, firstOpen = -1;
        for (int f = 0; f < framesS; f++)
        {
            var inF = new short[FRAME];
            Buffer.BlockCopy(speech, f * FRAME * 2, inF, 0, FRAME * 2);
            // Records the first frame for which Process reports the gate open.
            if (mic2.Process(inF, frame, FRAME, 1.0, out var d))
            {
                if (firstOpen < 0) firstOpen = f;
            }
            // The gate-open percentage is read from the GateOpen property after each frame,
            // separately from the return value used for firstOpen.
            if (mic2.GateOpen) gateOpenFrames++;
        }
        // 75 is framesS; more than 95% means at least 72 of the 75 frames must be open.
        double pct = gateOpenFrames / 75.0 * 100;
        Check($"Vorbire cu poarta normala: {pct:0}% din cadre deschise (prag {pct > 95})",
              pct > 95, $"intrare RMS {speechRms:0}");
        Check("Poarta se deschide imediat (prima deschidere sub 100 ms)",
              firstOpen >= 0 && firstOpen <= 5, $"la cadrul {firstOpen} ({(firstOpen + 1) * 20} ms)");

        // vorbire peste zgomot: prima jumatate repeta primul cadru, a doua avanseaza prin vorbire
        var monoFrames = new MicNoiseSuppressor(MicNoiseSuppressor.Level.Normal, HZ);
        var oneFrame = new short[FRAME];
        int loudFrames = 0;
        var rng2 = new Random(99);
        for (int f = 0; f < 100; f++)
        {
            // Frames 0–49 all reuse speech frame 0; frames 50–99 play speech frames 0–49 in order.
            int start = f % 100 < 50 ? 0 : (f - 50);
            var fSrc = new short[FRAME];
            Buffer.BlockCopy(speech, start * FRAME * 2, fSrc, 0, FRAME * 2);
            for (int i = 0; i < FRAME; i++)
            {
                // The noise buffer holds exactly HZ samples, so taking the index modulo HZ cycles
                // through that one second of noise.
                int idx = (f * FRAME + i) % HZ;          // indice in zgomotul generat
                double nv = noise[idx] + (rng2.NextDouble() * 2 - 1) * 80; // noise de fond
                double vv = Math.Max(-30000, Math.Min(30000, fSrc[i] + nv));
                fSrc[i] = (short)vv;
            }
            bool render = monoFrames.Process(fSrc, oneFrame, FRAME, 1.0, out _);
            // Only frames 50–99 count as voiced, so the percentage is out of 50 frames.
            bool loud = f % 100 >= 50;
            if (render && loud) loudFrames++;
        }
        double loudPct = loudFrames / 50.0 * 100;
        Check($"Vorbire peste zgomot: {loudPct:0}% din cadrele cu voce rămâne deschise (prag >80)",
              loudPct > 80, "");

        // --------------------------------------------------------- fara clicuri la deschiderea portii
        var monoPops = new MicNoiseSuppressor(MicNoiseSuppressor.Level.Normal, HZ);
        var popOut = new short[FRAME];
        double maxStep = 0; short lastS = 0;
        for (int f = 0; f < 90; f++)
        {
            var fSrc = new short[FRAME];
            // primele 40 de cadre repeta inceputul vorbirii, apoi sursa avanseaza
            int start = f < 40 ? 0 : (f - 40) * FRAME;
            Buffer.BlockCopy(speech, start % (framesS * FRAME) * 2, fSrc, 0, FRAME * 2);
            bool open = monoPops.Process(fSrc, popOut, FRAME, 1.0, out _);
            // Measures steps only in frames 38–48, the span around the switch from repeated to
            // advancing speech at frame 40.
            if (f >= 38 && f <= 48) // fereastra concentrata: deschidere/inchidere
                for (int i = 0; i < FRAME; i++)
                { double step = Math.Abs(popOut[i] - lastS); if (step > maxStep) maxStep = step; lastS = popOut[i]; }
        }
        Check($"Fara clicuri la deschiderea porții", maxStep < 8000, $"salt maxim {maxStep:0} (varf ~18000)");

        bool passed = _fails == 0;
        Console.WriteLine($"[audio-selftest] {_checks - _fails}/{_checks} — {(passed ? "PASSED" : "FAILED")}");
        // Uses exit code 2 for a failure, which differs from the 1 returned by the hardware test.
        return passed ? 0 : 2;
    }

    /// <summary>
    /// Converts an RMS in sample units to dBFS against 32768; an RMS of 0 is shown as -99.
    /// </summary>
    private static string Db(double rms) => $"{(rms > 0 ? 20 * Math.Log10(rms / 32768) : -99):0.0} dBFS";
}
