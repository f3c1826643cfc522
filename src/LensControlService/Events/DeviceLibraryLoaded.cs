/*
 * Mutable class event reporting a loaded device library's version, empty by default.
 */
using System;
using LensControlService.Interfaces;

namespace LensControlService.Events;

public class DeviceLibraryLoaded : IEvent
{
    public string Version { get; set; } = string.Empty;
}
