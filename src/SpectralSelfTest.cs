using System;

namespace GalriTro;

/// <summary>
/// Probe matematice deterministe pentru filtrul de zgomot spectral
/// (fft + spectral), fara microfon/difuzor. Ruleaza-l mereu inainte de
/// orice ascultare: stii matematic ce trebuie sa demonstreze, apoi auzi.
/// Iesirea SpectralNoiseSuppressor e comparata cu intrarea intarziata cu
/// latenta de 512 esantioane.
/// </summary>
internal static class SpectralSelfTest
{
    /// <summary>
    /// Every sample index and time range below is derived from this rate; for example, HZ * 4 is
    /// four seconds and [HZ, 3*HZ) is the pause from 1 s to 3 s.
    /// </summary>
    const int HZ = 48000;

    /// <summary>
    /// These counters are static, so Run resets them first; otherwise a second run in the same
    /// process would add to the previous totals.
    /// </summary>
    static int _fails, _checks;

    static void Check(string name, bool cond, string detail = "")
    {
        _checks++;
        if (!cond) _fails++;
        // A failed check is only printed and counted, never thrown, so every remaining check still
        // runs and the summary covers all of them.
        Console.WriteLine($"  {(cond ? "OK  " : "FAIL")} {name}{(detail.Length > 0 ? " — " + detail : "")}");
    }

    /// <summary>Voce sintetica sonora (vorbeste intotdeauna): glotten
    /// ~115 Hz cu 20 armonici, formante /a/ (700 Hz) si /i/ (2200 Hz),
    /// vibrato ~4.5 Hz, aer 1%.</summary>
    static short[] MakeSpeech(int n, double amp, int seed)
    {
        var s = new short[n];
        var rnd = new Random(seed);
        for (int i = 0; i < n; i++)
        {
            double t = i / (double)HZ;
            // The pitch swings 115 ± 28 Hz, so from 87 to 143 Hz. With 20 harmonics and the 6000
            // Hz cutoff, only about 41 to 68 harmonics could fit, so at 143 Hz the break never
            // triggers.
            double f0 = 115 + 28 * Math.Sin(2 * Math.PI * 4.5 * t);
            double sum = 0;
            for (int h = 1; h <= 20; h++)
            {
                double f = f0 * h;
                if (f > 6000) break;
                double env = 1.0 / Math.Pow(h, 1.1);
                // Gaussian bumps multiply the gain near 700 Hz (up to ×2.2) and near 2200 Hz (up
                // to ×1.9) to mimic the two formants.
                env *= 1 + 1.2 * Math.Exp(-Math.Pow((f - 700) / 400, 2));
                env *= 1 + 0.9 * Math.Exp(-Math.Pow((f - 2200) / 700, 2));
                sum += Math.Sin(2 * Math.PI * f * t + h * 0.7) * env / h;
            }
            double vit = 0.55 + 0.45 * Math.Sin(2 * Math.PI * 3.3 * t);
            sum *= amp * vit;
            // A fixed seed makes the added air noise identical on every run, so the thresholds
            // stay deterministic.
            sum += (rnd.NextDouble() * 2 - 1) * amp * 0.01;
            s[i] = (short)Clamp(sum);
        }
        return s;
    }

    /// <summary>Zgomot de camera: rumble (50/100/150 Hz), vant brown
    /// (filtru RC) si fosnet (zgomot alb).</summary>
    static short[] MakeNoise(int n, double rumble, double hiss, int seed)
    {
        var s = new short[n];
        var rnd = new Random(seed);
        double b1 = 0, b2 = 0;
        for (int i = 0; i < n; i++)
        {
            double w = rnd.NextDouble() * 2 - 1;
            // These are two one-pole low-passes of the same white noise. The 0.99 pole gives the
            // slow "brown" wind and the 0.90 pole gives a faster band. Each is scaled back up by
            // rumble further below.
            b1 = b1 * 0.99 + w * 0.01;
            b2 = b2 * 0.90 + w * 0.10;
            double x = Math.Sin(2 * Math.PI * 50 * i / HZ) * rumble
                     + Math.Sin(2 * Math.PI * 100 * i / HZ) * rumble * 0.7
                     + Math.Sin(2 * Math.PI * 150 * i / HZ) * rumble * 0.4
                     + b1 * rumble * 10.0
                     + b2 * rumble * 3.0
                     + w * hiss;
            s[i] = (short)Clamp(x);
        }
        return s;
    }

    /// <summary>
    /// This limits values to ±30000 rather than ±32767, which leaves headroom so that the short
    /// casts never wrap around.
    /// </summary>
    static double Clamp(double v) => v > 30000 ? 30000 : (v < -30000 ? -30000 : v);

    /// <summary>
    /// All of a, b and dst must be at least dst.Length long; only dst decides how many samples are
    /// mixed.
    /// </summary>
    static void Mix(short[] a, short[] b, double bScale, short[] dst)
    {
        for (int i = 0; i < dst.Length; i++)
            dst[i] = (short)Clamp(a[i] + b[i] * bScale);
    }

