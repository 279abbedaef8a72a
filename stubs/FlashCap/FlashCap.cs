// Stand-in for the FlashCap package (not served by the registry, and no camera here): one capture
// device that films a moving test pattern (colour bars, a sweeping bar, the frame number and time)
// and hands each frame to the callback in the pixel format that was opened (JPEG, or RGB24 as a BMP).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace FlashCap;

public enum PixelFormats { RGB24, JPEG }

public sealed class VideoCharacteristics
{
    public readonly PixelFormats PixelFormat;
    public readonly int Width, Height;
    public readonly double FramesPerSecond;

    internal VideoCharacteristics(PixelFormats pixelFormat, int width, int height, double framesPerSecond)
    {
        PixelFormat = pixelFormat; Width = width; Height = height; FramesPerSecond = framesPerSecond;
    }

    public override string ToString() => $"{Width}x{Height} [{PixelFormat}, {FramesPerSecond:F3}fps]";
}

public delegate void PixelBufferArrivedDelegate(PixelBufferScope bufferScope);

public class CaptureDevices
{
    private static readonly CaptureDeviceDescriptor TestPattern = new("Test pattern camera", new[]
    {
        new VideoCharacteristics(PixelFormats.JPEG, 640, 480, 30),
        new VideoCharacteristics(PixelFormats.JPEG, 320, 240, 30),
        new VideoCharacteristics(PixelFormats.RGB24, 320, 240, 15),
    });

    public IEnumerable<CaptureDeviceDescriptor> EnumerateDescriptors() { yield return TestPattern; }
}

public sealed class CaptureDeviceDescriptor
{
    internal CaptureDeviceDescriptor(string name, VideoCharacteristics[] characteristics) { Name = name; Characteristics = characteristics; }

    public string Name { get; }
    public VideoCharacteristics[] Characteristics { get; }

    public Task<CaptureDevice> OpenAsync(VideoCharacteristics characteristics, PixelBufferArrivedDelegate pixelBufferArrived)
    {
        if (Array.IndexOf(Characteristics, characteristics) < 0)
            throw new ArgumentException("Not a format of " + Name + ": " + characteristics, nameof(characteristics));
        return Task.FromResult(new CaptureDevice(characteristics, pixelBufferArrived));
    }
}

public sealed class CaptureDevice : IDisposable
{
    private readonly VideoCharacteristics _format;
    private readonly PixelBufferArrivedDelegate _arrived;
    private readonly ManualResetEvent _stop = new(false);
    private Thread? _thread;

    internal CaptureDevice(VideoCharacteristics format, PixelBufferArrivedDelegate arrived) { _format = format; _arrived = arrived; }

    public void Start()
    {
        if (_thread != null) return;
        _stop.Reset();
        _thread = new Thread(Run) { IsBackground = true, Name = "CaptureDevice" };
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

    public void Dispose() => Stop();

    private void Run()
    {
        var clock = Stopwatch.StartNew();
        double period = 1000.0 / _format.FramesPerSecond;
        for (long frame = 0; ; frame++)
        {
            int wait = (int)Math.Max(0, frame * period - clock.ElapsedMilliseconds);
            if (_stop.WaitOne(wait)) return;
            var scope = new PixelBufferScope(new PixelBuffer(Film(frame)));
            try { _arrived(scope); }
            catch (Exception) { }   // a failing handler loses its frame, not the camera
        }
    }

    private byte[] Film(long frame)
    {
        int w = _format.Width, h = _format.Height;
        using var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(bmp))
        {
            Color[] bars = { Color.White, Color.Yellow, Color.Cyan, Color.Lime, Color.Magenta, Color.Red, Color.Blue };
            for (int i = 0; i < bars.Length; i++)
                using (var b = new SolidBrush(bars[i]))
                    g.FillRectangle(b, i * w / bars.Length, 0, (i + 1) * w / bars.Length - i * w / bars.Length, h * 3 / 4);
            g.FillRectangle(Brushes.Black, 0, h * 3 / 4, w, h - h * 3 / 4);
            // One sweep across the picture every two seconds.
            int x = (int)(frame * w / (2 * _format.FramesPerSecond) % w);
            g.FillRectangle(Brushes.Gray, x, 0, Math.Max(4, w / 40), h * 3 / 4);
            using var font = new Font(FontFamily.GenericMonospace, Math.Max(8, h / 20));
            g.DrawString($"#{frame}  {DateTime.Now:HH:mm:ss.fff}", font, Brushes.White, 4, h * 3 / 4 + 4);
        }
        using var ms = new MemoryStream();
        bmp.Save(ms, _format.PixelFormat == PixelFormats.JPEG ? ImageFormat.Jpeg : ImageFormat.Bmp);
        return ms.ToArray();
    }
}

public sealed class PixelBufferScope
{
    internal PixelBufferScope(PixelBuffer buffer) { Buffer = buffer; }

    public PixelBuffer Buffer { get; }

    /// <summary>Gives the frame's memory back; the image can no longer be referred to.</summary>
    public void ReleaseNow() => Buffer.Release();
}

public sealed class PixelBuffer
{
    private byte[]? _image;

    internal PixelBuffer(byte[] image) { _image = image; }

    /// <summary>The frame as an image file: JPEG for JPEG formats, a BMP for RGB24.</summary>
    public ArraySegment<byte> ReferImage() =>
        new(_image ?? throw new InvalidOperationException("The pixel buffer was released."));

    internal void Release() => _image = null;
}
