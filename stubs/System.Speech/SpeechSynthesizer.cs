// Stand-in for System.Speech's SpeechSynthesizer (System.Speech is not in Mono): the text is spoken
// by Debian's espeak-ng into the WAV file set with SetOutputToWaveFile (22050 Hz mono 16-bit PCM).
// The default voice is Romanian, the language of the program.
using System.Diagnostics;
using System.Text;

namespace System.Speech.Synthesis;

public sealed class SpeechSynthesizer : IDisposable
{
    private int _rate, _volume = 100;
    private string? _waveFile;

    /// <summary>-10 (slowest) .. 10 (fastest); 0 is the voice's normal speed.</summary>
    public int Rate
    {
        get => _rate;
        set => _rate = value >= -10 && value <= 10 ? value : throw new ArgumentOutOfRangeException(nameof(value));
    }

    /// <summary>0 .. 100; 100 is full, undistorted level (espeak-ng amplitude 100).</summary>
    public int Volume
    {
        get => _volume;
        set => _volume = value >= 0 && value <= 100 ? value : throw new ArgumentOutOfRangeException(nameof(value));
    }

    public void SetOutputToWaveFile(string path) => _waveFile = path ?? throw new ArgumentNullException(nameof(path));

    public void Speak(string textToSpeak)
    {
        if (_waveFile == null) throw new InvalidOperationException("No output: call SetOutputToWaveFile first.");
        // espeak-ng speaks 175 words/min normally; as in SAPI, +10 is three times faster and -10 three times slower.
        int wpm = (int)Math.Round(175 * Math.Pow(3, _rate / 10.0));
        var psi = new ProcessStartInfo("espeak-ng", $"-v ro -s {wpm} -a {_volume} -w \"{_waveFile}\" --stdin")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardError = true,
        };
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("espeak-ng did not start");
        var text = new UTF8Encoding(false).GetBytes(textToSpeak ?? "");
        p.StandardInput.BaseStream.Write(text, 0, text.Length);
        p.StandardInput.Close();
        string err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException("espeak-ng: " + err.Trim());
    }

    public void Dispose() { }
}
