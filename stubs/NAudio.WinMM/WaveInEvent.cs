// Stand-in for NAudio.WinMM's WaveInEvent (winmm.dll is not on Linux/Mono): records the process's
// virtual audio cable (LoopbackCable) in real time, as 16-bit PCM in the format asked for.
using System;
using System.Collections.Generic;
using System.Threading;

namespace NAudio.Wave;

/// <summary>
/// Records the loopback cable on a background thread, one block of BufferMilliseconds at a time,
/// and raises DataAvailable and RecordingStopped on that thread. GetCapabilities here always
/// reports two channels, unlike NAudio, which reports the device's own count. StartRecording here
/// does not check whether recording is already running and starts another thread, whereas NAudio
/// throws InvalidOperationException.
/// </summary>
public class WaveInEvent : IDisposable
{
    private Thread? _thread;
    private readonly ManualResetEvent _stop = new(false);

    public static int DeviceCount => LoopbackCable.DeviceCount;

    public static WaveInCapabilities GetCapabilities(int devNumber)
    {
        LoopbackCable.CheckDevice(devNumber, "waveInGetDevCaps");
        return new WaveInCapabilities(LoopbackCable.ProductName, 2);
    }

    public int DeviceNumber { get; set; }
    public WaveFormat WaveFormat { get; set; } = new WaveFormat(8000, 16, 1);
    public int BufferMilliseconds { get; set; } = 100;

    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording()
    {
        LoopbackCable.CheckDevice(DeviceNumber, "waveInOpen");
        var format = WaveFormat;
        // The cable's "microphone" delivers 16-bit PCM only.
        if (format.Encoding != WaveFormatEncoding.Pcm || format.BitsPerSample != 16)
            throw new MmException(MmResult.WaveBadFormat, "waveInOpen");
        _stop.Reset();
        int ms = BufferMilliseconds;
        _thread = new Thread(() => CaptureThread(format, ms)) { IsBackground = true, Name = "WaveInEvent" };
        _thread.Start();
    }

    public void StopRecording()
    {
        var t = _thread;
        if (t == null) return;
        _stop.Set();
        // Once this returns, no more DataAvailable comes (unless called from a DataAvailable handler).
        if (t != Thread.CurrentThread) t.Join();
        _thread = null;
    }

    public void Dispose() => StopRecording();

    private void CaptureThread(WaveFormat format, int bufferMs)
    {
        Exception? error = null;
        try
        {
            int cableBlock = LoopbackCable.Rate * bufferMs / 1000;
            int frames = format.SampleRate * bufferMs / 1000;
            var heard = new float[cableBlock];
            var converted = new List<float>();
            var rate = new RateConverter(LoopbackCable.Rate, format.SampleRate);
            var noise = new Random();
            long pos = LoopbackCable.Now;

            while (true)
            {
                // Wait until the whole block has been heard.
                long wait = (pos + cableBlock - LoopbackCable.Now) * 1000 / LoopbackCable.Rate;
                if (_stop.WaitOne((int)Math.Max(0, wait))) break;
                if (LoopbackCable.Now < pos + cableBlock) continue;

                LoopbackCable.Read(pos, heard, cableBlock);
                pos += cableBlock;
                for (int i = 0; i < cableBlock; i++) heard[i] *= LoopbackCable.AcousticGain;
                rate.Process(heard, cableBlock, converted);

                while (converted.Count >= frames)
                {
                    var buffer = new byte[frames * format.BlockAlign];
                    for (int i = 0; i < frames; i++)
                    {
                        // Gaussian self-noise (Box-Muller), then 16-bit with clipping; the same sample on every channel.
                        double g = Math.Sqrt(-2 * Math.Log(1 - noise.NextDouble())) * Math.Cos(2 * Math.PI * noise.NextDouble());
                        double v = Math.Max(-1, Math.Min(32767.0 / 32768, converted[i] + g * LoopbackCable.NoiseRms));
                        short s = (short)Math.Round(v * 32768);
                        for (int c = 0; c < format.Channels; c++)
                        {
                            int at = (i * format.Channels + c) * 2;
                            buffer[at] = (byte)s; buffer[at + 1] = (byte)(s >> 8);
                        }
                    }
                    converted.RemoveRange(0, frames);
                    DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
                }
            }
        }
        catch (Exception ex) { error = ex; }
        RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
    }
}
