namespace LensControlService.Utilities;

/// <summary>
/// Specifies the possible movements a camera can perform.
/// </summary>
public enum CameraMovement
{
  /// <summary>
  /// Represents an immediate camera movement without any transition.
  /// </summary>
  Cut,

  /// <summary>
  /// Represents an automatic panning camera movement.
  /// </summary>
  AutoPan
}
