namespace GalriTro;

/// <summary>
/// Live diagnostic statistics of a call.
/// </summary>
public sealed class BubuCallStats
{
    /// <summary>
    /// Percentage of packets lost on this side.
    /// </summary>
    public int LossPct;                 // Local lost packets
    public int RemoteLossPct;           // Lost packets reported by the remote side
    public long TxBytesSec;             // Sent data (bytes/sec)
    public long RxBytesSec;             // Received data (bytes/sec)
    public string Mode = "relay";       // "p2p" or "relay"
    public string Transport = "udp";    // "udp" or "tcp"
    /// <summary>
    /// Round-trip time in milliseconds; stays -1 until measured.
    /// </summary>
    public int RttMs = -1;              // Latency, -1 = unknown
    public bool Encrypted = true;       // Media encryption active
}
