/*
 * Empty class-based marker event asking for the device library log; no fields.
 */
using LensControlService.Interfaces;

namespace LensControlService.Events
{
    public class DeviceLibraryLogRequested : IEvent
    {
    }
}
