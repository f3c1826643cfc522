/*
 * Lists system capture devices as IDevice objects and raises CaptureDeviceArrived with a read-only
 * list of strings.
 */
using System;
using System.Collections.Generic;

namespace CallControl.Plugins
{
    public interface ISystemAudioDeviceEnumerator
    {
        ICollection<IDevice> GetCaptureDeviceList();

        event Action<IReadOnlyList<string>>? CaptureDeviceArrived;
    }
}
