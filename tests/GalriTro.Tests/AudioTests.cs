using GalriTro;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace GalriTro.Tests;

public class AudioTests
{
    [Fact] public void AudioSelfTestPasses() => Assert.Equal(0, AudioSelfTest.Run());
    [Fact] public void EchoSelfTestPasses() => Assert.Equal(0, EchoSelfTest.Run());
    [Fact] public void SpectralSelfTestPasses() => Assert.Equal(0, SpectralSelfTest.Run());
    [Fact] public void SpectralOverflowTestPasses() => Assert.Equal(0, SpectralOverflowTest.Run());

    // Speaks through the stand-in TTS into the virtual cable and records it back.
    [Fact] public void AcousticLoopbackTestPasses() => Assert.Equal(0, AcousticLoopbackTest.Run());

    [Theory]
    [InlineData(1f, 0)]
    // Shouted into the microphone the capture clips, down to -32768: the test fails it, without crashing.
    [InlineData(8f, 1)]
    public void AudioHardwareTestWhileSomeoneSpeaks(float loudness, int verdict)
    {
        // The test asks a person to speak for 3 s; here the cable's speaker plays words with pauses.
        string wav = Path.Combine(Path.GetTempPath(), "audio-hw-test-voice.wav");
        using (var tts = new System.Speech.Synthesis.SpeechSynthesizer { Rate = -5 })
        {
            tts.SetOutputToWaveFile(wav);
            tts.Speak("Unu. Doi. Trei. Patru. Cinci. Sase. Sapte. Opt. Noua. Zece.");
        }
        using var reader = new WaveFileReader(wav);
        using var speaker = new WaveOutEvent();
        speaker.Init(new VolumeSampleProvider(reader.ToSampleProvider()) { Volume = loudness }.ToWaveProvider());
        speaker.Play();
        Assert.Equal(verdict, AudioHardwareTest.Run());
    }

    [Fact]
    public void MicDiagnosticOpensTheMicrophoneAndSavesItsReport()
    {
        string report = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mic-diag.txt");
        File.Delete(report);
        // The diagnostic ends in a modal MessageBox: a timer on this thread answers it.
        using var timer = ChatUi.WhenOpen<Form>(f => { if (f.Text.Contains("diagnostic microfon")) f.Close(); });
        Assert.Equal(0, MicDiagnostic.Run());
        Assert.Contains("VERDICT: microfonul e accesibil", File.ReadAllText(report));
    }

    [Fact]
    public void SpectralSuppressorKeepsEverySampleAtTheEnginesFrameSize()
    {
        // Level.Off is a pure delay; at 960-sample calls (the call engine's frame) it is 960 samples.
        var s = new SpectralNoiseSuppressor(SpectralNoiseSuppressor.Level.Off);
        var rnd = new Random(1);
        var input = new short[960 * 20];
        for (int i = 0; i < input.Length; i++) input[i] = (short)rnd.Next(-8000, 8000);
        var output = new short[input.Length];
        var inF = new short[960];
        var outF = new short[960];
        for (int f = 0; f < 20; f++)
        {
            Array.Copy(input, f * 960, inF, 0, 960);
            s.Process(inF, 960, outF);
            Array.Copy(outF, 0, output, f * 960, 960);
        }
        for (int i = 960; i < output.Length; i++)
            Assert.InRange(output[i] - input[i - 960], -1, 1);
    }

    [Fact]
    public void EchoCancellerHoldsItsWeightsDuringDoubleTalk()
    {
        // The far end plays while a much louder, unrelated near-end voice speaks: the weights must
        // not adapt to it, already during the first calibration seconds.
        var aec = new AcousticEchoCanceller(0.1);
        var rnd = new Random(2);
        var far = new short[480];
        var mic = new short[480];
        var outp = new short[480];
        for (int b = 0; b < 20; b++)
        {
            for (int i = 0; i < 480; i++) { far[i] = (short)rnd.Next(-2000, 2000); mic[i] = (short)rnd.Next(-16000, 16000); }
            aec.PushReference(far, 480);
            aec.Process(mic, 480, outp);
        }
        Assert.True(aec.FarEndActive);
        Assert.False(aec.Adapting);
    }
}
