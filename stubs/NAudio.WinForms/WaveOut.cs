// Stand-in for NAudio.WinForms' WaveOut (not served by the registry; winmm.dll is not on Linux/Mono):
// only its device statics, which describe the process's virtual audio cable.
namespace NAudio.Wave;

public class WaveOut
{
    public static int DeviceCount => LoopbackCable.DeviceCount;

    public static WaveOutCapabilities GetCapabilities(int devNumber)
    {
        LoopbackCable.CheckDevice(devNumber, "waveOutGetDevCaps");
        return new WaveOutCapabilities(LoopbackCable.ProductName);
    }
}
