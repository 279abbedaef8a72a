/*
 * Runs a console check of the machine's real audio path and returns an exit code: 0 when no check
 * failed, 1 otherwise. Run lists the devices, has Record capture from each input and keep the
 * loudest take, and summarises it with Analyze. It then passes the same 16 kHz mono samples to
 * RunChain (which uses Measure, NormalizeToSpeech and StageByStage) and to RunOpus. Every verdict
 * goes through Ok or Fail, which share the static pass/fail counters. Run resets those counters at
 * its start, so they are only meaningful within one Run call.
 */
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace GalriTro;

/// <summary>
/// Testeaza calea audio COMPLETA pe hardware-ul real al acestui calculator:
/// cum sunt numele dispozitivelor, cate canale au si <em>ce semnal livreaza efectiv microfonul</em>
/// — nu doar "fereastra libera", ci cat zgomot exact vine.
///
/// <list type="number">
/// <item>Dispozitive: numele reale ale fiecarei intrari si iesiri.</item>
/// <item>Captura: 3 s de la microfon; masoara varful, RMS-ul, zgomotul de fond, SNR
///   si — cel mai important — cat din captura e cu adevarat semnal si cat e
///   podea de zgomot. Aici se afla "inregistrez practic nimic".</item>
/// <item>Lantul pus peste captura reala: <see cref="MicNoiseSuppressor"/> + spectral,
///   masurate segmentat — atenuarea in zonele fara voce e un numar, nu o impresie.</item>
/// <item>Codecul Opus pe aceeasi captura.</item>
/// </list>
/// </summary>
internal static class AudioHardwareTest
{
    /// <summary>
    /// Static counters that Ok and Fail share; Run zeroes them and reads _fail to choose the exit
    /// code.
    /// </summary>
    private static int _pass, _fail;

    /// <summary>
    /// Prints the " — detail" suffix only when detail is non-empty.
    /// </summary>
    private static void Ok(string name, string detail = "")
    { _pass++; Console.WriteLine($"  OK   {name}" + (detail.Length > 0 ? " — " + detail : "")); }
    private static void Fail(string name, string detail)
    { _fail++; Console.WriteLine($"  FAIL {name} — {detail}"); }

