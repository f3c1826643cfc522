// Stand-in for Windows.Media.Capture (the Windows microphone capture that the Bluetooth provider keeps open so the
// headset's audio link stays up): the members MediaCaptureMicrophoneController calls. There is no microphone here; the
// capture offers one audio frame source and its reader starts and stops without reading audio.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Devices.Enumeration
{
    public enum DeviceClass
    {
        All = 0,
        AudioCapture = 1,
        AudioRender = 2,
    }

    /// <summary>The audio endpoints come from the simulated list $CALLCONTROL_AUDIO_ENDPOINTS (see stubs/WindowsAudio).</summary>
    public sealed class DeviceInformation
    {
        private DeviceInformation(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }

        /// <summary>
        /// Windows enumerates the system's devices of that class, but here they come from the
        /// tab-separated endpoints file. A missing file gives an empty list, and any class other
        /// than AudioCapture or All matches only render lines.
        /// </summary>
        public static IAsyncOperation<IReadOnlyList<DeviceInformation>> FindAllAsync(DeviceClass deviceClass)
        {
            var path = Environment.GetEnvironmentVariable("CALLCONTROL_AUDIO_ENDPOINTS") ?? "/tmp/callcontrol-audio-endpoints.txt";
            var flow = deviceClass == DeviceClass.AudioCapture ? "capture" : "render";
            IReadOnlyList<DeviceInformation> devices = !System.IO.File.Exists(path) ? new List<DeviceInformation>() :
                System.IO.File.ReadAllLines(path).Select(line => line.Split('\t'))
                    .Where(fields => fields.Length >= 3 && (deviceClass == DeviceClass.All || fields[2] == flow))
                    .Select(fields => new DeviceInformation(fields[0], fields[1])).ToList();
            return new Windows.Media.Capture.CompletedOperation<IReadOnlyList<DeviceInformation>>(devices);
        }
    }
}

namespace Windows.Media
{
    public enum AudioProcessing
    {
        Default = 0,
        Raw = 1,
    }
}

namespace Windows.Media.Capture
{
    using Windows.Media.Capture.Frames;

    public enum StreamingCaptureMode
    {
        AudioAndVideo = 0,
        Audio = 1,
        Video = 2,
    }

    public enum MediaCategory
    {
        Other = 0,
        Communications = 1,
        Media = 2,
    }

    public sealed class MediaCaptureInitializationSettings
    {
        public StreamingCaptureMode StreamingCaptureMode { get; set; }
        public MediaCategory MediaCategory { get; set; }
        public Windows.Media.AudioProcessing AudioProcessing { get; set; }
        public string AudioDeviceId { get; set; } = string.Empty;
    }

    public sealed class MediaCapture : IDisposable
    {
        private readonly Dictionary<string, MediaFrameSource> frameSources = new();

        public IReadOnlyDictionary<string, MediaFrameSource> FrameSources => frameSources;

        public Task InitializeAsync(MediaCaptureInitializationSettings settings)
        {
            // Windows opens the device and its frame sources, but here every setting except
            // AudioDeviceId is ignored. One Audio source is added under that id, and the id need
            // not exist.
            frameSources[settings.AudioDeviceId] = new MediaFrameSource(new MediaFrameSourceInfo(MediaFrameSourceKind.Audio));
            return Task.CompletedTask;
        }

        public IAsyncOperation<MediaFrameReader> CreateFrameReaderAsync(MediaFrameSource source) =>
            new CompletedOperation<MediaFrameReader>(new MediaFrameReader());

        public void Dispose()
        {
        }
    }

    internal sealed class CompletedOperation<TResult>(TResult result) : IAsyncOperation<TResult>
    {
        public TResult GetResults() => result;
    }
}

namespace Windows.Media.Capture.Frames
{
    public enum MediaFrameSourceKind
    {
        Custom = 0,
        Color = 1,
        Infrared = 2,
        Depth = 3,
        Audio = 4,
    }

    public enum MediaFrameReaderAcquisitionMode
    {
        Realtime = 0,
        Buffered = 1,
    }

    public enum MediaFrameReaderStartStatus
    {
        Success = 0,
        UnknownFailure = 1,
    }

    public sealed class MediaFrameSourceInfo(MediaFrameSourceKind sourceKind)
    {
        public MediaFrameSourceKind SourceKind => sourceKind;
    }

    public sealed class MediaFrameSource(MediaFrameSourceInfo info)
    {
        public MediaFrameSourceInfo Info => info;
    }

    public sealed class MediaFrameReader : IDisposable
    {
        public MediaFrameReaderAcquisitionMode AcquisitionMode { get; set; }

        /// <summary>
        /// Always reports Success and reads no frames, unlike Windows, where starting a reader can
        /// fail.
        /// </summary>
        public Windows.Foundation.IAsyncOperation<MediaFrameReaderStartStatus> StartAsync() =>
            new CompletedOperation<MediaFrameReaderStartStatus>(MediaFrameReaderStartStatus.Success);

        public Windows.Foundation.IAsyncAction StopAsync() => new CompletedAction();

        public void Dispose()
        {
        }
    }

    internal sealed class CompletedAction : Windows.Foundation.IAsyncAction
    {
    }
}

namespace System
{
    /// <summary>The WinRT-to-Task bridge (System.Runtime.WindowsRuntime) for the stand-in's operations.</summary>
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> operation) => Task.FromResult(operation.GetResults());

        public static Task AsTask(this IAsyncAction action) => Task.CompletedTask;

        public static System.Runtime.CompilerServices.TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> operation) =>
            operation.AsTask().GetAwaiter();
    }
}
