// Stand-in for NAudio.WinMM's WaveOutEvent (winmm.dll is not on Linux/Mono): plays onto the
// process's virtual audio cable (LoopbackCable) in real time instead of a sound card.
using System;
using System.Collections.Generic;
using System.Threading;

namespace NAudio.Wave;

public class WaveOutEvent : IDisposable
{
    // At most 300 ms of sound is queued on the cable ahead of what is heard, fed in 50 ms blocks:
    // the lead the first block gets at Play, and ten times the 5 ms the thread sleeps between checks.
    private const int DesiredLatency = 300, BlockMilliseconds = 50;

    private IWaveProvider? _provider;
    private Thread? _thread;
    private readonly ManualResetEvent _stop = new(false);
    private volatile float _volume = 1f;

    public int DeviceNumber { get; set; } = -1;

    public float Volume { get => _volume; set => _volume = value; }

    public void Init(IWaveProvider waveProvider)
    {
        LoopbackCable.CheckDevice(DeviceNumber, "waveOutOpen");
        _provider = waveProvider;
    }

    public void Play()
    {
        if (_thread != null) return;
        _stop.Reset();
        var provider = _provider!;
        _thread = new Thread(() => PlaybackThread(provider)) { IsBackground = true, Name = "WaveOutEvent" };
        _thread.Start();
    }

    public void Stop()
    {
        var t = _thread;
        if (t == null) return;
        _stop.Set();
        if (t != Thread.CurrentThread) t.Join();
        _thread = null;
    }

    public void Dispose()
    {
        Stop();
        _provider = null;
    }

    private void PlaybackThread(IWaveProvider provider)
    {
        var format = provider.WaveFormat;
        var bytes = new byte[format.ConvertLatencyToByteSize(BlockMilliseconds)];
        // NAudio.Core turns any PCM/float layout into float samples; the bytes read are fed through it.
        var fed = new BufferedWaveProvider(format) { ReadFully = false, BufferLength = bytes.Length * 2 };
        var samples = fed.ToSampleProvider();
        var frames = new float[bytes.Length];
        var mono = new float[bytes.Length];
        var rate = new RateConverter(format.SampleRate, LoopbackCable.Rate);
        var cable = new List<float>();
        int channels = format.Channels;
        long ahead = (long)LoopbackCable.Rate * DesiredLatency / 1000;
        long pos = LoopbackCable.Now + LoopbackCable.Rate / 20;   // heard 50 ms after Play

        while (!_stop.WaitOne(0))
        {
            // Keep at most DesiredLatency of sound queued ahead of what is being heard.
            if (pos - LoopbackCable.Now > ahead) { _stop.WaitOne(5); continue; }
            int read;
            try { read = provider.Read(bytes, 0, bytes.Length); }
            catch (Exception) { break; }   // the source was closed under the player
            if (read <= 0) break;          // end of the stream

            fed.AddSamples(bytes, 0, read);
            int n = samples.Read(frames, 0, frames.Length) / channels;
            for (int i = 0; i < n; i++)
            {
                float sum = 0;
                for (int c = 0; c < channels; c++) sum += frames[i * channels + c];
                mono[i] = sum / channels;
            }
            cable.Clear();
            rate.Process(mono, n, cable);
            float vol = _volume;
            var block = cable.ToArray();
            for (int i = 0; i < block.Length; i++) block[i] *= vol;
            LoopbackCable.Mix(pos, block, block.Length);
            pos += block.Length;
        }
    }
}