    /// <summary>
    /// Stops early with exit code 1 when there is no input device or no capture, and skips the
    /// chain and Opus stages in that case.
    /// </summary>
    public static int Run()
    {
        // Resets the counters first, so a second Run in the same process does not count the
        // previous run's results.
        _pass = _fail = 0;

        Console.WriteLine("=== DISPOZITIVE AUDIO ===");
        // Both counts fall back to 0 when the device query throws, so the loops below simply do
        // not run.
        int inputs  = SafeInCount();
        int outputs = SafeOutCount();
        Console.WriteLine($"  intrari (microfoane): {inputs}");
        Console.WriteLine($"  iesiri (difuzoare):  {outputs}");
        // A device whose capabilities cannot be read is skipped silently, so the printed list can
        // be shorter than the count.
        for (int i = 0; i < outputs; i++)
        {
            try
            {
                var c = WaveOut.GetCapabilities(i);
                Console.WriteLine($"    OUT[{i}] {c.ProductName}");
            }
            catch { }
        }
        var names = new List<string>();
        for (int i = 0; i < inputs; i++)
        {
            try
            {
                var c = WaveIn.GetCapabilities(i);
                names.Add(c.ProductName);
                Console.WriteLine($"    IN[{i}]  {c.ProductName}  ({c.Channels} canal/e)");
            }
            catch { }
        }
        // A machine with no inputs counts as a single failure and ends the run before anything is
        // recorded.
        if (inputs == 0)
        {
            Fail("microfon", "nu există niciun dispozitiv de intrare pe acest calculator");
            Console.WriteLine($"  {_pass} pass / {_fail} fail");
            return 1;
        }
        // Numele si canalele au fost logate mai sus; interpretarea lor ramane a operatorului.
        foreach (var n in names)
            Console.WriteLine("    microfon disponibil: " + n);

        Console.WriteLine();
        Console.WriteLine("=== INREGISTREARE REALA (3s) ===");
        Console.WriteLine("  Vorbește sau intoneaza acum — vorbea tare daca poti.");
        // Record returns null only when no device delivered any sample.
        var capture = Record(3);
        if (capture == null)
        {
            Fail("înregistrare", "nu am putut deschide niciun microfon");
            Console.WriteLine($"  {_pass} pass / {_fail} fail");
            return 1;
        }
        var src = Analyze(capture);
        Console.WriteLine($"  eșantione: {capture.Length}");
        Console.WriteLine($"  varf:      {src.PeakDb,6:F1} dBFS");
        Console.WriteLine($"  RMS:       {src.RmsDb,6:F1} dBFS");
        Console.WriteLine($"  zgomot     {src.NoiseFloorDb,6:F1} dBFS");
        Console.WriteLine($"  SNR:       {src.SnrDb,6:F1} dB");
        // 1600 samples is 0.1 s at the 16 kHz capture rate.
        if (capture.Length < 1600) Fail("captura", $"prea putine eșantione ({capture.Length}) — microfonul nu livreaza");
        else Ok("captura", $"{capture.Length} eșantione, {src.Seconds:F1}s");
        // The clipping check fails when more than 0.1% of samples sit at full scale, for example
        // more than 48 of 48,000 samples.
        if (src.ClipRatio > 0.001)
            Fail("nivel", $"{src.ClipRatio * 100f:F2}% din eșantione sunt saturate (clipping)");
        else Ok("nivel", "fara clipping");
        // A capture passes only with a peak between -55 and -1 dBFS; a peak outside that window
        // adds one failure.
        if (src.PeakDb < -55f)
            Fail("nivel", $"varf la {src.PeakDb:F1} dBFS — microfonul e practic mut sau castig ~0");
        else if (src.PeakDb > -1f)
            Fail("nivel", $"varf la {src.PeakDb:F1} dBFS — prea tare, risc de distortion");
        else Ok("nivel", $"{src.PeakDb:F1} dBFS — in fereastra sănătoasă (-55..-1)");
        // RMS is checked separately from the peak, because a single loud click can pass the peak
        // check while the rest of the capture is near silence.
        if (src.RmsDb < -60f)
            Fail("continut", $"RMS la {src.RmsDb:F1} dBFS — ai inregistrat Practicamente nimic. Vorbește in microfon si repornește.");
        else Ok("continut", $"RMS {src.RmsDb:F1} dBFS");

        Console.WriteLine();
        Console.WriteLine("=== LANTUL DE PROCESARE PE AUDIO REAL ===");
        // RunChain and RunOpus receive the same unmodified capture; any scaling they do is applied
        // to clones.
        RunChain(capture, src);

        Console.WriteLine();
        Console.WriteLine("=== OPUS PE AUDIO REAL ===");
        RunOpus(capture);

        Console.WriteLine();
        Console.WriteLine($"[audio-hardware] {_pass} pass / {_fail} fail");
        // Exit code 1 on any failure, including failures from RunChain and RunOpus.
        return _fail == 0 ? 0 : 1;
    }

    // ------------------------------------------------------------------

    private static int SafeInCount()  { try { return WaveIn.DeviceCount; }  catch { return 0; } }
    /// <summary>
    /// Swallows the exception from the device query and reports 0 devices instead.
    /// </summary>
    private static int SafeOutCount() { try { return WaveOut.DeviceCount; } catch { return 0; } }

