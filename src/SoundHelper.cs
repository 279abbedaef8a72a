/*
 * Synthesizes short notification sounds in memory as 16-bit mono PCM WAV data and plays them in
 * the background. Each Play method first asks CanPlay whether the user's settings allow that kind
 * of sound, while the Force variants skip the check. All of them hand the work to Task.Run, so
 * playback blocks a pool thread rather than the caller. Buzz, message and login sounds are
 * generated once and kept in static fields, while audible sounds are generated on every call.
 * Waveforms come from GenerateBuzzWav or GenerateToneWav and are wrapped by EncodeWav, and any
 * failure falls back to a system sound.
 */
using System.IO;
using System.Media;
using System.Text;

namespace GalriTro;

/// <summary>
/// Sunete generate programatic (fara fisiere externe):
///   - Buzz: sunet grav, patrunzator, cu vibrato (ca un buzz real)
///   - Mesaj: double-ding vesel
///   - Logare: acord ascendent
/// </summary>
public static class SoundHelper
{
    /// <summary>
    /// Cached WAV bytes, null until that sound is first played; the ??= in the play methods builds
    /// each one once and reuses it afterwards.
    /// </summary>
    private static byte[]? _buzzWav;
    private static byte[]? _messageWav;
    private static byte[]? _loginWav;

    /// <summary>
    /// Returns false when sounds are off globally or do-not-disturb is on; otherwise the per-kind
    /// flag decides. An unknown kind is allowed, and so is any sound when reading the settings
    /// throws.
    /// </summary>
    private static bool CanPlay(string kind)
    {
        try
        {
            var s = AppSettings.Current;
            if (!s.SoundsEnabled || s.DoNotDisturb) return false;
            return kind switch {
                "login" => s.SoundLogin,
                "message" => s.SoundMessage,
                "buzz" => s.SoundBuzz,
                "audible" => s.SoundAudible,
                _ => true,
            };
        }
        catch { return true; }
    }

    /// <summary>
    /// PlayBuzz is the settings-gated entry point; ForcePlayBuzz plays regardless of settings.
    /// </summary>
    public static void PlayBuzz()     { if (CanPlay("buzz")) ForcePlayBuzz(); }
    public static void ForcePlayBuzz()
    {
        Task.Run(() =>
        {
            // Any failure in generating or playing the buzz falls back to the Exclamation system
            // sound.
            try
            {
                _buzzWav ??= GenerateBuzzWav();
                using var ms = new MemoryStream(_buzzWav);
                using var player = new SoundPlayer(ms);
                // Load reads the in-memory WAV before PlaySync blocks this pool thread until the
                // sound ends, so the player and stream are disposed only after playback.
                player.Load();
                player.PlaySync();
            }
            catch { SystemSounds.Exclamation.Play(); }
        });
    }

    public static void ForcePlayMessage()
    {
        Task.Run(() =>
        {
            try
            {
                // A two-note ding: 880 Hz for 0.12 s at volume 0.6, then 1320 Hz for 0.16 s at
                // 0.5. Each tuple is (frequency in Hz, duration in s, volume as a fraction of full
                // scale).
                _messageWav ??= GenerateToneWav(new[] {
                    (880.0, 0.120, 0.6), (1320.0, 0.160, 0.5) });
                using var ms = new MemoryStream(_messageWav);
                using var player = new SoundPlayer(ms);
                player.Load();
                player.PlaySync();
            }
            catch { SystemSounds.Asterisk.Play(); }
        });
    }

    public static void ForcePlayLogin()
    {
        Task.Run(() =>
        {
            try
            {
                // A rising 440, 554, 659, 880 Hz arpeggio: three 80 ms notes, then a 200 ms top
                // note, about 0.44 s in total.
                _loginWav ??= GenerateToneWav(new[] {
                    (440.0, 0.080, 0.4), (554.0, 0.080, 0.4), (659.0, 0.080, 0.5), (880.0, 0.200, 0.6) });
                using var ms = new MemoryStream(_loginWav);
                using var player = new SoundPlayer(ms);
                player.Load();
                player.PlaySync();
            }
            catch { SystemSounds.Asterisk.Play(); }
        });
    }

