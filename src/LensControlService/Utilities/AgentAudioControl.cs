/*
 * Audio control states numbered 0 to 4, with Unknown as the default.
 */
namespace LensControlService.Utilities;

public enum AgentAudioControl
{
  Unknown = 0,
  Not_Supported = 1,
  Disabled = 2,
  Off = 3,
  On = 4
}
