// Stand-in for NAudio.Wasapi's MediaFoundationReader (Media Foundation is not on Linux/Mono):
// reads a WAV file, from a path or an http(s)/file URL, through NAudio.Core's WaveFileReader.
using System;
using System.IO;
using System.Net;

namespace NAudio.Wave;

public class MediaFoundationReader : WaveStream
{
    private readonly WaveFileReader _reader;

    public MediaFoundationReader(string file)
    {
        if (Uri.TryCreate(file, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            using var web = new WebClient();
            _reader = new WaveFileReader(new MemoryStream(web.DownloadData(uri)));
        }
        else _reader = new WaveFileReader(uri != null && uri.IsFile ? uri.LocalPath : file);
    }

    public override WaveFormat WaveFormat => _reader.WaveFormat;
    public override long Length => _reader.Length;
    public override long Position { get => _reader.Position; set => _reader.Position = value; }
    public override int Read(byte[] buffer, int offset, int count) => _reader.Read(buffer, offset, count);

    protected override void Dispose(bool disposing)
    {
        if (disposing) _reader.Dispose();
        base.Dispose(disposing);
    }
}