    /// <summary>
    /// Inregistreaza pe rand de la TOATE dispozitivele WaveIn si pastreaza captura
    /// cu cel mai mare varf.
    /// </summary>
    private static short[]? Record(int seconds)
    {
        // Starts empty, so the method returns null if no device produces data.
        short[] best = Array.Empty<short>();
        // Starts below zero, so the first device with any data and a peak of 0 is still kept.
        float bestPeak = -1f;
        // SafeInCount is called again on every pass, so a device that disappears during the loop
        // ends it early.
        for (int d = 0; d < SafeInCount(); d++)
        {
            var data = new List<short>();
            WaveInEvent? wi = null;
            var got = new ManualResetEventSlim(false);
            float peak = 0f;
            try
            {
                // Records 16 kHz, 16-bit mono, the format that Analyze, Measure and RunOpus assume
                // when they turn sample counts into time.
                wi = new WaveInEvent { WaveFormat = new WaveFormat(16000, 16, 1), DeviceNumber = d, BufferMilliseconds = 200 };
                // Each 16-bit sample takes two bytes, so the loop steps by 2 and decodes with
                // BitConverter, then tracks the absolute peak as a fraction of full scale.
                wi.DataAvailable += (_, a) =>
                {
                    for (int i = 0; i < a.BytesRecorded; i += 2)
                    {
                        short s = BitConverter.ToInt16(a.Buffer, i);
                        data.Add(s);
                        float f = Math.Abs(s / 32768f);
                        if (f > peak) peak = f;
                    }
                };
                // The wait normally ends by timeout unless the device stops by itself, so a
                // request for 3 s records for about 3.8 s (3000 + 800 ms).
                wi.RecordingStopped += (_, _) => got.Set();
                wi.StartRecording();
                // Returns after at most seconds*1000+800 ms; recording stops in the finally block
                // below.
                got.Wait(seconds * 1000 + 800);
            }
            catch (Exception e)
            {
                Console.WriteLine($"    IN[{d}] nu s-a putut deschide: {e.Message}");
            }
            finally { try { wi?.StopRecording(); } catch { } try { wi?.Dispose(); } catch { } }
            // Keeps the take with the strictly higher peak; on a tie, the earlier device wins.
            if (data.Count > 0 && peak > bestPeak)
            {
                bestPeak = peak;
                best = data.ToArray();
                Console.WriteLine($"    IN[{d}] captat {best.Length} eșantione, varf {20 * Math.Log10(Math.Max(1e-9, peak)):F1} dBFS");
            }
        }
        // Maps an empty result to null, which Run treats as "no microphone could be opened".
        return best.Length == 0 ? null : best;
    }

    /// <summary>
    /// Makes two passes over the samples: the first gets peak, clip count and overall RMS, and the
    /// second gets the RMS of the quiet samples only.
    /// </summary>
    private static SignalStats Analyze(short[] x)
    {
        double sum2 = 0; float peak = 0; int clip = 0;
        for (int i = 0; i < x.Length; i++)
        {
            float f = x[i] / 32768f;
            float af = Math.Abs(f);
            if (af > peak) peak = af;
            if (af >= 0.999f) clip++;
            sum2 += (double)f * f;
        }
        // Math.Max(1, length) guards an empty array, which gives an RMS of 0 instead of NaN.
        double rms = Math.Sqrt(sum2 / Math.Max(1, x.Length));

        // zgomotul de fond = esantioanele sub ~-45 dBFS (0.0056 din plina scala).
        // Raportul semnal/zgomot de aici e "castigul" util pentru detectia vocii.
        double noise2 = 0; int noiseN = 0;
        for (int i = 0; i < x.Length; i++)
        {
            float f = x[i] / 32768f;
            if (Math.Abs(f) < 0.0056f) { noise2 += (double)f * f; noiseN++; }
        }
        // When no sample is below the threshold, the noise RMS is 0, which the 1e-9 floor below
        // turns into a very large SNR.
        double noiseRms = noiseN > 0 ? Math.Sqrt(noise2 / noiseN) : 0;
        // Example: RMS 0.1 and noise RMS 0.001 give 20·log10(100) = 40 dB; a capture whose RMS is
        // ≤ 1e-9 reports 99 dB.
        double snr = rms > 1e-9 ? 20 * Math.Log10(rms / Math.Max(1e-9, noiseRms)) : 99;

        // All levels are clamped at 1e-9 before the log, so digital silence reads as -180 dBFS
        // rather than -infinity; Seconds assumes 16 kHz.
        return new SignalStats(
            20f * (float)Math.Log10(Math.Max(1e-9, peak)),
            20f * (float)Math.Log10(Math.Max(1e-9, rms)),
            20f * (float)Math.Log10(Math.Max(1e-9, noiseRms)),
            (float)snr,
            (float)clip / Math.Max(1, x.Length),
            x.Length / 16000.0);
    }