    /// <summary>SNR global clean<->semnal pe [skip, len) cu corectia de latenta.</summary>
    static double Snr(short[] clean, short[] actual, int skip, int lag)
    {
        double sig = 0, err = 0;
        // The last 512 output samples are skipped, and so are samples whose delayed reference
        // would fall before index 0. Together these keep the comparison inside data that actually
        // came through the suppressor's latency.
        for (int n = skip; n < actual.Length - 512; n++)
        {
            int c = n - lag; if (c < 0) continue;
            double d = clean[c]; double e = actual[n] - d;
            sig += d * d; err += e * e;
        }
        // The 1e-12 term avoids dividing by zero when output and reference match exactly. A
        // perfect match therefore reports a large finite value, not infinity.
        return 10 * Math.Log10(sig / (err + 1e-12));
    }

    /// <summary>Cat de mult din voce (clean intarziat cu lag) ramane in out,
    /// ca raport: 1.0 = intacta, ~0 = taiata.</summary>
    static double VoiceKept(short[] outp, short[] clean, int skip, int lag)
    {
        double num = 0, den = 0;
        for (int n = skip; n < outp.Length - 512; n++)
        {
            int c = n - lag; if (c < 0) continue;
            double d = clean[c];
            num += outp[n] * d;
            den += d * d;
        }
        // This is the projection of the output onto the delayed clean voice, clamped to [0,1].
        // Added noise that correlates with the voice can still push the raw value above 1.
        return Math.Max(0, Math.Min(1, num / (den + 1e-12)));
    }

    /// <summary>Cat de mult din zgomotul "incasat de microfon" a plecat
    /// spre difuzor, in dB fata de nivelul pe care il avea la intrare.</summary>
    static double NoiseLeftDb(short[] outp, short[] noiseIn, int skip, int lag)
    {
        double nRef = 0, nAfter = 0;
        for (int n = skip; n < outp.Length - 512; n++)
        {
            // Doar portiunea din intrare care e strict zgomot (intre 1 s si
            // 3 s vocea e zero).
            int c = n - lag;
            // Only delayed indices inside the silent speech pause are counted, so nAfter measures
            // pure leftover noise. A positive result means the noise was cut by that many dB.
            if (c < HZ || c >= 3 * HZ) continue;
            nRef += (double)noiseIn[c] * noiseIn[c];
            nAfter += (double)outp[n] * outp[n];
        }
        return 10 * Math.Log10((nRef + 1e-12) / (nAfter + 1e-12));
    }

