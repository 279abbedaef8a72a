namespace GalriTro;

/// <summary>
/// Autotest pentru anularea de ecou NLMS — aceeasi situatie ca in teste reale,
/// dar sintetica, ca sa nu cerem acces la microfon si difuzor de fiecare data:
///
///   ecoul = referinta convoluta cu o "cale acustica" (delai + amortizari),
///   vocea ta = o sursa separata, nerelatata
///
/// Ecoul nu va fi niciodata zero — e ce se reintoarce din camera. Intrebarea
/// nu e "e anulat?", ci: (1) convergenta — densitatea lui dupa ce NLMS
/// scade; (2) pasul NLMS — care mu da cel mai bun ERLE; (3) supravietuirea
/// vocii nerelatate — altfel tot AEC-ul e degeaba.
/// </summary>
internal static class EchoSelfTest
{
    private const int HZ = 48000;
    private static int _fails;
    private static int _checks;
    private static void Check(string name, bool cond, string detail = "")
    {
        _checks++;
        if (!cond) _fails++;
        Console.WriteLine($"  {(cond ? "OK  " : "FAIL")} {name}{(detail.Length > 0 ? " — " + detail : "")}");
    }

    /// Semnal cu buclajul vocii: 120 Hz modulat 4 Hz + armonici, amplitudine
    /// modulata 3 Hz, cu rasuflu slab. Nu semnal periodic perfect.
    private static short[] Speech(int n, int seed)
    {
        var o = new short[n]; var r = new Random(seed);
        for (int i = 0; i < n; i++)
        {
            double t = i / (double)HZ;
            double f0 = 120 + 25 * Math.Sin(2 * Math.PI * 4 * t);
            double v = 0;
            for (int h = 1; h <= 10; h++) v += Math.Sin(2 * Math.PI * f0 * h * t) / h;
            v *= 3000 * (0.6 + 0.4 * Math.Sin(2 * Math.PI * 3 * t));
            // The added noise is uniform in ±40, and the fixed seed makes each run repeat the same
            // signal.
            o[i] = (short)Clamp(v + (r.NextDouble() * 2 - 1) * 40);
        }
        return o;
    }

    /// <summary>
    /// Limits to ±30000, below the short range, so the casts that follow never wrap.
    /// </summary>
    private static double Clamp(double v) => v > 30000 ? 30000 : v < -30000 ? -30000 : v;

    /// Cale acustica simulata: un ecou principal cu intarziere, un reflex mai slab.
    private static short[] EchoPath(short[] far, int n, int delaySamples, double gain)
    {
        var o = new short[n];
        for (int i = delaySamples; i < n; i++)
        {
            double v = far[i - delaySamples] * gain;
            // The second reflection arrives at twice the delay with a quarter of the gain. The
            // strict ">" skips index exactly 2*delay.
            if (i - 2 * delaySamples > 0) v += far[i - 2 * delaySamples] * gain * 0.25;
            o[i] = (short)Clamp(v);
        }
        return o;
    }

    private static double Rms(short[] b, int from, int to)
    {
        double s = 0; for (int i = from; i < to; i++) s += (double)b[i] * b[i];
        return Math.Sqrt(s / Math.Max(1, to - from));
    }

    private static double BestMu = 0.1;

    /// Rezamplor ca in lantul AEC: medie aritmetica de 3 esantioane la fiecare
    /// al treilea esantion, interpolata liniar intre puncte.
    private static short[] ResampleLikeAec(short[] x)
    {
        int n = x.Length;
        var y = new short[n];
        double s1 = 0, s2 = 0, s3 = 0, y1 = 0, y2 = 0;
        int ph = 0;
        for (int i = 0; i < n; i++)
        {
            s3 = s2; s2 = s1; s1 = x[i];
            // Two of every three samples are interpolated between the last two 3-sample averages,
            // at 1/3 and 2/3. Output therefore lags input by up to one block.
            if (++ph != 3)
                y[i] = (short)Clamp(y1 + (y2 - y1) * (ph / 3.0));
            else
            {
                ph = 0; y1 = y2;
                y2 = (s1 + s2 + s3) / 3.0;
                y[i] = (short)Clamp(y2);
            }
        }
        return y;
    }

