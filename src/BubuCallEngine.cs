/*
 * Runs one two-party audio and video call. It registers with a relay, gets a session key and the
 * peer's endpoint back, then sends Opus audio and chunked JPEG video as AES-GCM sealed packets.
 * Outgoing audio flows OnMicData → ProcessMicFrame → SendAudioFrame → FrameMedia/SealMedia →
 * SendPacketAsync, and video flows from a timer through SendVideoTick and SendDirectOrRelay.
 * Incoming bytes from ReceiveLoop (UDP) and TcpReadLoop (TCP) both end in HandleDatagram, which
 * dispatches on header byte 2 to the key/peer setup, the ping handling, the jitter playout, video
 * assembly or the stats counters. The background loops started by StartAsync share the volatile
 * flags _peerPresent, _directMode and _tcpOk, which choose each packet's route; StartAsync must
 * run before anything is sent, and Dispose cancels all of it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Concentus.Enums;
using Concentus.Structs;
using FlashCap;
using NAudio.Wave;

namespace GalriTro
{
    /// <summary>
    /// Its fields are touched concurrently by NAudio capture and playback threads, FlashCap
    /// callbacks, a System.Threading.Timer and several Task loops. Only some fields are volatile,
    /// Interlocked or lock-guarded.
    /// </summary>
    public sealed class BubuCallEngine : IDisposable
    {
        /// <summary>
        /// Audio is 48 kHz mono 16-bit, so one 960-sample frame is 20 ms and 1920 bytes.
        /// </summary>
        private const int AudioHz = 48000;
        private const int FrameSamples = 960;
        /// <summary>
        /// Each video packet carries at most 1000 JPEG bytes, which gives 1045 bytes on the wire
        /// with the 45-byte header.
        /// </summary>
        private const int VideoChunk = 1000;

        private readonly string _relayHost;
        private readonly int _relayPort;
        /// <summary>
        /// Sent as ASCII with a 2-byte big-endian length prefix in every registration.
        /// </summary>
        private readonly string _ticket;
        /// <summary>
        /// Its 16 bytes sit at offset 4 of every packet and serve as the AES-GCM associated data,
        /// so media from another session fails authentication.
        /// </summary>
        private readonly Guid _session;
        private readonly bool _withVideo;

        private UdpClient? _udp;
        private IPEndPoint? _relayEp;
        private TcpClient? _tcpClient;      // relay/P2P over TCP (fallback when UDP blocked/lost)
        /// <summary>
        /// Set only when a key-bearing reply or a verified media packet arrives over TCP. Until
        /// then sends stay on UDP even if the TCP socket is connected.
        /// </summary>
        private volatile bool _tcpOk;
        /// <summary>
        /// Set when a TCP connect fails and cleared when a connection ends in TcpReadLoop. While
        /// set, RegisterAsync skips the TCP copy.
        /// </summary>
        private volatile bool _tcpFailed;
        private readonly SemaphoreSlim _tcpWrite = new(1, 1); // un singur writer pe stream-ul TCP (cadrele nu se intrepatrund)
        private CancellationTokenSource? _cts;
        /// <summary>
        /// 0 for the caller and 1 for the callee. It goes into each nonce, so the two directions
        /// never reuse a nonce under the shared key.
        /// </summary>
        private readonly byte _role;
        private int _remoteLoss;             // % pierderi raportat de peer
        private int _testRx;                 // media-test packets received
        private uint _seq, _audioSeq;      // _audioSeq: audio only, so the peer's jitter buffer sees no gaps
        /// <summary>
        /// Flipped only by registration replies (code 1 means present). It switches KeepaliveLoop
        /// to its slower cadence and enables StatsLoop.
        /// </summary>
        private volatile bool _peerPresent;
        private long _txPackets, _rxPackets;
        private byte[]? _sessionKey;        // derived after relay handshake
        private IPEndPoint? _peerEp;        // peer's public endpoint (from relay)
        /// <summary>
        /// Set when a ping ack arrives. PingLoop clears it after 3 s without direct media, and
        /// while it is set audio and video go straight to _peerEp.
        /// </summary>
        private volatile bool _directMode;
        private int _remoteRtt = -1;
        /// <summary>
        /// Maps ping id to send time. It is guarded by locking the dictionary itself, because
        /// PingLoop and HandleDatagram run on different threads.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<uint, DateTime> _pendingPings = new();
        private DateTime _lastDirectRx = DateTime.MinValue;
        /// <summary>
        /// Stays -1 until the first ack. Each ack overwrites it with that single round trip, with
        /// no smoothing.
        /// </summary>
        private int _rttMs = -1;
        private readonly Random _rnd = new();

        private WaveInEvent? _mic;
        private WaveOutEvent? _speaker;
        private JitterPlayout? _playout; // playback cu reordonare pachete
        private OpusEncoder? _enc;
        /// <summary>
        /// _micShort holds the current raw frame, and _micOut holds the suppressed frame that
        /// SendAudioFrame encodes.
        /// </summary>
        private readonly short[] _micShort = new short[FrameSamples];
        private readonly short[] _micOut = new short[FrameSamples];
        /// <summary>
        /// Scratch output for the Opus encoder. Only the first n bytes it reports are copied into
        /// the packet payload.
        /// </summary>
        private readonly byte[] _encBuf = new byte[4000];

        // Zgomot de fundal: gate + suppressor (nivel reglabil)
        private MicNoiseSuppressor _noiseSupp = new(MicNoiseSuppressor.Level.Normal, AudioHz);
        private SpectralNoiseSuppressor _spectral = new(SpectralNoiseSuppressor.Level.Normal);
        private readonly short[] _spectralOut = new short[SpectralOutputCapacity];
        private readonly AcousticEchoCanceller _aec = new(0.5); // referinta = audio difuzat
        private readonly short[] _aecOut = new short[FrameSamples];
        /// <summary>
        /// 3840 bytes, room for two 20 ms frames. Capture bytes that do not fit in the remaining
        /// space are discarded by OnMicData.
        /// </summary>
        private readonly byte[] _micLeft = new byte[FrameSamples * 2 * 2]; // buffer acumulator
        private double _micGain = 1.0;
        private double _micPeak = 4000;
        /// <summary>
        /// 14400 samples, which is 300 ms at 48 kHz. JitterPlayout writes every played sample into
        /// it as a ring buffer.
        /// </summary>
        private readonly short[] _spkRef = new short[AudioHz * 3 / 10]; // ultimele 300ms difuzat
        private double _aecResidual;         // eroare AEC (debug)
        private bool _speaking;              // utilizatorul vorbeste (microfonul trece de gate)
        private int _micBuffered;            // audio not yet sent in current window
        /// <summary>
        /// Checked at the top of every mic callback. While muted nothing is encoded or sent, not
        /// even silence, so the peer's playout eventually re-anchors.
        /// </summary>
        private volatile bool _muted;

        public MicNoiseSuppressor.Level NoiseSuppression
        {
            get => _noiseSuppLevel;
            // Replacing both suppressors discards their adapted noise estimates, so suppression
            // relearns from scratch after a level change. The cast maps levels by their underlying
            // numeric value.
            set
            {
                _noiseSuppLevel = value;
                _noiseSupp = new MicNoiseSuppressor(value, AudioHz);
                _spectral = new SpectralNoiseSuppressor((SpectralNoiseSuppressor.Level)value);
            }
        }
        private MicNoiseSuppressor.Level _noiseSuppLevel = MicNoiseSuppressor.Level.Normal;
        public double MicNoiseFloor => _noiseSupp.NoiseFloor;
        public bool VideoTxEnabled { get; set; } = true;
        public double SpeechProbability => _spectral.SpeechProbability;
        public double EchoCancellationDb => _aec.ErleDb;
        public event Action<Bitmap>? RemoteVideo;
        public event Action<Bitmap>? LocalVideo;
        public event Action<bool>? PeerPresentChanged;
        public event Action<string>? StatusChanged;
        public event Action<bool>? SpeakingChanged;
        public bool PeerPresent => _peerPresent;
        public bool Muted { get => _muted; set => _muted = value; }
        /// <summary>
        /// Latest write index into _spkRef, reported by the playout callback after each 20 ms
        /// frame.
        /// </summary>
        private int _spkPosWr;
        private FlashCap.CaptureDevice? _cam;
        private int _camIndex;
        private volatile bool _disposed;
        private Bitmap? _lastLocalFrame;
        /// <summary>
        /// UTC ticks of the last LocalVideo preview, read and written with Interlocked because the
        /// camera callback thread updates it.
        /// </summary>
        private long _lastPreviewTicks;
        /// <summary>
        /// Created in StartAsync with a 300 ms delay and a 125 ms period, giving eight ticks per
        /// second before _videoFpsDiv applies.
        /// </summary>
        private System.Threading.Timer? _videoTimer;
        private BubuVideoSource _videoSource = BubuVideoSource.Camera;
        private readonly object _camLock = new();
        private readonly object _frameLock = new();
        /// <summary>
        /// 80x60 grayscale copy of the last frame actually sent, used to skip near-identical
        /// frames.
        /// </summary>
        private byte[]? _lastSentGray;
        private DateTime _lastSentFrame = DateTime.MinValue;
        /// <summary>
        /// AdaptVideo keeps quality within 25..55 and the divider within 1..3. Divider values of 1,
        /// 2 and 3 send about 8, 4 and 2.7 frames per second.
        /// </summary>
        private int _jpegQuality = 50;
        private int _videoFpsDiv = 1;
        private int _tickCount;
        private int _videoTickBusy;          // 1 cat ruleaza un tick: timer-ul nu asteapta tick-ul precedent
        /// <summary>
        /// Counts bytes of every packet sent by any path (audio, video, stats, test) since
        /// _txWindowStart. AdaptVideo resets it every 2 s or more.
        /// </summary>
        private long _txBytesWindow;
        private DateTime _txWindowStart = DateTime.UtcNow;
        /// <summary>
        /// Audio-only loss tracking. _rxExpected is the next audio seq awaited, and
        /// _rxSeen/_rxTotal count received versus expected packets over a rolling window.
        /// </summary>
        private uint _rxExpected;
        private bool _rxInit;
        private int _rxSeen, _rxTotal;
        /// <summary>
        /// Despite the name, this holds KiB per second of all counted transmit bytes, as computed
        /// in AdaptVideo.
        /// </summary>
        private double _txVideoKbps;

        private int _micDevice = 0, _spkDevice = 0;

        public BubuVideoSource VideoSource
        {
            get => _videoSource;
            set
            {
                // A no-op when unchanged, so setting Camera again does not reopen the device.
                if (_videoSource == value) return;
                var old = _videoSource;
                _videoSource = value;
                if (_disposed) return;
                // Screen is not a device here: SendVideoTick grabs the screen on each tick, so
                // leaving Camera only needs the camera stopped.
                if (old == BubuVideoSource.Camera) StopCamera();
                if (value == BubuVideoSource.Camera && _withVideo) OpenCamera(_camIndex);
            }
        }

        public (long Tx, long Rx) Stats => (_txPackets, _rxPackets);

        /// <summary>
        /// Positions in the returned list match WaveIn device numbers. A placeholder entry is
        /// returned when there are none or enumeration throws.
        /// </summary>
        public static List<string> GetMicNames()
        {
            var l = new List<string>();
            try { for (int i = 0; i < WaveInEvent.DeviceCount; i++) l.Add(WaveInEvent.GetCapabilities(i).ProductName); } catch { }
            if (l.Count == 0) l.Add("(implicit)");
            return l;
        }
        public static List<string> GetSpeakerNames()
        {
            var l = new List<string>();
            try { for (int i = 0; i < WaveOut.DeviceCount; i++) l.Add(WaveOut.GetCapabilities(i).ProductName); } catch { }
            if (l.Count == 0) l.Add("(implicit)");
            return l;
        }
        public float SpeakerVolume
        {
            // Reads 1 when no output device exists. Each StartAudio creates a new WaveOutEvent, so
            // a volume set earlier is not carried over to it.
            get { try { return _speaker?.Volume ?? 1f; } catch { return 1f; } }
            set { try { if (_speaker != null) _speaker.Volume = Math.Clamp(value, 0f, 1f); } catch { } }
        }
        /// <summary>
        /// Clamps both indices into range, for example micIndex 5 with two microphones becomes 1.
        /// With no microphone it only reports status and leaves audio untouched.
        /// </summary>
        public void SetAudioDevices(int micIndex, int speakerIndex)
        {
            try
            {
                int micCount = 0, spkCount = 0;
                try { micCount = WaveInEvent.DeviceCount; } catch { }
                try { spkCount = WaveOut.DeviceCount; } catch { }
                if (micCount == 0) { StatusChanged?.Invoke("Fara microfon detectat — verifica Settings > Privacy > Microphone."); return; }
                _micDevice = Math.Clamp(micIndex, 0, micCount - 1);
                _spkDevice = spkCount == 0 ? 0 : Math.Clamp(speakerIndex, 0, spkCount - 1);
            }
            catch { _micDevice = 0; _spkDevice = 0; }
            RestartAudio();
        }
        /// <summary>
        /// Tears down both devices and rebuilds them through StartAudio, which also creates a new
        /// JitterPlayout and so drops queued incoming audio.
        /// </summary>
        private void RestartAudio()
        {
            if (_disposed) return;
            try { if (_mic != null) { try { _mic.DataAvailable -= OnMicData; } catch { } try { _mic.StopRecording(); } catch { } try { _mic.Dispose(); } catch { } _mic = null; } } catch { _mic = null; }
            try { _speaker?.Stop(); _speaker?.Dispose(); _speaker = null; } catch { _speaker = null; }
            // Discards any half-frame captured from the old device so it is not glued to samples
            // from the new one.
            _micBuffered = 0;
            // Once the call is cancelled the devices stay closed.
            if (_cts?.IsCancellationRequested == true) return;
            StartAudio();
        }

        /// <summary>
        /// Only stores settings; no network or device work happens until StartAsync. A sessionId
        /// that is not a GUID throws ArgumentException.
        /// </summary>
        public BubuCallEngine(string relayHost, int relayPort, string ticket, string sessionId, bool withVideo, int cameraIndex = 0, bool isCaller = true)
        {
            _relayHost = relayHost;
            _relayPort = relayPort;
            _ticket = ticket;
            if (!Guid.TryParse(sessionId, out var sid)) throw new ArgumentException("SessionId invalid: " + sessionId, nameof(sessionId));
            _session = sid;
            _withVideo = withVideo;
            _camIndex = cameraIndex;
            _role = (byte)(isCaller ? 0 : 1);
        }

        // ---------- securitate: cheie sesiune + AES-GCM media ----------
        private static byte[] BuildNonce(uint seq, byte role, byte type, ushort chunk, ushort chunks)
        {
            // Nonce layout: seq at bytes 0–3, role at 4, media type at 5, chunk index at 6–7,
            // chunk count at 8–9, and bytes 10–11 zero. All integers are in host byte order.
            var n = new byte[12];
            BitConverter.GetBytes(seq).CopyTo(n, 0);
            n[4] = role; n[5] = type;
            BitConverter.GetBytes(chunk).CopyTo(n, 6);
            BitConverter.GetBytes(chunks).CopyTo(n, 8);
            return n;
        }
        // Pachet media brut: [24..45) header + tag ; cifrare in-place pe [45..]
        private byte[] SealMedia(byte[] pkt)
        {
            uint seq = BitConverter.ToUInt32(pkt, 20);
            byte type = pkt[24];
            ushort chunk = BitConverter.ToUInt16(pkt, 25), count = BitConverter.ToUInt16(pkt, 27);
            var aad = new byte[16]; Buffer.BlockCopy(pkt, 4, aad, 0, 16);
            var pt = new byte[pkt.Length - 45];
            Buffer.BlockCopy(pkt, 45, pt, 0, pt.Length);
            var ct = new byte[pt.Length]; var tag = new byte[16];
            // The lock serializes use of the key across the audio, video and stats threads, and
            // each call builds its own AesGcm instance.
            lock (this) using (var gcm = new AesGcm(_sessionKey!, 16))
                gcm.Encrypt(BuildNonce(seq, _role, type, chunk, count), pt, ct, tag, aad);
            Buffer.BlockCopy(ct, 0, pkt, 45, ct.Length);
            Buffer.BlockCopy(tag, 0, pkt, 29, 16);
            return pkt;
        }
        // Verifica si decripteaza in-place; false daca propriul pachet sau invalid
        private bool OpenMedia(byte[] buf)
        {
            if (_sessionKey == null || buf.Length < 45) return false;
            try
            {
                uint seq = BitConverter.ToUInt32(buf, 20);
                byte type = buf[24];
                ushort chunk = BitConverter.ToUInt16(buf, 25), count = BitConverter.ToUInt16(buf, 27);
                var aad = new byte[16]; Buffer.BlockCopy(buf, 4, aad, 0, 16);
                var tag = new byte[16]; Buffer.BlockCopy(buf, 29, tag, 0, 16);
                var ct = new byte[buf.Length - 45]; Buffer.BlockCopy(buf, 45, ct, 0, ct.Length);
                lock (this)
                using (var gcm = new AesGcm(_sessionKey, 16))
                    foreach (byte srcRole in new byte[] { (byte)(1 - _role) })
                        try
                        {
                            var pt = new byte[ct.Length];
                            gcm.Decrypt(BuildNonce(seq, srcRole, type, chunk, count), ct, tag, pt, aad);
                            Buffer.BlockCopy(pt, 0, buf, 45, pt.Length);
                            return true;
                        }
                        catch (CryptographicException) { }
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// DNS resolution happens first. If it fails the method reports status and returns with no
        /// loops started, and every later send is a no-op. An IPv4 relay address is preferred over
        /// the first address returned.
        /// </summary>
        public async Task StartAsync()
        {
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            // Rezolva relay-ul ÎNAINTE (DNS poate pica pe unele masini)
            IPAddress[] addrs;
            try { addrs = Dns.GetHostAddresses(_relayHost); }
            catch (Exception dex) { StatusChanged?.Invoke("Nu pot rezolva relay-ul: " + dex.Message.Split('\n')[0]); return; }
            if (addrs == null || addrs.Length == 0) { StatusChanged?.Invoke("Relay fara adresa IP — verifica reteaua."); return; }
            var relayIp = addrs.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addrs[0];
            _relayEp = new IPEndPoint(relayIp, _relayPort);
            // Port 0 binds an ephemeral local port. This one socket sends to both the relay and
            // the direct peer and receives from both.
            _udp = new UdpClient(0);

            _enc = new OpusEncoder(AudioHz, 1, OpusApplication.OPUS_APPLICATION_VOIP) { Bitrate = 32000 };
            // FEC and the 20% expected-loss setting let the receiver rebuild a single lost frame
            // from the next packet (see ReadFrame). The try keeps the engine running if a setter
            // throws.
            try { _enc.UseInbandFEC = true; _enc.PacketLossPercent = 20; _enc.UseDTX = true; _enc.UseConstrainedVBR = true; _enc.Complexity = 7; } catch { }

            // Porneste loop-urile de retea INDEPENDENT de dispozitivele audio/camera
            // (daca microfon lipseste / camera blocheaza, media ramane functionala)
            StatusChanged?.Invoke("Inregistrare la relay-ul nostru…");
            // Sent before ReceiveLoop starts; the socket buffers the relay's reply until the loop
            // begins reading.
            await RegisterAsync();
            _ = Task.Run(() => ReceiveLoop(ct), ct);
            _ = Task.Run(() => KeepaliveLoop(ct), ct);
            _ = Task.Run(() => PingLoop(ct), ct);
            _ = Task.Run(() => TcpEnsureLoop(ct), ct);
            _ = Task.Run(() => StatsLoop(ct), ct);

            StartAudio(); // dispozitive audio (tolerant la eșec)
            // Video sending does not depend on the camera having opened: ticks with no frame
            // simply return.
            if (_withVideo) { if (_videoSource == BubuVideoSource.Camera) OpenCamera(_camIndex); _videoTimer = new System.Threading.Timer(_ => SendVideoTick(), null, 300, 125); }
        }

        // Cadraj media criptat: 2 magic + tip + flag + sesiune(16) + seq + tip media + chunk + count + tag(16) = 45 bytes
        private byte[]? FrameMedia(byte type, byte[] payload, ushort chunkIdx, ushort chunkCount, uint seq)
        {
            if (_sessionKey == null) return null; // fara cheie nu trimitem media
            var pkt = new byte[45 + payload.Length];
            pkt[0] = 66; pkt[1] = 66; pkt[2] = 16; pkt[3] = 0;
            _session.ToByteArray().CopyTo(pkt, 4);
            BitConverter.GetBytes(seq).CopyTo(pkt, 20);
            pkt[24] = type;
            BitConverter.GetBytes(chunkIdx).CopyTo(pkt, 25);
            BitConverter.GetBytes(chunkCount).CopyTo(pkt, 27);
            payload.CopyTo(pkt, 45);
            try { return SealMedia(pkt); } catch { return null; }
        }

        /// <summary>
        /// Registration packet: 4 header bytes, a 2-byte big-endian ticket length, the ticket, then
        /// the 16 session bytes. A 10-character ticket gives 32 bytes. It goes over UDP and, when a
        /// TCP link is up, over TCP as well, and all errors are swallowed because KeepaliveLoop
        /// retries.
        /// </summary>
        private async Task RegisterAsync()
        {
            if (_udp is null) return;
            var tb = Encoding.ASCII.GetBytes(_ticket);
            var pkt = new byte[6 + tb.Length + 16];
            pkt[0] = 66; pkt[1] = 66; pkt[2] = 1; pkt[3] = 0;
            pkt[4] = (byte)(tb.Length >> 8); pkt[5] = (byte)(tb.Length & 0xFF);
            tb.CopyTo(pkt, 6);
            _session.ToByteArray().CopyTo(pkt, 6 + tb.Length);
            if (_relayEp != null) try { await _udp.SendAsync(pkt, pkt.Length, _relayEp); } catch { }
            var tc = _tcpClient;
            if (tc != null && tc.Connected && !_tcpFailed)
                try
                {
                    // TCP framing is a 2-byte big-endian length followed by the packet, the same
                    // format TcpReadLoop parses.
                    var framed = new byte[pkt.Length + 2];
                    framed[0] = (byte)(pkt.Length >> 8); framed[1] = (byte)(pkt.Length & 0xFF);
                    pkt.CopyTo(framed, 2);
                    await _tcpWrite.WaitAsync();
                    try { await tc.GetStream().WriteAsync(framed, default); } finally { _tcpWrite.Release(); }
                }
                catch { }
        }

        // Intarziere (ms) inainte de conexiunea TCP la relay; 0 = implicit 3s.
        public int ForceTcpAfterMs { get; set; }

        // Conecteaza TCP la relay si mentine conexiunea (cand UDP e blocat).
        private async Task TcpEnsureLoop(CancellationToken ct)
        {
            // asteapta putin inainte de prima conexiune TCP la relay.
            try { await Task.Delay(ForceTcpAfterMs > 0 ? ForceTcpAfterMs : 3000, ct); }
            catch (OperationCanceledException) { return; }
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    if ((_sessionKey == null || ForceTcpAfterMs > 0) && (_tcpClient == null || !_tcpClient.Connected) && _relayEp != null)
                    {
                        var tc = new TcpClient();
                        try
                        {
                            // This timeout's cancellation surfaces as OperationCanceledException,
                            // which the catch reports as "timeout". The call's own token is not
                            // passed to ConnectAsync.
                            using var to = new CancellationTokenSource(5000);
                            await tc.ConnectAsync(_relayEp.Address, _relayEp.Port, to.Token);
                            _tcpClient = tc; _tcpFailed = false;
                            // Runs detached. Its finally block clears _tcpClient when the
                            // connection drops, which lets the next pass reconnect.
                            _ = Task.Run(async () => { try { await TcpReadLoop(tc, ct); } catch { } }, ct);
                            await RegisterAsync();
                        }
                        catch (Exception ex)
                        {
                            var why = ex is OperationCanceledException ? "timeout" : ex.Message;
                            StatusChanged?.Invoke("TCP indisponibil (" + why + ") — continuam pe UDP.");
                            try { _tcpClient?.Close(); tc.Close(); } catch { }
                            _tcpClient = null;
                            _tcpFailed = true;
                        }
                    }
                    await Task.Delay(10000, ct);
                }
                catch (OperationCanceledException) { break; }
                catch { }
            }
        }

        /// <summary>
        /// ReadAsync may return fewer bytes than asked, so both the 2-byte length and the body are
        /// read in loops. A read of 0 bytes means the relay closed the connection, and a length of
        /// 0 ends the loop.
        /// </summary>
        private async Task TcpReadLoop(TcpClient tcp, CancellationToken ct)
        {
            try
            {
                var stream = tcp.GetStream();
                var lenBuf = new byte[2];
                while (!ct.IsCancellationRequested && tcp.Connected)
                {
                    int off = 0;
                    while (off < 2) { int n = await stream.ReadAsync(lenBuf.AsMemory(off, 2 - off), ct); if (n == 0) return; off += n; }
                    int len = (lenBuf[0] << 8) | lenBuf[1];
                    if (len <= 0 || len > 65535) return;
                    var buf = new byte[len]; off = 0;
                    while (off < len) { int n = await stream.ReadAsync(buf.AsMemory(off, len - off), ct); if (n == 0) return; off += n; }
                    // TCP packets carry no sender endpoint, so from is null and viaTcp lets the
                    // registration check accept them.
                    try { HandleDatagram(buf, null, true); } catch { }
                }
            }
            catch (OperationCanceledException) { }
            catch { StatusChanged?.Invoke("Conexiune TCP pierduta — revinem pe UDP."); }
            finally
            {
                // Resets shared state only if this client is still the current one, so a stale
                // loop cannot clear a newer connection.
                if (ReferenceEquals(_tcpClient, tcp)) { _tcpClient = null; _tcpOk = false; _tcpFailed = false; }
                try { tcp.Close(); } catch { }
            }
        }

        /// <summary>
        /// Once a second, after pairing and keying, it sends a 5-byte type-2 report: loss %, RTT as
        /// 16-bit big-endian, and transmit rate capped at 9999, also big-endian. Loss stays 0 until
        /// more than 20 audio packets are counted; with 100 expected and 95 seen it reports 5.
        /// </summary>
        private async Task StatsLoop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(1000, ct);
                    if (!_peerPresent || _sessionKey == null) continue;
                    int lossPct = 0;
                    if (_rxTotal > 20) lossPct = Math.Clamp((_rxTotal - _rxSeen) * 100 / _rxTotal, 0, 100);
                    var payload = new byte[5];
                    payload[0] = (byte)lossPct;
                    // An unknown RTT of -1 is encoded as 0xFFFF, which the receiver reads as
                    // 65535.
                    payload[1] = (byte)((_rttMs >> 8) & 0xFF);
                    payload[2] = (byte)(_rttMs & 0xFF);
                    int kb = (int)Math.Min(9999, _txVideoKbps);
                    payload[3] = (byte)((kb >> 8) & 0xFF); payload[4] = (byte)(kb & 0xFF);
                    uint s = Interlocked.Increment(ref _seq);
                    var pkt = FrameMedia(2, payload, 0, 1, s);
                    // Reports skip the direct path and go over TCP or the relay.
                    if (pkt != null) await SendPacketAsync(pkt, allowDirect: false); // raport -> via relay
                }
                catch (OperationCanceledException) { break; }
                catch { }
            }
        }

        /// <summary>
        /// Each registration refreshes the relay's state for this client and can deliver the key or
        /// peer endpoint. It repeats every 2 s until a peer is present, then every 10 s.
        /// </summary>
        private async Task KeepaliveLoop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // sesiune activa: ping rar (10s); pana la emparechere: register des
                    await System.Threading.Tasks.Task.Delay(_peerPresent ? 10000 : 2000, ct);
                    await RegisterAsync();
                }
                catch (OperationCanceledException) { break; }
                catch { }
            }
        }

        /// <summary>
        /// Every 500 ms. In direct mode it only checks liveness and falls back after 3 s without
        /// direct media. Otherwise it sends a probe to the peer endpoint, and the first matching
        /// ack switches media to direct.
        /// </summary>
        private async Task PingLoop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await System.Threading.Tasks.Task.Delay(500, ct);
                    var ep = _peerEp;
                    if (ep == null || _udp == null) continue;
                    if (_directMode)
                    {
                        if ((DateTime.UtcNow - _lastDirectRx).TotalSeconds > 3.0)
                        {
                            _directMode = false;
                            StatusChanged?.Invoke("Direct intrerupt — inapoi pe relay-ul nostru.");
                        }
                        continue;
                    }
                    byte[]? probe = null; IPEndPoint? dest = null;
                    lock (_pendingPings)
                    {
                        // Probes older than 3 s are forgotten. At a 500 ms cadence with no answers
                        // that is about six outstanding, so the cap of 6 replaces one probe per
                        // tick.
                        var dead = (from kv in _pendingPings where (DateTime.UtcNow - kv.Value).TotalSeconds > 3.0 select kv.Key).ToList();
                        foreach (var d in dead) _pendingPings.Remove(d);
                        if (_pendingPings.Count < 6 && ep != null)
                        {
                            // Ids run from 1 to int.MaxValue - 1, so an ack is matched by id
                            // alone.
                            uint pid = (uint)_rnd.Next(1, int.MaxValue);
                            _pendingPings[pid] = DateTime.UtcNow;
                            var pb = new byte[24];
                            // Probe: type byte 2, session at 4–19, id at 20–23, 24 bytes in all.
                            // It goes to the peer directly, not through the relay.
                            pb[0] = 66; pb[1] = 66; pb[2] = 2; pb[3] = 0;
                            _session.ToByteArray().CopyTo(pb, 4);
                            BitConverter.GetBytes(pid).CopyTo(pb, 20);
                            probe = pb; dest = ep;
                        }
                    }
                    if (probe != null && dest != null && _udp != null)
                        try { await _udp.SendAsync(probe, probe.Length, dest); } catch { }
                }
                catch (OperationCanceledException) { break; }
                catch { }
            }
        }

        /// <summary>
        /// Cancellation, disposal of the socket or a SocketException ends the loop; any other
        /// receive error is skipped.
        /// </summary>
        private async Task ReceiveLoop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                UdpReceiveResult res;
                try { res = await _udp!.ReceiveAsync(ct); }
                catch (OperationCanceledException) { break; }
                catch (ObjectDisposedException) { break; }
                catch (SocketException) { break; }
                catch { if (ct.IsCancellationRequested) break; continue; }

                try { HandleDatagram(res.Buffer, res.RemoteEndPoint, false); } catch { }
            }
        }

        /// <summary>
        /// Shared by the UDP and TCP receive paths. Byte 2 picks the message: 1 registration reply,
        /// 3 ping ack, 2 ping probe, 16 sealed media.
        /// </summary>
        private void HandleDatagram(byte[] buf, IPEndPoint? from, bool viaTcp)
        {
            if (buf.Length < 4) return;
            if (buf[0] != 66 || buf[1] != 66) return;

            if (buf[2] == 1 && buf.Length >= 4)
            {
                // Over UDP a reply is accepted only from the relay endpoint; over TCP the
                // connection itself is to the relay.
                if (!viaTcp && !Equals(from, _relayEp)) return; // raspunsul vine doar de la relay
                // Code 255 is a refusal and code 1 means the peer is present; any other accepted
                // code counts as waiting.
                byte code = buf[3];
                if (code == 255) { StatusChanged?.Invoke("Relay-ul a refuzat ticketul."); return; }
                if (buf.Length < 6) return;
                int klen = buf[4];
                if (buf.Length < 6 + klen) return;
                // Reply layout: key length at byte 4, key from byte 5, then an endpoint-length
                // byte and an ASCII "ip:port" string. Each reply replaces the key. A length AesGcm
                // rejects makes sealing throw, so FrameMedia returns null and no media is sent.
                byte[] key = new byte[klen]; Buffer.BlockCopy(buf, 5, key, 0, klen);
                _sessionKey = key;
                int elen = buf[5 + klen];
                if (elen > 0 && buf.Length >= 6 + klen + elen)
                {
                    var es = Encoding.ASCII.GetString(buf, 6 + klen, elen);
                    // A malformed endpoint string throws inside the try, leaving the previous
                    // _peerEp in place.
                    try { var parts = es.Split(':'); _peerEp = new IPEndPoint(IPAddress.Parse(parts[0]), int.Parse(parts[1])); } catch { }
                }
                bool peerNow = code == 1;
                // A key-bearing reply over TCP proves the relay answers there, so sends may switch
                // to TCP from now on.
                if (viaTcp && _sessionKey != null) _tcpOk = true;
                if (peerNow != _peerPresent)
                {
                    _peerPresent = peerNow;
                    PeerPresentChanged?.Invoke(peerNow);
                    StatusChanged?.Invoke(peerNow ? "Interlocutor gasit — negociere P2P direct…" : "Se asteapta interlocutorul…");
                }
                return;
            }
            // Acks are matched by id only; unknown or expired ids are ignored. Entering direct
            // mode restarts the 3 s liveness clock.
            if (buf[2] == 3 && buf.Length >= 24)
            {
                uint pid = BitConverter.ToUInt32(buf, 20);
                lock (_pendingPings)
                    if (_pendingPings.TryGetValue(pid, out var sent))
                    {
                        _pendingPings.Remove(pid);
                        // Clamped to at least 1 so a sub-millisecond answer is not confused with
                        // the -1 "unknown" value.
                        _rttMs = Math.Max(1, (int)(DateTime.UtcNow - sent).TotalMilliseconds);
                        if (!_directMode) { _directMode = true; _lastDirectRx = DateTime.UtcNow; StatusChanged?.Invoke($"P2P direct activ ({_rttMs}ms) — fara relay pe media."); }
                    }
                return;
            }
            // Probes are answered only when their session bytes match ours. The ack echoes session
            // and id back to the sender's address, which needs an endpoint, so probes arriving
            // over TCP get no answer.
            if (buf[2] == 2 && buf.Length >= 24)
            {
                bool forThis = buf.AsSpan(4, 16).SequenceEqual(_session.ToByteArray());
                if (forThis && from != null)
                {
                    var ack = new byte[24];
                    ack[0] = 66; ack[1] = 66; ack[2] = 3; ack[3] = 0;
                    Buffer.BlockCopy(buf, 4, ack, 4, 20); // echo session + ping id
                    try { _udp?.Send(ack, ack.Length, from); } catch { }
                }
                return;
            }
            if (buf[2] != 16 || buf.Length < 45) return;
            // Decryption happens in place; from here on bytes 45 and up are plaintext.
            if (!OpenMedia(buf)) return; // auth fail / ecou
            // Only authenticated packets from the peer's own endpoint keep direct mode alive;
            // relayed copies do not.
            if (!viaTcp && _peerEp != null && from != null && _peerEp.Equals(from))
                _lastDirectRx = DateTime.UtcNow;
            if (viaTcp) _tcpOk = true;
            uint seq = BitConverter.ToUInt32(buf, 20);
            byte mediaType = buf[24];
            ushort chunkIdx = BitConverter.ToUInt16(buf, 25);
            ushort chunkCount = BitConverter.ToUInt16(buf, 27);
            _rxPackets++;
            // Loss is measured on audio only, because its seq has no gaps on the sending side.
            if (mediaType == 0) TrackRx(seq); // pierderi masurate pe fluxul audio (seq fara goluri)

            // The playout copies the payload, so the receive buffer can be dropped.
            if (mediaType == 0) { _playout?.Enqueue(seq, buf, 45, buf.Length - 45); return; } // jitter buffer ordoneaza dupa seq
            if (mediaType == 1 && _withVideo)
            {
                AssembleVideo(seq, chunkIdx, chunkCount, buf, 45, buf.Length - 45);
                return;
            }
            if (mediaType == 2 && buf.Length - 45 >= 5)
            {
                // Only loss and RTT are stored; the sender's rate bytes at 48–49 are not read.
                _remoteLoss = buf[45];
                _remoteRtt = (buf[46] << 8) | buf[47];
                return;
            }
            if (mediaType == 3) { Interlocked.Increment(ref _testRx); return; }
        }

        /// <summary>
        /// Counts gap plus one as expected packets, for example expected 10 and seq 13 adds 4
        /// expected and 1 seen, so 3 are lost. Packets behind the window, including late reordered
        /// ones, are ignored, and a jump of 400 or more is skipped without moving the window.
        /// Halving both counters past 400 keeps the ratio weighted to recent traffic.
        /// </summary>
        private void TrackRx(uint seq)
        {
            if (!_rxInit) { _rxExpected = seq; _rxInit = true; }
            if (seq >= _rxExpected && seq < _rxExpected + 400)
            {
                _rxTotal += (int)(seq - _rxExpected) + 1;
                _rxSeen++;
                _rxExpected = seq + 1;
                if (_rxTotal > 400) { _rxTotal /= 2; _rxSeen /= 2; }
            }
        }

        /// <summary>
        /// Route order: direct UDP when allowed and active, then confirmed TCP, then UDP to the
        /// relay. Counters change only when a send went out and did not throw.
        /// </summary>
        private async Task SendPacketAsync(byte[]? pkt, bool allowDirect)
        {
            if (pkt == null) return;
            try
            {
                if (allowDirect && _directMode && _peerEp != null && _udp != null) await _udp.SendAsync(pkt, pkt.Length, _peerEp);
                else if (_tcpOk && _tcpClient != null && _tcpClient.Connected)
                {
                    var framed = new byte[pkt.Length + 2];
                    framed[0] = (byte)(pkt.Length >> 8); framed[1] = (byte)(pkt.Length & 0xFF);
                    pkt.CopyTo(framed, 2);
                    await _tcpWrite.WaitAsync();
                    try { await _tcpClient.GetStream().WriteAsync(framed, default); } finally { _tcpWrite.Release(); }
                }
                else if (_relayEp != null && _udp != null) await _udp.SendAsync(pkt, pkt.Length, _relayEp);
                else return;
                _txPackets++;
                _txBytesWindow += pkt.Length;
            }
            catch { }
        }

        /// <summary>
        /// The jitter playout is built before the speaker starts pulling from it. The mic delivers
        /// 20 ms buffers, about 1920 bytes each at 48 kHz mono 16-bit. Failures are reported as
        /// status and the call keeps running without audio.
        /// </summary>
        private void StartAudio()
        {
            if (_disposed) return;
            try
            {
                // Validare device index inainte de a construi WaveInEvent;
                // fara microfon nu pornim audio.
                int micCount = 0, spkCount = 0;
                try { micCount = WaveInEvent.DeviceCount; } catch { }
                try { spkCount = WaveOut.DeviceCount; } catch { }
                if (micCount == 0) { StatusChanged?.Invoke("Fara microfon — apelul nu poate captura audio."); return; }
                if (_micDevice < 0 || _micDevice >= micCount) _micDevice = 0;
                if (_spkDevice < 0 || (spkCount > 0 && _spkDevice >= spkCount)) _spkDevice = 0;

                // The playout reports every played sample both to the _spkRef ring and to the echo
                // canceller, so the echo reference matches what the speaker actually outputs.
                _playout = new JitterPlayout(AudioHz, _spkRef, (pos, _) => _spkPosWr = pos,
                    s => _aec.PushReference(s)); // referinta EXACT ce iese la boxe (pt AEC)
                // With no output devices, device 0 is still requested; Init or Play can then throw
                // into the catch below.
                _speaker = new WaveOutEvent { DeviceNumber = spkCount == 0 ? 0 : _spkDevice }; _speaker.Init(_playout); _speaker.Play();
                _mic = new WaveInEvent { DeviceNumber = _micDevice, WaveFormat = new WaveFormat(AudioHz, 16, 1), BufferMilliseconds = 20 };
                _mic.DataAvailable += OnMicData;
                _mic.StartRecording();
                StatusChanged?.Invoke("Microfon pornit (Opus 32kbps, AGC + supresie ecou).");
            }
            catch (Exception ex)
            {
                StatusChanged?.Invoke("Microfon indisponibil: " + ex.Message.Split('\n')[0]);
            }
        }

        /// <summary>
        /// Before StartAsync, _cts is null and the null-conditional yields null, and null != false
        /// is true, so callbacks are ignored until the call starts. A 3000-byte callback yields one
        /// 1920-byte frame and leaves 1080 bytes for the next.
        /// </summary>
        private void OnMicData(object? sender, WaveInEventArgs e)
        {
            if (_muted || _enc is null || _cts?.IsCancellationRequested != false) return;
            try
            {
                // Acumuleaza si proceseaza cate un frame Opus (960 esantioane, 20ms).
                int space = _micLeft.Length - _micBuffered;
                int copy = Math.Min(e.BytesRecorded, space);
                Buffer.BlockCopy(e.Buffer, 0, _micLeft, _micBuffered, copy);
                _micBuffered += copy;

                const int frameBytes = FrameSamples * 2; // 960 * 2 = 1920
                while (_micBuffered >= frameBytes)
                {
                    Buffer.BlockCopy(_micLeft, 0, _micShort, 0, frameBytes);
                    // Shifts the leftover bytes to the front so the accumulator always starts at a
                    // frame boundary.
                    Buffer.BlockCopy(_micLeft, frameBytes, _micLeft, 0, _micBuffered - frameBytes);
                    _micBuffered -= frameBytes;
                    ProcessMicFrame();
                }
            }
            catch { }
        }

        // AEC + supresie zgomot, apoi codare Opus
        private void ProcessMicFrame()
        {
            // 1) Elimina ecoul difuzat (AEC cu referința exactă)
            _aec.Process(_micShort, 0, FrameSamples, _aecOut);
            // Writes the echo-cancelled frame back into _micShort so the gate works on it.
            Buffer.BlockCopy(_aecOut, 0, _micShort, 0, FrameSamples * 2);
            _aecResidual = _aec.ErleDb;

            // 2) Gating adaptiv (noise gate + suppressor cu Wiener)
            if (!_noiseSupp.Process(_micShort, _micOut, FrameSamples, 1.0, out double _))
            {
                _micPeak = _micPeak * 0.98 + 1.2;
                SetSpeaking(false);
                _spectral.Reset();
                SendAudioFrame(forceSilence: true);
                return;
            }
            // NS spectral per-bin (Wiener adaptiv pe fiecare frecventa)
            _spectral.Process(_micOut, FrameSamples, _spectralOut);
            SetSpeaking(true);
            _micPeak = _micPeak * 0.95 + Math.Max(1500.0, _noiseSupp.AppliedGain) * 0.05;
            // The spectral output lands in _micOut, the buffer SendAudioFrame encodes.
            Buffer.BlockCopy(_spectralOut, 0, _micOut, 0, FrameSamples * 2);
            SendAudioFrame(forceSilence: false);
        }

        /// <summary>
        /// Raises events only on a change, so a run of gated frames reports once.
        /// </summary>
        private void SetSpeaking(bool on)
        {
            if (_speaking == on) return;
            _speaking = on;
            SpeakingChanged?.Invoke(on);
            StatusChanged?.Invoke(on ? "Vorbesti" : "Taciune");
        }

        /// <summary>
        /// Encodes the 960 samples in _micOut as one Opus packet and copies exactly n bytes out,
        /// because FrameMedia copies the whole payload array. The send is not awaited, so frames
        /// can leave slightly out of order, which the receiver's jitter buffer handles.
        /// </summary>
        private void SendAudioFrame(bool forceSilence)
        {
            if (_enc is null) return;
            Array.Clear(_encBuf, 0, _encBuf.Length);
            int n = _enc.Encode(_micOut, 0, FrameSamples, _encBuf, 0, _encBuf.Length);
            if (n <= 0) return;
            var payload = new byte[n]; Buffer.BlockCopy(_encBuf, 0, payload, 0, n);
            // Audio has its own counter starting at 1, separate from _seq, so video, stats and
            // test packets leave no holes in it.
            uint s = Interlocked.Increment(ref _audioSeq);
            _ = SendPacketAsync(FrameMedia(0, payload, 0, 1, s), allowDirect: true);
        }

        public static List<string> GetCameraNames()
        {
            var list = new List<string>();
            try
            {
                var devs = new CaptureDevices();
                foreach (var desc in devs.EnumerateDescriptors())
                    list.Add(desc.Name ?? "Camera");
            }
            catch (Exception) { }
            return list;
        }

        /// <summary>
        /// Takes _camLock so it cannot interleave with OpenCamera's continuation swapping in a new
        /// device.
        /// </summary>
        private void StopCamera()
        {
            lock (_camLock)
            {
                try { if (_cam != null) { _cam.Stop(); _cam.Dispose(); _cam = null; } }
                catch { _cam = null; }
            }
        }

        /// <summary>
        /// An out-of-range index falls back to 0. The index is remembered even when video is off or
        /// the screen is the source, so a later switch back to Camera uses it.
        /// </summary>
        public void SwitchCamera(int index)
        {
            List<string> names;
            try { names = GetCameraNames(); }
            catch { return; }
            if (names.Count == 0) { StatusChanged?.Invoke("Nicio camera — verifica Settings > Privacy > Camera (desktop apps)."); return; }
            if (index < 0 || index >= names.Count) index = 0;
            _camIndex = index;
            if (_disposed) return;
            if (!_withVideo || _videoSource != BubuVideoSource.Camera) return;
            StopCamera();
            OpenCamera(index);
        }

        /// <summary>
        /// Format preference order: MJPEG at 320x240, any MJPEG up to 640 wide, any format 320
        /// wide, any up to 640 wide, then the first listed. Opening is asynchronous and the
        /// continuation owns the new device.
        /// </summary>
        private void OpenCamera(int index)
        {
            if (_disposed) return;
            try
            {
                var devices = new CaptureDevices();
                var descriptors = devices.EnumerateDescriptors().ToList();
                if (descriptors.Count == 0)
                {
                    StatusChanged?.Invoke("Nicio camera gasita — verifica Privacy > Camera, apelul continua audio.");
                    return;
                }
                if (index < 0 || index >= descriptors.Count) index = 0;
                _camIndex = index;
                var descriptor = descriptors[index];
                var chars = descriptor.Characteristics?.ToList() ?? new List<VideoCharacteristics>();
                if (chars.Count == 0) { StatusChanged?.Invoke("Camera nu expune rezolutii — apelul continua audio."); return; }
                var mjpeg = chars.Where(c => (c.ToString() ?? "").Contains("MJPEG", StringComparison.OrdinalIgnoreCase)).ToList();
                var proc = mjpeg.FirstOrDefault(c => c.Width == 320 && c.Height == 240)
                           ?? mjpeg.FirstOrDefault(c => c.Width > 0 && c.Width <= 640)
                           ?? chars.FirstOrDefault(c => c.Width == 320)
                           ?? chars.FirstOrDefault(c => c.Width > 0 && c.Width <= 640) ?? chars[0];

                descriptor.OpenAsync(proc, scope =>
                {
                    try
                    {
                        // The frame data is copied out before ReleaseNow hands the capture buffer
                        // back to FlashCap. A format Image.FromStream cannot decode throws, and
                        // that frame is skipped.
                        var pixels = scope.Buffer.ReferImage();
                        var raw = new byte[pixels.Count];
                        Buffer.BlockCopy(pixels.Array!, pixels.Offset, raw, 0, pixels.Count);
                        using (var ms = new MemoryStream(raw))
                        using (var orig = System.Drawing.Image.FromStream(ms))
                        {
                            var resized = new Bitmap(orig, new Size(320, 240));
                            // The stored clone is what camera-mode ticks send, swapped under
                            // _frameLock so a tick never sees a disposed bitmap.
                            lock (_frameLock) { _lastLocalFrame?.Dispose(); _lastLocalFrame = (Bitmap)resized.Clone(); }
                            long now = DateTime.UtcNow.Ticks;
                            // 1,200,000 ticks is 120 ms, so the local preview fires at most about
                            // eight times a second. Subscribers receive and own a separate clone.
                            if (now - Interlocked.Read(ref _lastPreviewTicks) > 1_200_000)
                            {
                                Interlocked.Exchange(ref _lastPreviewTicks, now);
                                LocalVideo?.Invoke((Bitmap)resized.Clone());
                            }
                            resized.Dispose();
                        }
                    }
                    catch { }
                    finally { try { scope.ReleaseNow(); } catch { } }
                }).ContinueWith(t =>
                {
                    // Daca engine-ul s-a inchis deja, eliberam camera
                    if (_disposed || _cts?.IsCancellationRequested == true)
                    {
                        try { t.Result?.Dispose(); } catch { }
                        return;
                    }
                    if (t.IsCanceled) { StatusChanged?.Invoke("Pornirea camerei anulata."); return; }
                    if (t.IsFaulted)
                    {
                        var why = t.Exception?.GetBaseException().Message.Split('\n')[0] ?? "eroare";
                        StatusChanged?.Invoke("Camera nu a pornit (" + why + ") — verifica Privacy > Camera, apelul continua audio.");
                        return;
                    }
                    CaptureDevice? dev;
                    try { dev = t.Result; } catch { StatusChanged?.Invoke("Camera nu a pornit — apelul continua audio."); return; }
                    lock (_camLock)
                    {
                        if (_disposed) { try { dev.Dispose(); } catch { } return; }
                        try { _cam?.Stop(); } catch { }
                        try { _cam?.Dispose(); } catch { }
                        _cam = dev;
                    }
                    try { dev.Start(); StatusChanged?.Invoke("Camera pornita (320x240)."); }
                    catch (Exception ex)
                    {
                        StatusChanged?.Invoke("Camera nu a pornit (" + ex.Message.Split('\n')[0] + ") — apelul continua audio.");
                    }
                });
            }
            catch (Exception ex)
            {
                StatusChanged?.Invoke("Camera indisponibila: " + ex.Message.Split('\n')[0]);
            }
        }

        /// <summary>
        /// Grabs the primary screen and scales it to 640x360 whatever the screen's aspect ratio. It
        /// returns null on any failure so the tick sends nothing.
        /// </summary>
        private Bitmap? CaptureScreen()
        {
            try
            {
                int w = 640, h = 360;
                var screen = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
                using var full = new Bitmap(screen.Width, screen.Height);
                using (var g = Graphics.FromImage(full))
                {
                    g.CopyFromScreen(screen.Location, Point.Empty, screen.Size);
                }
                return new Bitmap(full, w, h);
            }
            catch { return null; }
        }

        /// <summary>
        /// Rows are copied one stride at a time because Stride can include padding past 80×3 bytes.
        /// Weights 30/59/11 turn pure red 255 into gray 76.
        /// </summary>
        private static byte[] ToGray80x60(Bitmap bmp)
        {
            var gray = new byte[80 * 60];
            using var small = new Bitmap(bmp, 80, 60);
            var bmd = small.LockBits(new Rectangle(0, 0, 80, 60), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                var row = new byte[bmd.Stride];
                for (int y = 0; y < 60; y++)
                {
                    System.Runtime.InteropServices.Marshal.Copy(IntPtr.Add(bmd.Scan0, y * bmd.Stride), row, 0, bmd.Stride);
                    for (int x = 0; x < 80; x++)
                    {
                        byte b = row[x * 3]; byte g = row[x * 3 + 1]; byte r = row[x * 3 + 2];
                        gray[y * 80 + x] = (byte)((r * 30 + g * 59 + b * 11) / 100);
                    }
                }
            }
            finally { small.UnlockBits(bmd); }
            return gray;
        }

        private void SendVideoTick()
        {
            if (Interlocked.Exchange(ref _videoTickBusy, 1) == 1) return; // captura lenta: sarim tick-ul, nu le adunam
            try
            {
                if (!VideoTxEnabled) return;
                _tickCount++;
                // With a divider of 2, only every second 125 ms tick proceeds.
                if (_tickCount % _videoFpsDiv != 0) return;
                Bitmap? frame = null;
                if (_videoSource == BubuVideoSource.Screen)
                {
                    frame = CaptureScreen();
                    // Screen frames are previewed on every sending tick; camera frames are
                    // previewed by the camera callback instead.
                    lock (_frameLock) { _lastLocalFrame?.Dispose(); _lastLocalFrame = frame != null ? (Bitmap)frame.Clone() : null; }
                    if (frame != null) LocalVideo?.Invoke((Bitmap)frame.Clone());
                }
                else
                {
                    // Cloned under the lock because the camera callback can dispose and replace
                    // _lastLocalFrame at any time.
                    lock (_frameLock) { if (_lastLocalFrame != null) frame = (Bitmap)_lastLocalFrame.Clone(); }
                }
                if (frame == null) return;
                using (frame)
                {
                    var gray = ToGray80x60(frame);
                    bool similar = false;
                    if (_lastSentGray != null)
                    {
                        long diff = 0; for (int i = 0; i < gray.Length; i++) diff += Math.Abs(gray[i] - _lastSentGray[i]);
                        // Mean absolute difference over 4800 pixels. A total of 20,000 averages 4,
                        // which counts as similar.
                        similar = (diff / gray.Length) < 5;
                    }
                    // Even an unchanged picture is resent once more than a second has passed since
                    // the last send.
                    bool keyframe = (DateTime.UtcNow - _lastSentFrame).TotalSeconds > 1.0;
                    if (similar && !keyframe) return;
                    // Updated only on send, so slow drift builds up against this reference until
                    // it crosses the threshold.
                    _lastSentGray = gray; _lastSentFrame = DateTime.UtcNow;

                    byte[] jpeg;
                    using (var ms = new MemoryStream())
                    {
                        var jpgEncoder = GetJpegEncoder();
                        var eps = new EncoderParameters(1);
                        eps.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)_jpegQuality);
                        frame.Save(ms, jpgEncoder, eps);
                        jpeg = ms.ToArray();
                    }

                    // Ceiling division: a 45,300-byte JPEG makes 46 chunks, the last holding 300
                    // bytes.
                    int chunks = Math.Max(1, (jpeg.Length + VideoChunk - 1) / VideoChunk);
                    // Over 60 chunks the frame is re-encoded at 320x240 and quality 35. If that
                    // still exceeds 60 the frame is dropped and the base quality lowered by 10.
                    if (chunks > 60)
                    {
                        try
                        {
                            using var small = new Bitmap(frame, 320, 240);
                            using var ms2 = new MemoryStream();
                            var je = GetJpegEncoder();
                            var ep2 = new EncoderParameters(1);
                            ep2.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 35L);
                            small.Save(ms2, je, ep2);
                            jpeg = ms2.ToArray();
                            chunks = Math.Max(1, (jpeg.Length + VideoChunk - 1) / VideoChunk);
                        }
                        catch { }
                        if (chunks > 60) { _jpegQuality = Math.Max(25, _jpegQuality - 10); return; }
                    }
                    // All chunks of one frame share a seq. The chunk index and count enter the
                    // nonce, which keeps each chunk's nonce distinct.
                    uint seq = Interlocked.Increment(ref _seq);
                    for (ushort i = 0; i < chunks; i++)
                    {
                        int off = i * VideoChunk;
                        int len = Math.Min(VideoChunk, jpeg.Length - off);
                        var chunk = new byte[len]; Buffer.BlockCopy(jpeg, off, chunk, 0, len);
                        var pkt = FrameMedia(1, chunk, i, (ushort)chunks, seq);
                        // Null means no key yet, so the rest of the frame is abandoned.
                        if (pkt == null) break;
                        try { SendDirectOrRelay(pkt); _txPackets++; _txBytesWindow += pkt.Length; } catch { break; }
                    }

                    AdaptVideo();
                }
            }
            catch { }
            finally { Volatile.Write(ref _videoTickBusy, 0); }
        }

        /// <summary>
        /// Synchronous counterpart of SendPacketAsync for the timer thread, with the same route
        /// order and direct mode always allowed. It needs _udp even when the TCP path is taken.
        /// </summary>
        private void SendDirectOrRelay(byte[] pkt)
        {
            try
            {
                if (_udp == null) return;
                if (_directMode && _peerEp != null) _udp.Send(pkt, pkt.Length, _peerEp);
                else if (_tcpOk && _tcpClient != null && _tcpClient.Connected)
                {
                    var framed = new byte[pkt.Length + 2];
                    framed[0] = (byte)(pkt.Length >> 8); framed[1] = (byte)(pkt.Length & 0xFF);
                    pkt.CopyTo(framed, 2);
                    _tcpWrite.Wait();
                    try { _tcpClient.GetStream().Write(framed, 0, framed.Length); } finally { _tcpWrite.Release(); }
                }
                else if (_relayEp != null) _udp.Send(pkt, pkt.Length, _relayEp);
            }
            catch { }
        }

        /// <summary>
        /// Runs at most once per 2 s window. The rate is KiB per second of all counted traffic.
        /// Above 450 or with peer loss over 5% it lowers quality by 10 and, once quality is at or
        /// below 30, raises the divider. Below 150 with no loss it raises quality by 5 and, at 50
        /// or above, lowers the divider. From 50/1 three overloads give 40/1, 30/2, then 25/3.
        /// </summary>
        private void AdaptVideo()
        {
            var now = DateTime.UtcNow;
            if ((now - _txWindowStart).TotalSeconds < 2.0) return;
            double kbps = (_txBytesWindow / 1024.0) / (now - _txWindowStart).TotalSeconds;
            _txBytesWindow = 0; _txWindowStart = now;
            _txVideoKbps = kbps;
            int rlLoss = Volatile.Read(ref _remoteLoss);
            bool overLimit = kbps > 450 || rlLoss > 5;
            bool underLimit = kbps < 150 && rlLoss == 0;
            if (overLimit && (_jpegQuality > 25 || _videoFpsDiv < 3))
            {
                _jpegQuality = Math.Max(25, _jpegQuality - 10);
                if (_jpegQuality <= 30) _videoFpsDiv = Math.Min(3, _videoFpsDiv + 1);
            }
            else if (underLimit && (_jpegQuality < 55 || _videoFpsDiv > 1))
            {
                _jpegQuality = Math.Min(55, _jpegQuality + 5);
                if (_jpegQuality >= 50) _videoFpsDiv = Math.Max(1, _videoFpsDiv - 1);
            }
        }

        /// <summary>
        /// Throws when no JPEG codec exists; SendVideoTick's outer catch then drops the tick.
        /// </summary>
        private static ImageCodecInfo GetJpegEncoder()
        {
            foreach (var c in ImageCodecInfo.GetImageEncoders()) if (c.FormatID == ImageFormat.Jpeg.Guid) return c;
            throw new InvalidOperationException("Lipseste encoder JPEG.");
        }

        /// <summary>
        /// Partial incoming frames keyed by video seq, filled from the receive threads.
        /// </summary>
        private readonly ConcurrentDictionary<uint, VideoFrame> _frames = new();
        /// <summary>
        /// The first chunk to arrive fixes the chunk count for its seq. Chunks with a different
        /// count or an already-filled index are ignored, and an index beyond the count throws into
        /// the catch, which discards the partial frame. When all chunks are in, they are joined in
        /// index order and decoded.
        /// </summary>
        private void AssembleVideo(uint seq, ushort idx, ushort count, byte[] buf, int off, int len)
        {
            try
            {
                var holder = _frames.GetOrAdd(seq, _ => new VideoFrame(count));
                if (holder.Complete) return;
                if (holder.Chunks == null || holder.Chunks.Length != count) return;
                if (holder.Chunks[idx] != null) return;

                var chunk = new byte[len]; Buffer.BlockCopy(buf, off, chunk, 0, len);
                holder.Chunks[idx] = chunk;
                // Interlocked makes exactly one thread see Received reach count and complete the
                // frame.
                if (Interlocked.Increment(ref holder.Received) == count)
                {
                    holder.Complete = true;
                    var full = new byte[holder.Chunks.Sum(c => c.Length)];
                    int o = 0; foreach (var c in holder.Chunks) { Buffer.BlockCopy(c, 0, full, o, c.Length); o += c.Length; }
                    _frames.TryRemove(seq, out _);
                    // Incomplete frames more than 30 seqs older than a completed one are dropped,
                    // so lost chunks do not pile up while video keeps arriving.
                    foreach (var k in _frames.Keys) { if (k < seq && seq - k > 30) _frames.TryRemove(k, out _); }
                    using (var ms = new MemoryStream(full))
                    using (var img = Image.FromStream(ms))
                        RemoteVideo?.Invoke(new Bitmap(img)); // copie: imaginea depinde de stream-ul decodat
                }
            }
            catch { _frames.TryRemove(seq, out _); }
        }

        // Pachet de test: trimis la cadenta de test pentru a verifica legatura & pierderile
        public bool SendTestMedia(int counter)
        {
            if (_sessionKey == null) return false;
            try
            {
                var payload = Encoding.ASCII.GetBytes("bubu-test-" + counter.ToString());
                uint seq = Interlocked.Increment(ref _seq);
                var pkt = FrameMedia(3, payload, 0, 1, seq);
                if (pkt == null) return false;
                _ = SendPacketAsync(pkt, allowDirect: true);
                _txPackets++; _txBytesWindow += pkt.Length;
                return true;
            }
            catch { return false; }
        }
        public int TestRxCount => Volatile.Read(ref _testRx);

        /// <summary>
        /// Local loss uses the same rule as StatsLoop. RTT is reported only in direct mode, where
        /// the direct pings measure it. The KiB/s rate is truncated before scaling, so 12.7 gives
        /// 12288 bytes.
        /// </summary>
        public BubuCallStats GetStats()
        {
            int loss = 0;
            if (_rxTotal > 20) loss = Math.Clamp((_rxTotal - _rxSeen) * 100 / _rxTotal, 0, 100);
            return new BubuCallStats
            {
                Mode = _directMode ? "direct" : "relay",
                Transport = _directMode ? "udp-direct" : (_tcpOk ? "tcp" : "udp"),
                LossPct = loss,
                RemoteLossPct = Volatile.Read(ref _remoteLoss),
                RttMs = _directMode ? _rttMs : -1,
                TxBytesSec = (long)_txVideoKbps * 1024
            };
        }

        public void Dispose()
        {
            // Set first so camera continuations, device restarts and callbacks see it and back
            // out.
            _disposed = true;
            // Cancelling ends every background loop and makes OnMicData ignore further buffers.
            try { _cts?.Cancel(); } catch { }
            try { _videoTimer?.Dispose(); } catch { }
            finally { _videoTimer = null; }
            lock (_camLock)
                try { if (_cam != null) { _cam.Stop(); _cam.Dispose(); } } catch { }
                finally { _cam = null; }
            try
            {
                if (_mic != null)
                {
                    // Unsubscribed before stopping so a last buffer is not processed while
                    // teardown proceeds.
                    try { _mic.DataAvailable -= OnMicData; } catch { }
                    _mic.StopRecording(); _mic.Dispose();
                }
            }
            catch { }
            finally { _mic = null; }
            try { _speaker?.Stop(); _speaker?.Dispose(); } catch { }
            // Closing the socket also ends a ReceiveAsync that is still pending.
            try { _udp?.Close(); } catch { }
            try { lock (_frameLock) { _lastLocalFrame?.Dispose(); _lastLocalFrame = null; } } catch { }
        }

        // Playback cu jitter buffer: reordoneaza pachetele dupa seq, PLC la pierdere,
        // adapteaza adancimea bufferului (lag minim fara rafale/cracking).
        public static readonly int SpectralOutputCapacity = FrameSamples;

        /// <summary>
        /// NAudio pulls PCM from it on the playback thread while network threads call Enqueue, with
        /// one lock shared between them. Packets are held sorted by seq, and playback starts only
        /// once _target packets are queued. For each 20 ms frame it plays the expected packet, or
        /// rebuilds a single gap with FEC, or conceals the loss, and it adapts the buffer depth
        /// between 2 and 8 frames.
        /// </summary>
        private sealed class JitterPlayout : IWaveProvider
        {
            public WaveFormat WaveFormat => _fmt;
            /// <summary>
            /// More than 24 queued packets (about 480 ms) means new ones are dropped. A repeated
            /// seq overwrites the earlier copy.
            /// </summary>
            public void Enqueue(uint seq, byte[] buf, int off, int len)
            {
                var pkt = new byte[len]; Buffer.BlockCopy(buf, off, pkt, 0, len);
                lock (_lock) { if (_q.Count > 24) return; _q[seq] = pkt; }
            }

            // placa cere mai multe frame-uri odata (WaveOutEvent: 150ms): umplem cate un frame de 20ms,
            // restul unui frame ramane pentru cererea urmatoare
            private readonly byte[] _frameBuf = new byte[FrameSamples * 2];
            /// <summary>
            /// Starts at the end so the first Read decodes a frame immediately.
            /// </summary>
            private int _frameOff = FrameSamples * 2;
            /// <summary>
            /// Always returns the full count, so NAudio never sees the end of the stream. A 150 ms
            /// request of 14400 bytes is 7.5 frames, and the half frame left over is served first
            /// on the next request.
            /// </summary>
            public int Read(byte[] buffer, int offset, int count)
            {
                for (int done = 0, n; done < count; done += n, _frameOff += n)
                {
                    if (_frameOff == _frameBuf.Length) { ReadFrame(_frameBuf, 0, _frameBuf.Length); _frameOff = 0; }
                    n = Math.Min(_frameBuf.Length - _frameOff, count - done);
                    Buffer.BlockCopy(_frameBuf, _frameOff, buffer, offset + done, n);
                }
                return count;
            }

            /// <summary>
            /// Called with exactly one frame of bytes, so frames here is 960 samples.
            /// </summary>
            private int ReadFrame(byte[] buffer, int offset, int count)
            {
                int frames = count / 2;
                var tmp = new short[frames];
                bool have = false;
                lock (_lock)
                {
                    if (!_init)
                    {
                        // Until anchored it outputs silence. With _target 4 that is roughly 80 ms
                        // of audio queued before playback begins.
                        if (_q.Count < _target) { WriteSilence(buffer, offset, count); return count; }
                        // Anchors at the lowest queued seq, which is also where it re-anchors
                        // after a long gap.
                        _expected = _q.Keys.Min(); _init = true;
                    }
                    if (_q.TryGetValue(_expected, out var cur))
                    {
                        _q.Remove(_expected);
                        try
                        {
                            // Normal decode. A short result is zero-padded, and the frame is kept
                            // in _lastPcm for concealment.
                            int n = _dec.Decode(cur, 0, cur.Length, tmp, 0, Math.Min(FrameSamples, frames), false);
                            if (n > 0) { if (n < frames) Array.Clear(tmp, n, frames - n); Buffer.BlockCopy(tmp, 0, _lastPcm, 0, Math.Min(frames, FrameSamples) * 2); have = true; _plcStreak = 0; _earlyCount++; }
                        }
                        catch { }
                        _expected++;
                    }
                    else if (_q.TryGetValue(_expected + 1, out var nxt))
                    {
                        // pierdere unica: reconstructie cu FEC din pachetul urmator
                        _q.Remove(_expected + 1);
                        try
                        {
                            // Decoding the next packet with the FEC flag rebuilds the missing
                            // frame from the next packet's redundant data. That packet is consumed
                            // too, so its own frame is not played and _expected moves by two.
                            int n = _dec.Decode(nxt, 0, nxt.Length, tmp, 0, Math.Min(FrameSamples, frames), true);
                            if (n > 0) { if (n < frames) Array.Clear(tmp, n, frames - n); Buffer.BlockCopy(tmp, 0, _lastPcm, 0, Math.Min(frames, FrameSamples) * 2); have = true; _plcStreak = 0; }
                        }
                        catch { }
                        _expected += 2;
                    }
                    // The signed difference treats keys behind _expected as stale, even across a
                    // uint wrap. At most 8 are removed per frame.
                    foreach (var k in _q.Keys.Where(k => (int)(_expected - k) > 0).Take(8).ToList()) _q.Remove(k);
                    // Counts frames whose successor has not arrived yet, a sign the buffer is too
                    // shallow.
                    if (!_q.ContainsKey(_expected)) _lateCount++; // pachet real intarziat (nu lost in rafala)
                    // Every 200 counted events the depth is adjusted: more than 60 late adds a
                    // frame up to 8, fewer than 10 late removes one down to 2.
                    if (_lateCount + _earlyCount > 200)
                    {
                        if (_lateCount > 60 && _target < 8) _target++;
                        else if (_lateCount < 10 && _target > 2) _target--;
                        _lateCount = 0; _earlyCount = 0;
                    }
                }
                if (!have)
                {
                    // Repeats the last decoded frame, fading by 0.85 per step: 0.85, 0.72, 0.61,
                    // 0.52, 0.44. After five misses it outputs silence and drops the anchor.
                    if (_plcStreak < 5)
                    {
                        double fade = Math.Pow(0.85, _plcStreak + 1);
                        for (int i = 0; i < Math.Min(frames, FrameSamples); i++) tmp[i] = (short)(_lastPcm[i] * fade);
                        if (frames > FrameSamples) Array.Clear(tmp, FrameSamples, frames - FrameSamples);
                        _plcStreak++;
                    }
                    else _init = false; // nimic sosit de 5 cadre (ex. peer pe mute): ne reancoram pe pachetele urmatoare, altfel _expected fuge inaintea lor
                    // Advances even while concealing, so a packet arriving later than its slot is
                    // discarded as stale instead of delaying everything after it.
                    _expected++;
                }
                Buffer.BlockCopy(tmp, 0, buffer, offset, count);
                // Every output sample goes to the shared ring and the echo reference in playback
                // order, keeping the AEC aligned with the speaker.
                for (int i = 0; i < frames; i++)
                {
                    short s = tmp[i < FrameSamples ? i : 0];
                    _spkRef[_spkPosLocal] = s;
                    _spkPosLocal = (_spkPosLocal + 1) % _spkRef.Length;
                    _pushEchoRef(s);
                }
                _setSpkPos(_spkPosLocal, 0);
                return count;
            }

            private static void WriteSilence(byte[] buffer, int offset, int count) { Array.Clear(buffer, offset, count); }

            public JitterPlayout(int hz, short[] spkRef, Action<int, int> setSpkPos, Action<short>? pushEchoRef)
            {
                _fmt = new WaveFormat(hz, 16, 1);
                _dec = new OpusDecoder(hz, 1);
                _spkRef = spkRef; _setSpkPos = setSpkPos;
                _pushEchoRef = pushEchoRef ?? (_ => { });
            }

            private readonly Action<short> _pushEchoRef;
            private readonly WaveFormat _fmt;
            private readonly OpusDecoder _dec;
            private readonly SortedDictionary<uint, byte[]> _q = new();
            private readonly object _lock = new();
            private uint _expected;
            private bool _init;
            private short[] _lastPcm = new short[FrameSamples];
            private int _plcStreak;
            private int _lateCount, _earlyCount;
            private readonly short[] _spkRef;
            private readonly Action<int, int> _setSpkPos;
            private int _spkPosLocal;
            private const int FrameSamples = 960;
            /// <summary>
            /// Initial buffer depth of 4 frames, about 80 ms.
            /// </summary>
            private int _target = 4;
        }

        /// <summary>
        /// Received is incremented with Interlocked, and Complete stops a late duplicate from
        /// reassembling the frame a second time.
        /// </summary>
        private sealed class VideoFrame
        {
            public byte[][] Chunks;
            public int Received;
            public bool Complete;
            public VideoFrame(ushort count) { Chunks = new byte[count][]; }
        }
    }
}
