// Stand-in for NAudio.WinForms' WaveIn (not served by the registry; winmm.dll is not on Linux/Mono):
// only its device statics, which describe the process's virtual audio cable.
namespace NAudio.Wave;

public class WaveIn
{
    public static int DeviceCount => WaveInEvent.DeviceCount;

    public static WaveInCapabilities GetCapabilities(int devNumber) => WaveInEvent.GetCapabilities(devNumber);
}