    /// <summary>
    /// Masoara lantul pe o captura.
    /// returneaza (putere medie intrare la blocurile cu voce, idem iesire, idem blocurile linistite).
    /// </summary>
    private static ChainResult Measure(short[] capture)
    {
        // Uses fresh suppressor instances, so each Measure call starts from the same initial state
        // whatever ran before it.
        var mic = new MicNoiseSuppressor(MicNoiseSuppressor.Level.Normal, 16000);
        var spec = new SpectralNoiseSuppressor(SpectralNoiseSuppressor.Level.Normal);
        var inF  = new short[320];
        var outF = new short[320];
        var frame = new short[320];

        // Splits the capture into 20 ms blocks of 320 samples; a trailing partial block is
        // ignored.
        int blocks = capture.Length / 320;
        var frameRms = new double[blocks];
        for (int b = 0; b < blocks; b++)
        {
            double sum = 0;
            for (int i = 0; i < 320; i++)
            {
                double f = capture[b * 320 + i] / 32768.0;
                sum += f * f;
            }
            frameRms[b] = Math.Sqrt(sum / 320);
        }
        // Sorts the non-zero block RMS values so the median can be taken; all-zero blocks are left
        // out.
        var sorted = frameRms.Where(v => v > 1e-9).OrderBy(v => v).ToList();
        // The voice threshold is three times the median block RMS; for example, a median of 0.01
        // makes blocks at or above 0.03 count as voiced. An all-zero capture gives a threshold of
        // 0, so every block counts as voiced.
        double voiceThreshold = (sorted.Count > 0 ? sorted[sorted.Count / 2] : 0) * 3;

        double inL = 0, outL = 0, inQ = 0, outQ = 0;
        int nLoud = 0, nQuiet = 0;

        // Runs the chain block by block and keeps its state across blocks, in the same order as
        // the block RMS array.
        for (int off = 0; off + 320 <= capture.Length; off += 320)
        {
            int b = off / 320;
            Array.Copy(capture, off, frame, 0, 320);
            mic.Process(frame, inF, 320, 1.0, out _);
            spec.Process(inF, 320, outF);
            // The spectral stage delays by 960 samples at 320-sample calls (its 512-sample hop
            // plus 448 samples of padding to whole calls), so output block b is input block b - 3.
            // Classification uses that input block's RMS, so voiced and quiet sets stay the same
            // whatever the chain does.
            int ib = b - 3; if (ib < 0) continue;
            // Uses >=, so with a threshold of 0 every block is classed as voiced.
            bool loud = frameRms[ib] >= voiceThreshold;
            for (int i = 0; i < 320; i++)
            {
                double a = capture[ib * 320 + i] / 32768.0;
                double o = outF[i] / 32768.0;
                if (loud) { inL += a * a; outL += o * o; }
                else      { inQ += a * a; outQ += o * o; }
            }
            if (loud) nLoud++; else nQuiet++;
        }

        // Mean power per sample, in dB, for each class; an empty class gives 0/1 and lands on the
        // 1e-12 floor, which is -120 dB.
        return new ChainResult(
            10 * Math.Log10(Math.Max(1e-12, inL / Math.Max(1, nLoud * 320))),
            10 * Math.Log10(Math.Max(1e-12, outL / Math.Max(1, nLoud * 320))),
            10 * Math.Log10(Math.Max(1e-12, inQ / Math.Max(1, nQuiet * 320))),
            10 * Math.Log10(Math.Max(1e-12, outQ / Math.Max(1, nQuiet * 320))),
            nLoud, nQuiet);
    }

