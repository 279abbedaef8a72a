// Stand-in for the server's call relay, for tests and local runs: UDP and TCP on one port of
// 127.0.0.1, speaking the packets of src/BubuCallEngine.cs (REGISTER -> reply with the session
// key, MEDIA forwarded unchanged to the other party).
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace GalriTro.Server;

sealed class Relay
{
    sealed class Session { public Guid Id; public byte[] Key = []; public string CallerTicket = "", CalleeTicket = ""; }
    sealed class TcpLeg { public required NetworkStream Stream; }
    sealed class Leg { public required Session S; public string Ticket = ""; public IPEndPoint? Udp; public TcpLeg? Tcp; public DateTime Seen; }

    static readonly TimeSpan Silent = TimeSpan.FromSeconds(30);
    readonly object _lock = new();
    readonly Dictionary<string, Session> _byTicket = new();
    readonly Dictionary<string, Session> _bySid = new();
    readonly Dictionary<object, Leg> _legs = new();   // key: the UDP endpoint or the TcpLeg
    readonly bool _p2p;
    readonly UdpClient _udp;
    readonly TcpListener _tcp;
    public int Port { get; }

    /// <param name="p2p">Tell each party the other's UDP endpoint (enables direct P2P media);
    /// false keeps all media on the relay.</param>
    public Relay(int port, bool p2p)
    {
        Port = port;
        _p2p = p2p;
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        _tcp = new TcpListener(IPAddress.Loopback, port);
    }

    public void Start(CancellationToken ct)
    {
        _tcp.Start();
        _ = Task.Run(() => UdpLoop(ct));
        _ = Task.Run(() => AcceptLoop(ct));
        _ = Task.Run(() => ExpireLoop(ct));
    }

    /// <summary>A new call session: a GUID, a 32-byte key, and one ticket per party.</summary>
    public (string sessionId, string ticket) NewSession()
    {
        static string Ticket() => Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
        var s = new Session { Id = Guid.NewGuid(), Key = RandomNumberGenerator.GetBytes(32), CallerTicket = Ticket(), CalleeTicket = Ticket() };
        lock (_lock)
        {
            _byTicket[s.CallerTicket] = s;
            _byTicket[s.CalleeTicket] = s;
            _bySid[s.Id.ToString()] = s;
        }
        return (s.Id.ToString(), s.CallerTicket);
    }

    /// <summary>The ticket the callee should use, given the caller's (unchanged if unknown).</summary>
    public string CalleeTicket(string sessionId, string callerTicket)
    {
        lock (_lock)
            return _bySid.TryGetValue(sessionId, out var s) && s.CallerTicket == callerTicket ? s.CalleeTicket : callerTicket;
    }