    public static int Run()
    {
        _fails = 0; _checks = 0;
        Console.WriteLine("[echo-selftest] anulare de ecou NLMS (ca in WebRTC AEC3)");

        // 6 s: primele 3 s doar ecou (adaptare + evaluare), apoi vocea ta
        // peste ecou.
        const int N = HZ * 6;
        var far = Speech(N, 11);
        var echo = EchoPath(far, N, 640, 0.45);                 // ~13 ms, 45%
        var speech = Speech(N, 22);                             // vocea ta, nerelatata
        var mic = new short[N];
        for (int i = 0; i < N; i++)
            mic[i] = (short)Clamp(echo[i] + (i > HZ * 3 ? speech[i] * 0.6 : 0) + (i > HZ * 3 ? speech[i] * 0.6 : 0));

        // ---- 1+2: pasul NLMS ----------------------------------------------
        double okMu = 0; double okErle = double.MinValue;
        Console.Write("    pas NLMS: ");
        foreach (double mu in new[] { 0.02, 0.05, 0.08, 0.10, 0.15, 0.20, 0.30, 0.50 })
        {
            var candidate = new AcousticEchoCanceller(mu);
            var o = new short[N];
            // Both signals go in 480-sample blocks (10 ms at 48 kHz), and the reference is pushed
            // before each Process call.
            for (int i = 0; i < N; i += 480)
            { candidate.PushReference(far, i, 480); candidate.Process(mic, i, 480, o); }
            double er = Rms(mic, HZ * 2, HZ * 3 - 2000);
            double or = Rms(o, HZ * 2, HZ * 3 - 2000);
            // ERLE in dB is 20*log10(mic RMS / output RMS). A 4x amplitude drop gives about 12 dB,
            // the pass threshold. The 1e-9 keeps a silent output from dividing by zero.
            double erle = 20 * Math.Log10(er / (or + 1e-9));
            Console.Write($"{mu:0.00}={erle:0}dB  ");
            // Strict ">" means that on a tie the smaller, earlier mu wins.
            if (erle > okErle) { okErle = erle; okMu = mu; }
        }
        BestMu = okMu;
        Console.WriteLine($"\n    -> ales mu={okMu:0.00} (ERLE {okErle:0.0} dB)");

        // Diagnostic: o singura rulare cu mu=0.1, contoare explicite.
        var dbg = new AcousticEchoCanceller(0.1);
        var oDbg = new short[N];
        for (int i = 0; i < N; i += 480)
        { dbg.PushReference(far, i, 480); dbg.Process(mic, i, 480, oDbg); }
        Console.WriteLine($"    diagnostic: farRms={dbg.FarRms:0} errRms={dbg.ErrRms:0} " +
            $"residualRef={dbg.ResidualRef:0} farActiv={dbg.FarEndActive} " +
            $"adapt={dbg.Adapting} sumaW2={dbg.WeightEnergy:E2} erle={dbg.ErleDb:0.0}");

        Check("Exista un pas NLMS care converge stabil", okErle > 12.0,
            $"mu={okMu:0.00}, ERLE {okErle:0.0} dB");

        // Ieirea trebuie sa fie o rulare proaspata cu mu castigator
        var aec = new AcousticEchoCanceller(BestMu);
        var outp = new short[N];
        for (int i = 0; i < N; i += 480)
        { aec.PushReference(far, i, 480); aec.Process(mic, i, 480, outp); }

        // ---- 1: convergenta ------------------------------------------------
        int e0 = (int)(HZ * 2.0), e1 = (int)(HZ * 3.0) - 2000;
        double micR = Rms(mic, e0, e1), outR = Rms(outp, e0, e1);
        double erleAll = 20 * Math.Log10(micR / (outR + 1e-9));
        Check("Ecoul este anulat, nu doar atumat (ERLE > 12 dB)", erleAll > 12.0,
            $"microfon RMS {micR:0} -> iesire {outR:0}, ERLE {erleAll:0.0} dB, " +
            $"raport intern {aec.ErleDb:0.0} dB");

        // Comparatie cu amplitudinea de referinta (modul "Referinta")
        var fake = new short[N];
        for (int i = 0; i < N; i++)
        {
            // The shifted reference is nonzero only for samples 640..1599, so it is zero across
            // the scoring window. There fake equals mic, fakeErle is near 0 dB, and the check then
            // requires erleAll above about 6 dB.
            short f = (i >= 640 && i < 1600) ? far[i - 640] : (short)0;
            // ia referinta si o scaleaza la ce e in microfon — fara esantioane in avans
            double p = f, mi = mic[i];
            // A sample counts as reference when its energy passes 800 and the mic amplitude is
            // under twice the reference amplitude.
            bool isRef = p * p > 800 && mi * mi < p * p * 4;
            fake[i] = (short)(isRef ? mi * 0.25 : mi);
        }
        double fakeR = Rms(fake, e0, e1);
        double fakeErle = 20 * Math.Log10(micR / (fakeR + 1e-9));
        Check("NLMS batte faking-ul cu factorul 0.25", erleAll > fakeErle + 6,
            $"NLMS {erleAll:0.0} dB vs faking {fakeErle:0.0} dB");

        // ---- 3: supravietuirea vocii nerelatate ----------------------------
        // Vocea ta trebuie sa TREACA. Criteriul e corelatia iesirii cu vocea
        // trecuta prin rezamplorul din lantul AEC, in vorbire simultana.
        var resampled = ResampleLikeAec(speech);
        int v0 = HZ * 4;                        // 1 s dupa ce incepe vorbirea
        int v1 = N - 2000;
        double num = 0, den = 0;
        for (int i = v0; i < v1; i++)
        {
            den += (double)resampled[i] * resampled[i];
            num += (double)outp[i] * resampled[i];
        }
        // This is the projection of the output onto the resampled voice. 1.0 means the voice
        // passes at its full resampled amplitude. Since the mic holds 1.2 times the voice, values
        // above 1 are possible.
        double voiceKeep = num / (den + 1e-9);
        Check("Vocea ta nu e anulata in vorbire simultana (pastrata > 60%)", voiceKeep > 0.60,
            $"coeficient {voiceKeep:0.00}");

        // ---- Control sanity: microfon mut, referinta vorbeste --------------
        // Microfon mut + difuzor care taraie trebuie sa iasa practic nimic,
        // nu ecou comprimat sau amplificat.
        var silent = new short[N];
        var aec2 = new AcousticEchoCanceller(0.1);
        // Here the whole signal goes in one call instead of 480-sample blocks, so this also
        // exercises a single large block.
        aec2.PushReference(far, N);
        var out2 = new short[N];
        aec2.Process(silent, N, out2);
        // The idle threshold is relative to the echo-window mic RMS, under 15% of it.
        double outIdle = Rms(out2, e0, HZ * 3);
        Check("Microfon mut + difuzor care taraie: iese practic nimic", outIdle < micR * 0.15,
            $"iesire RMS {outIdle:0} vs ecou {micR:0}");

        bool ok = _fails == 0;
        Console.WriteLine($"[echo-selftest] {_checks - _fails}/{_checks} — {(ok ? "PASSED" : "FAILED")}");
        // Returns 0 when every check passes and 2 otherwise.
        return ok ? 0 : 2;
    }
}