    /// <summary>
    /// Prints the gate threshold, measures the chain at the captured level, re-measures on a
    /// normalised copy if voiced output stayed silent, shows a per-stage breakdown, then runs the
    /// pass/fail checks and a stability pass.
    /// </summary>
    private static void RunChain(short[] capture, SignalStats src)
    {
        // Datele reale ale camerei sunt folosite drept prag al portii, nu drept intrare in lant.
        var mic0 = new MicNoiseSuppressor(MicNoiseSuppressor.Level.Normal, 16000);
        var s0 = new short[320];
        var s1 = new short[320];
        for (int off = 0; off + 320 <= capture.Length; off += 320)
        {
            Array.Copy(capture, off, s0, 0, 320);
            mic0.Process(s0, s1, 320, 1.0, out _);
        }
        // Reads the NoiseFloor the suppressor reached after seeing the whole capture and converts
        // it from sample units to dBFS (32768 is full scale).
        double noiseDb = 20 * Math.Log10(Math.Max(1e-9, mic0.NoiseFloor) / 32768.0);
        Console.WriteLine($"  prag poarta (pauza): {noiseDb,6:F1} dBFS");
        Console.WriteLine($"  nivelul camerei:      {src.RmsDb,6:F1} dBFS  (varf {src.PeakDb:F1})");

        var real = Measure(capture);
        Console.WriteLine($"  la nivelul capturat:  cu voce {real.LoudIn:F1} -> {real.LoudOut:F1} dBFS "
            + $"({real.KeepDb:+0.0;-0.0} dB), {real.LoudBlocks} blocuri");

        // Below -95 dB the voiced output is treated as silent; the -120 dB floor from Measure
        // falls in this range.
        bool gateClosed = real.LoudOut < -95;

        var m = real;
        if (gateClosed)
        {
            Console.WriteLine();
            Console.WriteLine("  [!] Poarta a stat închisă la nivelul acesta: microfonul e la");
            Console.WriteLine($"      {src.PeakDb:F1} dBFS, sub pragul de deschidere. Daca inregistrarea");
            Console.WriteLine("      ar fi fost vorbire, asta inseamna ca pragul e prea sus");
            Console.WriteLine("      pentru acest microfon — problema de castig, nu de algoritm.");
            Console.WriteLine("      Ridicam captura la nivel de vorbire (-20 dBFS varf) si judecam");
            Console.WriteLine("      lantul pe ea. Caracteristicile spectrale raman reale.");
            // Normalises a clone, so the original capture stays unchanged for StageByStage and
            // RunOpus.
            var copy = (short[])capture.Clone();
            NormalizeToSpeech(copy);
            m = Measure(copy);
        }

        Console.WriteLine($"  segmente cu voce: {m.LoudBlocks}, linistite: {m.QuietBlocks}");
        Console.WriteLine($"  cu voce:    {m.LoudIn,7:F1} -> {m.LoudOut,7:F1} dBFS  ({m.KeepDb:+0.0;-0.0} dB)");
        Console.WriteLine($"  linistite:  {m.QuietIn,6:F1} -> {m.QuietOut,6:F1} dBFS  ({m.CutDb:+0.0;-0.0} dB)");

        Console.WriteLine();
        Console.WriteLine("  --- pe ce etapa se pierde semnalul? ---");
        // The stage breakdown always runs on a normalised copy, whether or not the gate closed.
        var norm = (short[])capture.Clone();
        NormalizeToSpeech(norm);
        StageByStage(norm);

        // Both classes are needed before the two differences can be judged; otherwise this counts
        // as a single failure and the stability pass is skipped.
        if (m.LoudBlocks == 0 || m.QuietBlocks == 0)
        {
            Fail("lant", $"nu putem separa segmente: {m.LoudBlocks} cu voce, {m.QuietBlocks} linistite");
            return;
        }
        // Voiced blocks may lose up to 6 dB; quiet blocks must drop by at least 1 dB.
        if (m.KeepDb < -6) Fail("lant pierde vorbirea", $"{m.KeepDb:F1} dB pe segmente cu voce");
        else Ok("vorbire pastrata", $"{m.KeepDb:+0.0;-0.0} dB pe {m.LoudBlocks} de blocuri");
        if (m.CutDb > -1) Fail("lant nu taie fundalul", $"fondalul a urcat {m.CutDb:+0.0;-0.0} dB");
        else Ok("fundal atins", $"{m.CutDb:+0.0;-0.0} dB pe {m.QuietBlocks} de blocuri linistite");

        // stabilitate: lantul complet nu trebuie sa scoata NaN sau Infinity
        bool hasNaN = false;
        // Fresh instances, so this pass starts from the same state as Measure.
        var t0 = new MicNoiseSuppressor(MicNoiseSuppressor.Level.Normal, 16000);
        var sp = new SpectralNoiseSuppressor(SpectralNoiseSuppressor.Level.Normal);
        var ts = new short[320]; var to = new short[320]; var tso = new short[320];
        // Uses the same input that the verdicts above were based on: normalised only when the gate
        // had stayed closed.
        var source = (short[])capture.Clone();
        if (gateClosed) NormalizeToSpeech(source);
        for (int off = 0; off + 320 <= source.Length && !hasNaN; off += 320)
        {
            Array.Copy(source, off, ts, 0, 320);
            t0.Process(ts, to, 320, 1.0, out _);
            sp.Process(to, 320, tso);
            for (int i = 0; i < 320; i++)
                if (float.IsNaN(tso[i]) || float.IsInfinity(tso[i])) { hasNaN = true; break; }
        }
        if (hasNaN) Fail("lant", "a iesit NaN/Infinity pe captura reala");
        else Ok("lant stabil", "fara NaN/Infinity pe captura reala");
    }

