// Stand-in for NAudio.Wasapi's device enumeration (COM/ole32 and WASAPI are not on Linux/Mono):
// the endpoints are the two ends of the process's virtual audio cable, one capture, one render.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace NAudio.CoreAudioApi;

public enum DataFlow { Render, Capture, All }

[Flags]
public enum DeviceState { Active = 1, Disabled = 2, NotPresent = 4, Unplugged = 8, All = 15 }

public class MMDeviceEnumerator : IDisposable
{
    private static readonly MMDevice[] Endpoints =
    {
        new("Microphone (Virtual audio cable)", DataFlow.Capture),
        new("Speakers (Virtual audio cable)", DataFlow.Render),
    };

    public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask) =>
        new(Endpoints.Where(d => (dataFlow == DataFlow.All || d.DataFlow == dataFlow) && (d.State & dwStateMask) != 0).ToList());

    public void Dispose() { }
}

public class MMDeviceCollection : IEnumerable<MMDevice>
{
    private readonly List<MMDevice> _devices;
    internal MMDeviceCollection(List<MMDevice> devices) { _devices = devices; }
    public IEnumerator<MMDevice> GetEnumerator() => _devices.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class MMDevice
{
    internal MMDevice(string friendlyName, DataFlow dataFlow) { FriendlyName = friendlyName; DataFlow = dataFlow; }

    public string FriendlyName { get; }
    public DeviceState State => DeviceState.Active;
    public AudioEndpointVolume AudioEndpointVolume { get; } = new();
    internal DataFlow DataFlow { get; }
}

/// <summary>The cable has no volume control: it passes everything at full level, unmuted.</summary>
public class AudioEndpointVolume
{
    public float MasterVolumeLevelScalar => 1f;
    public bool Mute => false;
}
