// Stand-in for NAudio.WinMM's device capability structs (winmm.dll is not on Linux/Mono):
// they describe the process's virtual audio cable (LoopbackCable).
namespace NAudio.Wave;

public struct WaveInCapabilities
{
    internal WaveInCapabilities(string productName, int channels) { ProductName = productName; Channels = channels; }

    public string ProductName { get; }
    public int Channels { get; }
}

public struct WaveOutCapabilities
{
    internal WaveOutCapabilities(string productName) { ProductName = productName; }

    public string ProductName { get; }
}