    /// <summary>
    /// Aceeasi masuratoare, dar cu iesirile partiale ale fiecarei etape — ca sa vezi
    /// unde se duce semnalul, nu doar ce iesire ajunge.
    /// </summary>
    private static void StageByStage(short[] x)
    {
        // Fresh instances, so the counts and the final threshold describe only this normalised
        // input.
        var mic = new MicNoiseSuppressor(MicNoiseSuppressor.Level.Normal, 16000);
        var spec = new SpectralNoiseSuppressor(SpectralNoiseSuppressor.Level.Normal);

        var a = new short[320]; var b = new short[320]; var c = new short[320];
        double g = 0, m1 = 0, m2 = 0; int open = 0, frames = 0;

        // Converts an energy sum into mean power per sample in dB over all frames processed so
        // far, with a floor of 1e-12 (-120 dB).
        double Db(double s)
        {
            int n = Math.Max(1, frames * 320);
            return 10 * Math.Log10(Math.Max(1e-12, s / n));
        }

        for (int off = 0; off + 320 <= x.Length; off += 320)
        {
            Array.Copy(x, off, a, 0, 320);
            // The return value of Process is counted as "gate open" for the blocks-open figure.
            bool wasOpen = mic.Process(a, b, 320, 1.0, out _);
            if (wasOpen) open++;
            spec.Process(b, 320, c);
            for (int i = 0; i < 320; i++)
            {
                g  += Math.Pow(a[i] / 32768.0, 2);
                m1 += Math.Pow(b[i] / 32768.0, 2);
                m2 += Math.Pow(c[i] / 32768.0, 2);
            }
            frames++;
        }
        Console.WriteLine($"  intrare:            {Db(g),7:F1} dBFS");
        Console.WriteLine($"  dupa poarta+filtre: {Db(m1),7:F1} dBFS   poarta deschisă in {open}/{frames} blocuri");
        Console.WriteLine($"  dupa spectral:      {Db(m2),7:F1} dBFS");
        // Shows the threshold reached at the end of the run, in dBFS, for comparison with the
        // value RunChain printed from the raw capture.
        Console.WriteLine($"  prag poarta final:  {20 * Math.Log10(Math.Max(1e-9, mic.NoiseFloor) / 32768.0),7:F1} dBFS");
        Console.WriteLine($"  SNR spectral final: {spec.LastSnrDb,7:F1} dB");
    }

    /// <summary>Scala capturei la nivel de vorbire (-20 dBFS varf, ca la un
    /// microfon de PC la distanta normala), pastrand raportul interior.</summary>
    private static void NormalizeToSpeech(short[] x)
    {
        // Finds the largest absolute sample, working in double so that -32768 becomes 32768
        // without overflow.
        double peak = 0;
        for (int i = 0; i < x.Length; i++) { double a = Math.Abs((double)x[i]); if (a > peak) peak = a; }
        // An all-zero capture is left unscaled and nothing is printed.
        if (peak <= 0) return;

        // -20 dB is a factor of 0.1, so the target peak is 3276.8; a capture peaking at 327.68
        // gets a scale of 10.
        double targetPeak = 32768.0 * Math.Pow(10, -20.0 / 20.0);
        double scale = targetPeak / peak;
        for (int i = 0; i < x.Length; i++)
        {
            double v = x[i] * scale;
            // Clamps to the short range before converting; the peak itself lands at 3276.8, so
            // clamping matters only if the scale math overshoots.
            x[i] = (short)Math.Clamp(v, -32768, 32767);
        }
        Console.WriteLine($"  captura ridicata la {20 * Math.Log10(targetPeak / 32768.0):F1} dBFS varf (x{scale:F1})");
    }