    /// <summary>
    /// Same notes and same cache as ForcePlayMessage, but it plays only when the message-sound
    /// setting allows it.
    /// </summary>
    public static void PlayMessage()
    {
        if (!CanPlay("message")) return;
        Task.Run(() =>
        {
            try
            {
                _messageWav ??= GenerateToneWav(new[] {
                    (880.0, 0.120, 0.6), (1320.0, 0.160, 0.5) });
                using var ms = new MemoryStream(_messageWav);
                using var player = new SoundPlayer(ms);
                player.Load();
                player.PlaySync();
            }
            catch { SystemSounds.Asterisk.Play(); }
        });
    }

    public static void PlayLogin()
    {
        if (!CanPlay("login")) return;
        Task.Run(() =>
        {
            try
            {
                _loginWav ??= GenerateToneWav(new[] {
                    (440.0, 0.080, 0.4), (554.0, 0.080, 0.4), (659.0, 0.080, 0.5), (880.0, 0.200, 0.6) });
                using var ms = new MemoryStream(_loginWav);
                using var player = new SoundPlayer(ms);
                player.Load();
                player.PlaySync();
            }
            catch { SystemSounds.Asterisk.Play(); }
        });
    }

    /// <summary>Sunete "Audible" — generate programatic, scurte, vesele.</summary>
    public static void PlayAudible(string audibleId)
    {
        if (!CanPlay("audible")) return;
        Task.Run(() =>
        {
            try
            {
                // These WAVs are rebuilt on every call. In knock_knock, the middle (0.0, 0.120,
                // 0.0) note writes only zero samples, leaving a 120 ms gap between the two 180 Hz
                // knocks. Unknown ids yield null and play the Asterisk system sound instead.
                byte[]? wav = audibleId switch {
                    "fanfare" => GenerateToneWav(new[] {
                        (523.25, 0.120, 0.5), (659.25, 0.120, 0.5), (783.99, 0.140, 0.6), (1046.5, 0.400, 0.7) }),
                    "knock_knock" => GenerateToneWav(new[] {
                        (180.0, 0.080, 0.7), (0.0, 0.120, 0.0), (180.0, 0.080, 0.7) }),
                    "big_kiss" => GenerateToneWav(new[] {
                        (700.0, 0.060, 0.4), (1200.0, 0.080, 0.6), (1600.0, 0.220, 0.7) }),
                    "laughing_baby" => GenerateToneWav(new[] {
                        (600.0, 0.080, 0.5), (750.0, 0.080, 0.6), (600.0, 0.080, 0.5), (750.0, 0.080, 0.6), (900.0, 0.220, 0.6) }),
                    "rock_on" => GenerateToneWav(new[] {
                        (220.0, 0.140, 0.7), (330.0, 0.140, 0.7), (440.0, 0.320, 0.8) }),
                    "applause" => GenerateToneWav(new[] {
                        (300.0, 0.050, 0.5), (500.0, 0.050, 0.6), (350.0, 0.060, 0.5), (600.0, 0.060, 0.6), (400.0, 0.150, 0.6) }),
                    _ => null,
                };
                if (wav != null)
                {
                    using var ms = new MemoryStream(wav);
                    using var player = new SoundPlayer(ms);
                    player.Load();
                    player.PlaySync();
                }
                else
                {
                    SystemSounds.Asterisk.Play();
                }
            }
            catch { SystemSounds.Beep.Play(); }
        });
    }

    // ---------------------------------------------------------------
    //  Generator Buzz: sunet grav, patrunzator, cu vibrato
    // ---------------------------------------------------------------