    public static int Run()
    {
        _fails = 0; _checks = 0;
        // Every comparison below shifts the reference by this many samples. If the suppressor's
        // real latency differs, the transparency checks fail even when the filter is correct.
        int lagRef = SpectralNoiseSuppressor.LatencySamples; // frame: nr-ul de esantioane raportat de suprimator
        Console.WriteLine("[spectral-selftest] substractie spectrala (Wiener + SNR a priori dirijat de decizie)");

        // 1) FFT: inversa(forward(x)) == x
        {
            const int n = 1024;
            var fft = new Fft(n);
            var re = new double[n]; var im = new double[n];
            var rnd = new Random(31337);
            // The seed is fixed so that the FFT round-trip input is the same on every run.
            for (int i = 0; i < n; i++) re[i] = rnd.NextDouble() * 2 - 1;
            var orig = (double[])re.Clone();
            fft.Forward(re, im);
            fft.Inverse(re, im);
            double maxErr = 0;
            for (int i = 0; i < n; i++) maxErr = Math.Max(maxErr, Math.Abs(re[i] - orig[i]));
            Check("FFT: inversa(forward(x)) == x", maxErr < 1e-9, $"eroare maxima {maxErr:E2}");
        }

        // 2) Voce cu o pauza in [1s,3s) peste zgomot de camera; filtrul oprit
        //    trebuie sa lase semnalul neatins.
        var tBase = MakeSpeech(HZ * 4, 3000, 4242);
        // This zeroes the voice from 1 s to 3 s. NoiseLeftDb and the 2c check depend on exactly
        // this window containing only noise.
        for (int i = HZ; i < 3 * HZ; i++) tBase[i] = 0;
        var noiseBase = MakeNoise(HZ * 4, 90, 45, 999);
        var inBase = new short[HZ * 4];
        Mix(tBase, noiseBase, 1.0, inBase);
        {
            var nop = new SpectralNoiseSuppressor(SpectralNoiseSuppressor.Level.Off);
            var outN = new short[HZ * 4];
            nop.Process(inBase, HZ * 4, outN);
            // Skipping the first 4096 samples hides the suppressor's start-up transient. 55 dB
            // still allows for the int16 rounding error.
            double so = Snr(inBase, outN, 4096, lagRef);
            Check("Oprit: lant complet transparent (doar rotunjire la int16)", so > 55, $"SNR {so:0.0} dB");
        }

        // 2b) Latenta raportata trebuie sa fie exact frame-ul aplicat.
        {
            var n2 = new SpectralNoiseSuppressor(SpectralNoiseSuppressor.Level.Off);
            var noiseWhite = new short[HZ];
            var rnd2 = new Random(5150);
            for (int i = 0; i < HZ; i++) noiseWhite[i] = (short)((rnd2.NextDouble() * 2 - 1) * 4000);
            var outW = new short[HZ];
            n2.Process(noiseWhite, HZ, outW);
            double s2 = Snr(noiseWhite, outW, 8192, lagRef);
            Check("Zgomot alb iese neatins, latenta exacta", s2 > 60, $"latenta {lagRef} esant., SNR {s2:0.0} dB");
        }

        // The lag is 0 here because inBase is the unprocessed mix, which is already aligned with
        // tBase.
        double snrIn = Snr(tBase, inBase, 4096, 0);
        Console.WriteLine($"[spectral-selftest] intrare: SNR {snrIn:0.0} dB (voce ~-21 dBFS, zgomot ~-43 dBFS)");

        double normalCut = 0;
        foreach (var lvl in new[] { SpectralNoiseSuppressor.Level.Light,
                                    SpectralNoiseSuppressor.Level.Normal,
                                    SpectralNoiseSuppressor.Level.Aggressive })
        {
            var sup = new SpectralNoiseSuppressor(lvl);
            var outB = new short[HZ * 4];
            sup.Process(inBase, HZ * 4, outB);
            double nl = NoiseLeftDb(outB, noiseBase, 4096, lagRef);
            double kept = VoiceKept(outB, tBase, 4096, lagRef);
            double snrOut = Snr(tBase, outB, 4096, lagRef);
            string line = $"zgomot taiat {nl:+0.0;-0.0} dB, voce pastrata {kept * 100:0}%, "
                        + $"SNR {snrIn:0.0}->{snrOut:0.0} dB, castig mediu {sup.AverageGain:0.00}";
            Console.WriteLine($"    {lvl,-11} {line}");
            switch (lvl)
            {
                case SpectralNoiseSuppressor.Level.Light:
                    Check("Usor: taie zgomotul, pastreaza cea mai multa voce",
                        nl > 3 && kept > 0.85, line);
                    break;
                case SpectralNoiseSuppressor.Level.Normal:
                    Check("Normal: taie mai mult, voce acceptabila",
                        nl > 5 && kept > 0.80, line);
                    // This value is stored so the Aggressive case can require at least 0.8 dB more
                    // cut. That only works because the loop order puts Normal before Aggressive.
                    normalCut = nl;
                    break;
                case SpectralNoiseSuppressor.Level.Aggressive:
                    Check("Agresiv: taie si mai mult decat Normal",
                        nl > normalCut + 0.8 && kept > 0.75, line);
                    break;
            }
        }

        // 2c) Voce prezenta peste acelasi zgomot: fidelitatea se judeca doar
        // unde se vorbeste (in afara pauzei [1s,3s), corectata cu latenta).
        foreach (var lvl in new[] { SpectralNoiseSuppressor.Level.Light,
                                    SpectralNoiseSuppressor.Level.Normal,
                                    SpectralNoiseSuppressor.Level.Aggressive })
        {
            var outP = new short[HZ * 4];
            var sup2 = new SpectralNoiseSuppressor(lvl);
            sup2.Process(inBase, HZ * 4, outP);
            double err = 0, sig = 0;
            for (int n = 4096; n < HZ * 4 - 512; n++)
            {
                // The pause is shifted by lagRef, so the output samples skipped are those whose
                // delayed reference lies in the silence.
                if (n - lagRef >= HZ && n - lagRef < 3 * HZ)
                    continue;
                double d = tBase[n - lagRef]; double e = outP[n] - d;
                sig += d * d; err += e * e;
            }
            double keptPresent = VoiceKept(outP, tBase, 4096, lagRef);
            double snrPresent = 10 * Math.Log10(sig / (err + 1e-12));
            Check($"{lvl}: voce prezenta cu zgomot de camera — distorsiune minima",
                keptPresent > 0.82 && snrPresent > 12,
                $"păstrată {keptPresent * 100:0}%, SNR {snrPresent:0.0} dB");
        }

        // 3) Probabilitatea de vorbire e in [0,1] si degenereaza sanatos
        {
            var s = new SpectralNoiseSuppressor(SpectralNoiseSuppressor.Level.Normal);
            var tmp = new short[HZ * 4];
            // The probability is read after the full 4 s have been processed, so it reflects the
            // state at the end of the stream, which is voiced.
            s.Process(inBase, HZ * 4, tmp);
            Check("Probabilitate de vorbire sanatoasa (0..1, nedegenerata)",
                s.SpeechProbability >= 0 && s.SpeechProbability <= 1,
                $"p={s.SpeechProbability:0.00}, SNR măsurat {s.LastSnrDb:0.0} dB");
        }

        bool ok = _fails == 0;
        Console.WriteLine($"[spectral-selftest] {_checks - _fails}/{_checks} — {(ok ? "PASSED" : "FAILED")}");
        // The exit code is 0 when every check passes and 2 when any check fails.
        return ok ? 0 : 2;
    }
}
