/*
 * Keeps one audio capture device open through MediaCapture. Connect finds the device by matching
 * its id against the listed audio capture devices, retrying if needed, then sets up an audio-only
 * Communications capture on it. Open adds a started frame reader to that capture, and Close stops
 * and releases it. Disconnect calls Close before disposing the capture, and Dispose calls
 * Disconnect. Open needs a successful Connect first. Every WinRT async call is waited on
 * synchronously, so each method blocks the calling thread.
 */
using Microsoft.Extensions.Logging;
using Windows.Devices.Enumeration;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;

namespace CallControlProvider.CallControllers;

/// <summary>
/// Uses MediaCapture to keep the microphone alive while the app is active.
/// If you capture audio frames, wire up a dummy MediaFrameReader (see Open()).
/// </summary>
internal interface IMicrophoneController : IDisposable
{
    void Connect(CallControl.Plugins.IDevice device);
    void Disconnect();
    void Open();
    void Close();
}

internal class MediaCaptureMicrophoneController : IMicrophoneController
{
    private readonly ILogger<MediaCaptureMicrophoneController> logger;

    /// <summary>
    /// mediaCapture and mediaCaptureDeviceId are set together and cleared together, so a non-null
    /// capture means Connect succeeded for that full device id.
    /// </summary>
    private MediaCapture? mediaCapture;
    private string? mediaCaptureDeviceId;
    /// <summary>
    /// Non-null only while a reader has started successfully; Close is where it gets stopped,
    /// disposed and cleared.
    /// </summary>
    private MediaFrameReader? dummyAudioFrameReader;

    public MediaCaptureMicrophoneController(ILogger<MediaCaptureMicrophoneController> logger)
    {
        this.logger = logger;
    }