    private static byte[] GenerateBuzzWav()
    {
        // At 22050 Hz, 0.45 s gives n = (int)(22050 × 0.45) = 9922 samples.
        const int sampleRate = 22050;
        const double duration = 0.45; // 450ms patrunzator
        int n = (int)(sampleRate * duration);
        var samples = new short[n];
        // Phase is accumulated rather than computed as sin(2π f t) because the frequency changes
        // every sample. Integrating keeps the waveform continuous while the ±35 Hz vibrato sweeps
        // it between 75 and 145 Hz.
        double phase = 0;

        for (int i = 0; i < n; i++)
        {
            double t = i / (double)sampleRate;

            // Frecventa de baza: 110 Hz (LA grav) cu vibrato rapid
            double vibrato = 35.0 * Math.Sin(2 * Math.PI * 35.0 * t); // vibrato 35 Hz
            double freq = 110.0 + vibrato;

            // Fereastra: atac rapid, decay
            double envelope = Math.Exp(-2.5 * t);

            // Sunet: sinusoidala + armonice ascutite (saw-like)
            phase += 2 * Math.PI * freq / sampleRate;
            // Raising |sin| to the power 0.65 while keeping its sign flattens the peaks toward a
            // square wave. For example, 0.5 becomes about 0.64, which adds harsh harmonics.
            double val = Math.Sin(phase);
            // Adaugam distorsiune usoara
            val = Math.Sign(val) * Math.Pow(Math.Abs(val), 0.65);

            // The exp(-2.5 t) envelope falls to about 0.32 by the last sample, and the 0.75 factor
            // caps peaks near 24575, inside the short range.
            samples[i] = (short)(val * envelope * 32767 * 0.75);
        }

        return EncodeWav(samples, sampleRate);
    }

    // ---------------------------------------------------------------
    //  Generator tone: succesiune de note
    // ---------------------------------------------------------------

    private static byte[] GenerateToneWav(params (double freq, double duration, double vol)[] notes)
    {
        const int sampleRate = 22050;
        double totalDur = 0;
        // Total length is the sum of the note durations, for example 0.28 s for the message sound,
        // which is about 6174 samples.
        foreach (var (_, d, _) in notes) totalDur += d;
        int total = (int)(sampleRate * totalDur);
        var samples = new short[total];

        int pos = 0;
        foreach (var (freq, dur, vol) in notes)
        {
            int count = (int)(sampleRate * dur);
            // The pos + i < total guard keeps writes inside the array when truncating the summed
            // duration yields fewer samples than the per-note counts add up to.
            for (int i = 0; i < count && pos + i < total; i++)
            {
                // t restarts at zero for each note, so every note begins at phase zero. Its
                // envelope 1 - t/dur falls linearly from 1 toward 0, for example to 0.5 halfway
                // through.
                double t = i / (double)sampleRate;
                double envelope = 1.0 - (t / dur);
                double val = Math.Sin(2 * Math.PI * freq * t);
                // Peak amplitude is 32767 × vol, so vol 0.6 gives about 19660.
                samples[pos + i] = (short)(val * envelope * 32767 * vol);
            }
            pos += count;
        }

        return EncodeWav(samples, sampleRate);
    }

    // ---------------------------------------------------------------
    //  WAV encoder
    // ---------------------------------------------------------------

    private static byte[] EncodeWav(short[] samples, int sampleRate)
    {
        // Writes a 44-byte RIFF/WAVE header followed by the samples. BinaryWriter emits
        // little-endian integers, as WAV requires, and writing a byte array adds no length prefix.
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);

        int dataSize = samples.Length * 2;
        // The RIFF size counts everything after "RIFF" and this field: 36 header bytes plus the
        // data. For example, 9922 buzz samples give 19844 data bytes and a value of 19880.
        int fileSize = 36 + dataSize;

        w.Write(Encoding.ASCII.GetBytes("RIFF"));
        w.Write(fileSize);
        w.Write(Encoding.ASCII.GetBytes("WAVE"));

        w.Write(Encoding.ASCII.GetBytes("fmt "));
        w.Write(16);                        // PCM header size
        w.Write((short)1);                  // PCM format
        w.Write((short)1);                  // mono
        w.Write(sampleRate);                // sample rate
        // Mono 16-bit means 2 bytes per sample frame, so the byte rate is 44100 per second at
        // 22050 Hz.
        w.Write(sampleRate * 2);            // byte rate
        w.Write((short)2);                  // block align
        w.Write((short)16);                 // bits per sample

        w.Write(Encoding.ASCII.GetBytes("data"));
        w.Write(dataSize);
        foreach (var sample in samples) w.Write(sample);

        return ms.ToArray();
    }
}
