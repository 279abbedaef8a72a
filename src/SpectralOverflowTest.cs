/*
 * Console self-check for SpectralNoiseSuppressor. It checks that no Process call writes more
 * samples than requested, that the engine's spectral buffer equals one 960-sample frame, that
 * 500-call runs with 960- and 320-sample frames throw nothing, and that an undersized output
 * buffer is rejected with ArgumentException. Run counts failures and returns 0 when all pass,
 * otherwise 1.
 */
namespace GalriTro;

/// <summary>
/// Test de overflow pentru SpectralNoiseSuppressor folosind cadre de 960
/// esantioane (cadrul motorului).
/// </summary>
internal static class SpectralOverflowTest
{
    public static int Run()
    {
        int fails = 0;
        // 960 = cadrul motorului audio.
        const int FrameSamples = 960;
        const short Sentinel = 12345;

        Console.WriteLine($"[spectral-overflow] cadru={FrameSamples}, Hop=512");

        // A fixed seed makes the input frames the same on every run.
        var rnd = new Random(1234);
        var frame = new short[FrameSamples];
        for (int i = 0; i < frame.Length; i++) frame[i] = (short)rnd.Next(-8000, 8000);

        var s = new SpectralNoiseSuppressor(SpectralNoiseSuppressor.Level.Normal);

        // 200 de cadre la rand; maximul scris intr-un apel.
        const int Iters = 200;
        int maxWritten = 0;
        for (int it = 0; it < Iters; it++)
        {
            // The buffer is 512 samples larger than the request and prefilled with the sentinel.
            // The first index still holding the sentinel marks how far Process wrote, or the full
            // length if none remains.
            var buf = new short[FrameSamples + 512];
            for (int i = 0; i < buf.Length; i++) buf[i] = Sentinel;
            s.Process(frame, FrameSamples, buf);
            int w = buf.Length;
            for (int i = 0; i < buf.Length; i++) if (buf[i] == Sentinel) { w = i; break; }
            if (w > maxWritten) maxWritten = w;
        }

        var capacity = FrameSamples;
        // Reads the engine's output capacity, which the check below expects to equal exactly one
        // frame.
        var allocated = EngineSpectralCapacity();
        Console.WriteLine($"  scris intr-un apel:        {maxWritten} din ceruti {FrameSamples}");
        Console.WriteLine($"  buffer alocat in motor:    {allocated}");

        if (maxWritten > capacity)
        { Console.WriteLine($"  FAIL apelul scrie {maxWritten} > {capacity} — contractul nu se respecta"); fails++; }
        else Console.WriteLine($"  OK   apelul nu scrie niciodata peste {capacity}");

        if (allocated != FrameSamples)
        { Console.WriteLine($"  FAIL motorul aloca {allocated}, se astepta {FrameSamples}"); fails++; }
        else Console.WriteLine("  OK   motorul aloca exact cadrul, rezerva nu mai e necesara");

        fails += Sequence("960 esantioane (cadrul motorului)", FrameSamples, FrameSamples, rnd);
        // With 320-sample calls, a 512-sample block completes only partway through the second
        // call. There 320 samples are written and 192 are queued, and those 192 start the third
        // call's output.
        fails += Sequence("320 esantioane (20 ms la 16 kHz)", 320, 320, rnd);

        try
        {
            var bad = new SpectralNoiseSuppressor(SpectralNoiseSuppressor.Level.Normal);
            bad.Process(new short[320], 320, new short[100]);
            Console.WriteLine("  FAIL buffer prea mic acceptat in taciune");
            fails++;
        }
        catch (ArgumentException ex)
        {
            // Split keeps the text before the first apostrophe, or the whole message if it has
            // none.
            Console.WriteLine("  OK   buffer prea mic: " + ex.Message.Split('\'')[0].Trim());
        }

        Console.WriteLine("[spectral-overflow] " + (fails == 0 ? "PASSED" : fails + " FAILED"));
        return fails == 0 ? 0 : 1;
    }

    /// <summary>
    /// Uses a fresh suppressor and new random input on each of 500 calls; any exception counts as
    /// one failure.
    /// </summary>
    private static int Sequence(string label, int count, int capacity, Random rnd)
    {
        var s = new SpectralNoiseSuppressor(SpectralNoiseSuppressor.Level.Normal);
        var input = new short[count];
        var output = new short[capacity];
        try
        {
            for (int r = 0; r < 500; r++)
            {
                for (int i = 0; i < input.Length; i++) input[i] = (short)rnd.Next(-12000, 12000);
                s.Process(input, count, output);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"  FAIL {label}: {ex.GetType().Name}: {ex.Message}");
            return 1;
        }
        Console.WriteLine($"  OK   {label}: 500 de apeluri fara aruncari");
        return 0;
    }

    private static int EngineSpectralCapacity()
    {
        return BubuCallEngine.SpectralOutputCapacity;
    }
}