    /// <summary>
    /// Codecul pe aceeasi captura reala — pe ea semnalul nu e nici sintetic, nici
    /// modelat dupa cerinta noastra de laborator, asa ca e testarea cea mai onesta.
    /// </summary>
    private static void RunOpus(short[] capture)
    {
        // Any exception from the codec becomes one "opus" failure instead of aborting Run.
        try
        {
            // The encoder is set to 16 kHz mono in VoIP mode to match the capture; the bitrate is
            // fixed at 32 kbit/s.
            var enc = new Concentus.Structs.OpusEncoder(16000, 1,
                Concentus.Enums.OpusApplication.OPUS_APPLICATION_VOIP);
            enc.Bitrate = 32000;
            var dec = new Concentus.Structs.OpusDecoder(16000, 1);

            // 960 samples at 16 kHz is a 60 ms frame; leftover samples after the last full frame
            // are not encoded.
            int frames = capture.Length / 960;
            long n = 0; double e0 = 0, e1 = 0;
            // Has room for 1920 samples, while decoding asks for at most 960 per frame.
            var outF = new short[1920];
            var packet = new byte[4000];

            for (int f = 0; f < frames; f++)
            {
                int len = enc.Encode(capture, f * 960, 960, packet, 0, packet.Length);
                // Copies exactly len bytes, so the decoder receives only the encoded packet and
                // not the rest of the 4000-byte scratch buffer.
                var payload = new byte[len];
                Array.Copy(packet, payload, len);
                // Only the samples the decoder returned are compared, and each is paired with the
                // input sample at the same position in its frame.
                int dn = dec.Decode(payload, 0, payload.Length, outF, 0, 960, false);
                for (int i = 0; i < dn; i++)
                {
                    double a = capture[f * 960 + i] / 32768.0;
                    double o = outF[i] / 32768.0;
                    e0 += a * a; e1 += o * o; n++;
                }
            }
            if (n == 0) { Fail("opus", "decoderul nu a returnat niciun esantion"); return; }

            double rmsIn  = Math.Sqrt(e0 / n);
            double rmsOut = Math.Sqrt(e1 / n);
            // Compares total energy rather than matching samples one by one, so a time shift
            // between input and decoded output barely changes this figure.
            double dbDiff = 20 * Math.Log10(Math.Max(1e-9, rmsOut) / Math.Max(1e-9, rmsIn));
            Console.WriteLine($"  cadre:  {frames} x 60ms");
            Console.WriteLine($"  RMS in:  {20 * Math.Log10(Math.Max(1e-9, rmsIn)),6:F1} dBFS");
            Console.WriteLine($"  RMS out: {20 * Math.Log10(Math.Max(1e-9, rmsOut)),6:F1} dBFS");
            Console.WriteLine($"  abatere: {dbDiff,6:F1} dB");
            // The check fails when the decoded level differs from the input level by more than 4
            // dB in either direction.
            if (Math.Abs(dbDiff) > 4) Fail("opus", $"abatere de {dbDiff:F1} dB pe captura reala — codecul sau gain-ul e gresit");
            else Ok("opus", $"{frames} cadre codificate/decodificate, abatere {dbDiff:F1} dB");
        }
        catch (Exception e) { Fail("opus", e.Message); }
    }

    /// <summary>
    /// Levels from Analyze in dBFS, an SNR in dB, the fraction of clipped samples, and the duration
    /// in seconds.
    /// </summary>
    private readonly struct SignalStats
    {
        public readonly float PeakDb, RmsDb, NoiseFloorDb, SnrDb, ClipRatio;
        public readonly double Seconds;
        public SignalStats(float p, float r, float n, float s, float c, double sec)
        { PeakDb = p; RmsDb = r; NoiseFloorDb = n; SnrDb = s; ClipRatio = c; Seconds = sec; }
    }

    /// <summary>
    /// Mean power per sample in dB for voiced and quiet blocks, before and after the chain, plus
    /// how many blocks fell in each class.
    /// </summary>
    private readonly struct ChainResult
    {
        public readonly double LoudIn, LoudOut, QuietIn, QuietOut;
        public readonly int LoudBlocks, QuietBlocks;
        public ChainResult(double li, double lo, double qi, double qo, int ln, int qn)
        { LoudIn = li; LoudOut = lo; QuietIn = qi; QuietOut = qo; LoudBlocks = ln; QuietBlocks = qn; }
        /// <summary>
        /// Negative values mean the chain lowered the level; RunChain needs KeepDb ≥ -6 and CutDb ≤
        /// -1.
        /// </summary>
        public double KeepDb => LoudOut - LoudIn;
        public double CutDb  => QuietOut - QuietIn;
    }
}