    async Task UdpLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var r = await _udp.ReceiveAsync(ct);
                Handle(r.Buffer, r.RemoteEndPoint, null);
            }
            catch (OperationCanceledException) { break; }
            catch (SocketException) { }
        }
    }

    async Task AcceptLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient c;
            try { c = await _tcp.AcceptTcpClientAsync(ct); }
            catch (OperationCanceledException) { break; }
            catch (SocketException) { continue; }
            _ = Task.Run(() => TcpLoop(c, ct));
        }
    }

    async Task TcpLoop(TcpClient c, CancellationToken ct)
    {
        var leg = new TcpLeg { Stream = c.GetStream() };
        try
        {
            var len = new byte[2];
            while (true)
            {
                await leg.Stream.ReadExactlyAsync(len, ct);
                int n = (len[0] << 8) | len[1];
                if (n == 0) break;
                var buf = new byte[n];
                await leg.Stream.ReadExactlyAsync(buf, ct);
                Handle(buf, null, leg);
            }
        }
        catch (Exception) { }
        lock (_lock) _legs.Remove(leg);
        c.Dispose();
    }

    async Task ExpireLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(5000, ct); } catch (OperationCanceledException) { break; }
            lock (_lock)
                foreach (var (key, leg) in _legs.Where(l => DateTime.UtcNow - l.Value.Seen > Silent).ToList())
                {
                    _legs.Remove(key);
                    leg.Tcp?.Stream.Close();
                }
        }
    }

    /// <summary>
    /// The other party's live legs. Legs with another ticket belong to the other party; with one
    /// shared ticket, another leg of the same transport is taken as the other client (a client's
    /// own UDP and TCP legs are never paired with each other).
    /// </summary>
    IEnumerable<Leg> Others(Leg leg) => _legs.Values.Where(o => o != leg && o.S == leg.S && DateTime.UtcNow - o.Seen <= Silent
        && (o.Ticket != leg.Ticket || (o.Tcp == null) == (leg.Tcp == null)));

    void Handle(byte[] buf, IPEndPoint? udp, TcpLeg? tcp)
    {
        if (buf.Length < 4 || buf[0] != 0x42 || buf[1] != 0x42) return;
        object key = (object?)udp ?? tcp!;
        var sends = new List<(IPEndPoint? udp, TcpLeg? tcp, byte[] pkt)>();
        lock (_lock)
        {
            if (buf[2] == 1)
            {
                int tl = buf.Length >= 6 ? (buf[4] << 8) | buf[5] : -1;
                Session? s = null;
                if (tl < 0 || buf.Length < 6 + tl + 16
                    || !_byTicket.TryGetValue(Encoding.ASCII.GetString(buf, 6, tl), out s)
                    || new Guid(buf.AsSpan(6 + tl, 16)) != s.Id)
                    sends.Add((udp, tcp, [0x42, 0x42, 0x01, 0xFF]));
                else
                {
                    bool isNew = !_legs.TryGetValue(key, out var leg) || leg.S != s;
                    if (isNew) _legs[key] = leg = new Leg { S = s, Udp = udp, Tcp = tcp };
                    leg!.Ticket = Encoding.ASCII.GetString(buf, 6, tl);
                    leg.Seen = DateTime.UtcNow;
                    var others = Others(leg).ToList();
                    sends.Add((udp, tcp, Reply(s, others.Count > 0, others.FirstOrDefault(o => o.Udp != null)?.Udp)));
                    // The first party learns at once that the second has arrived.
                    if (isNew)
                        foreach (var o in others) sends.Add((o.Udp, o.Tcp, Reply(s, true, leg.Udp)));
                }
            }
            else if (buf[2] == 16 && buf.Length >= 45 && _legs.TryGetValue(key, out var leg)
                     && new Guid(buf.AsSpan(4, 16)) == leg.S.Id)
            {
                leg.Seen = DateTime.UtcNow;
                // To the other party only, preferring its TCP leg (it uses TCP when UDP failed).
                var to = Others(leg).OrderByDescending(o => o.Tcp != null).ThenByDescending(o => o.Seen).FirstOrDefault();
                if (to != null) sends.Add((to.Udp, to.Tcp, buf));
            }
        }
        foreach (var (u, t, pkt) in sends) Send(u, t, pkt);
    }

    /// <summary>42 42 01 code | klen key | elen endpoint.</summary>
    byte[] Reply(Session s, bool peer, IPEndPoint? peerEp)
    {
        var ep = _p2p && peerEp != null ? Encoding.ASCII.GetBytes(peerEp.ToString()) : [];
        var r = new List<byte> { 0x42, 0x42, 0x01, (byte)(peer ? 1 : 0), (byte)s.Key.Length };
        r.AddRange(s.Key);
        r.Add((byte)ep.Length);
        r.AddRange(ep);
        return r.ToArray();
    }

    void Send(IPEndPoint? udp, TcpLeg? tcp, byte[] pkt)
    {
        try
        {
            if (udp != null) _udp.Send(pkt, pkt.Length, udp);
            else lock (tcp!) tcp.Stream.Write([(byte)(pkt.Length >> 8), (byte)pkt.Length, .. pkt]);
        }
        catch (Exception) { }
    }
}
