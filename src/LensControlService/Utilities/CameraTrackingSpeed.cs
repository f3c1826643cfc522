/*
 * Camera tracking speeds numbered 0 (Slow) to 2 (Fast), with Slow as the default.
 */
namespace LensControlService.Utilities;

public enum CameraTrackingSpeed
{
  Slow,
  Normal,
  Fast
}