    public void Connect(CallControl.Plugins.IDevice device)
    {
        if (device == null)
        {
            logger.LogError("Connect() - device parameter is null.");
            return;
        }

        string deviceId = device.GetId();

        if (string.IsNullOrWhiteSpace(deviceId))
        {
            logger.LogError("Connect() - device.GetId() returned empty id.");
            return;
        }

        // Five tries with a one-second wait between them, so a device that never appears blocks
        // for about four seconds, plus enumeration time, before Connect gives up.
        const int MaxRetries = 5;
        DeviceInformation? dev = null;

        for (int attempt = 1; attempt <= MaxRetries; attempt++)
        {
            var devices = DeviceInformation.FindAllAsync(DeviceClass.AudioCapture).GetAwaiter().GetResult();
            // Case-insensitive substring match, because the given id may be only part of the full
            // device id; if several devices contain it, the first one in the enumeration wins.
            dev = devices.FirstOrDefault(d => d.Id.Contains(deviceId, StringComparison.OrdinalIgnoreCase));

            if (dev != null)
            {
                // Switching to the full id makes the same-device check and AudioDeviceId below
                // compare and use the complete id.
                deviceId = dev.Id; // Update to full device ID
                logger.LogInformation("Connect() - found matching device on attempt {attempt} of {maxRetries}.", attempt, MaxRetries);
                break;
            }

            if (attempt < MaxRetries)
            {
                logger.LogDebug("Connect() - device not found, retrying... (attempt {attempt} of {maxRetries})", attempt, MaxRetries);
                Task.Delay(1000).Wait();
            }
        }

        if (dev == null)
        {
            logger.LogError("Connect() - deviceId: {deviceId} not found among audio capture devices after {maxRetries} attempts.", deviceId, MaxRetries);
            // A fresh enumeration is logged so the log shows which devices existed when matching
            // failed.
            var finalDevices = DeviceInformation.FindAllAsync(DeviceClass.AudioCapture).GetAwaiter().GetResult();
            logger.LogInformation("Discovered devices: {0}.", string.Join(", ", finalDevices.Select(d => d.Id).ToArray()));
            return;
        }

        // If already connected to the same device, do nothing
        if (mediaCapture != null && string.Equals(mediaCaptureDeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
        {
            logger.LogInformation("Connect() - already connected to deviceId: {deviceId}.", deviceId);
            return;
        }

        // Otherwise, disconnect if necessary, then create a new MediaCapture.
        Disconnect();

        // Disconnect has already closed any reader and disposed the earlier capture, so if setup
        // fails here the controller ends up with no device at all, not the old one.
        try
        {
            logger.LogInformation("Connect() - initializing MediaCapture for deviceId: {deviceId}.", deviceId);

            var mcSettings = new MediaCaptureInitializationSettings
            {
                StreamingCaptureMode = StreamingCaptureMode.Audio, // Audio-only (no video source)
                MediaCategory = Windows.Media.Capture.MediaCategory.Communications,
                AudioProcessing = Windows.Media.AudioProcessing.Raw,
                AudioDeviceId = deviceId
            };

            var mc = new MediaCapture();
            // If this throws, the catch below leaves both fields null, and Connect returns without
            // throwing.
            mc.InitializeAsync(mcSettings).GetAwaiter().GetResult();

            // The fields are assigned only after initialization succeeds, so a capture that failed
            // to initialize is never stored.
            mediaCapture = mc;
            mediaCaptureDeviceId = deviceId;

            logger.LogInformation("Connect() - microphone initialized for deviceId: {deviceId}.", deviceId);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Connect() - failed to initialize microphone for deviceId: {deviceId}.", deviceId);
            mediaCapture = null;
            mediaCaptureDeviceId = null;
        }
    }

    public void Disconnect()
    {
        // The reader is closed first because it was created from this capture.
        Close();

        if (mediaCapture != null)
        {
            try
            {
                logger.LogInformation("Disconnect() - disposing MediaCapture for deviceId: {deviceId}.", mediaCaptureDeviceId);
                mediaCapture.Dispose();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Disconnect() - exception disposing MediaCapture.");
            }
            finally
            {
                // The finally block clears the fields even if Dispose throws, so a later Connect
                // always starts from a disconnected state.
                mediaCapture = null;
                mediaCaptureDeviceId = null;
            }
        }
    }

    public void Open()
    {
        if (mediaCapture == null)
        {
            logger.LogError("Open() - MediaCapture is not initialized; cannot open microphone.");
            return;
        }

        // Try to attach a dummy audio frame reader if an audio frame source exists
        if (dummyAudioFrameReader != null)
        {
            logger.LogInformation("Open() - dummy audio frame reader already started for deviceId: {deviceId}.", mediaCaptureDeviceId);
            return;
        }

        try
        {
            // An audio-only capture may expose no audio frame source; then Open only logs, and the
            // capture stays initialized without a reader.
            var audioSource = mediaCapture.FrameSources.Values
                .FirstOrDefault(s => s.Info.SourceKind == MediaFrameSourceKind.Audio);

            if (audioSource != null)
            {
                var reader = mediaCapture.CreateFrameReaderAsync(audioSource).AsTask().GetAwaiter().GetResult();
                // In Realtime mode the reader may drop frames rather than buffer them, so frames
                // that nothing reads do not pile up.
                reader.AcquisitionMode = MediaFrameReaderAcquisitionMode.Realtime;
                var status = reader.StartAsync().AsTask().GetAwaiter().GetResult();
                if (status == MediaFrameReaderStartStatus.Success)
                {
                    dummyAudioFrameReader = reader;
                    logger.LogInformation("Open() - dummy audio frame reader started for deviceId: {deviceId}.", mediaCaptureDeviceId);
                }
                else
                {
                    // A reader that failed to start is disposed and not stored, so the next Open
                    // tries again.
                    reader.Dispose();
                    logger.LogWarning("Open() - failed to start dummy audio frame reader (status: {status}).", status);
                }
            }
            else
            {
                logger.LogDebug("Open() - no audio frame source available to attach dummy reader.");
            }
        }
        catch (Exception ex)
        {
            // Every failure in this step is logged as a warning; Open never throws to its caller.
            logger.LogWarning(ex, "Open() - exception creating dummy audio frame reader (optional step skipped).");
        }
    }

    public void Close()
    {
        if (dummyAudioFrameReader != null)
        {
            try
            {
                logger.LogInformation("Close() - stopping dummy audio frame reader for deviceId: {deviceId}.", mediaCaptureDeviceId);
                // Even if stopping throws, the finally block disposes and clears the reader so a
                // later Open can attach a new one.
                dummyAudioFrameReader.StopAsync().AsTask().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Close() - exception stopping dummy audio frame reader.");
            }
            finally
            {
                dummyAudioFrameReader.Dispose();
                dummyAudioFrameReader = null;
            }
        }
        else
        {
            logger.LogInformation("Close() - no dummy audio frame reader to stop for deviceId: {deviceId}.", mediaCaptureDeviceId);
        }
    }

    public void Dispose()
    {
        // A second call only logs, because Close and the capture cleanup each check for null
        // first.
        Disconnect();
    }
}
