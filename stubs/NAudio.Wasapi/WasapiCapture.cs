// Stand-in for NAudio.Wasapi's WasapiCapture (WASAPI is not on Linux/Mono): opens the capture end
// of the process's virtual audio cable, whose mix format is 48 kHz mono 32-bit float.
using System;
using NAudio.Wave;

namespace NAudio.CoreAudioApi;

public class WasapiCapture : IDisposable
{
    private readonly MMDevice _device;
    private bool _disposed;

    public WasapiCapture(MMDevice captureDevice) { _device = captureDevice; }

    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 1);

    public void StartRecording()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(WasapiCapture));
        if (_device.DataFlow != DataFlow.Capture) throw new InvalidOperationException("Not a capture device: " + _device.FriendlyName);
    }

    public void StopRecording() { }

    public void Dispose() => _disposed = true;
}
