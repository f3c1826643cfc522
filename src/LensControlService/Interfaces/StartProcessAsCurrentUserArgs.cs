/*
 * Mutable struct bundling command line, working directory, parameters and a Process; as a value
 * type, each copy is independent.
 */
using System.Diagnostics;

namespace LensControlService.Interfaces;

public struct StartProcessAsCurrentUserArgs
{
    public string ProcessCommandLine { get; set; }
    public string ProcessWorkingDirectory { get; set; }
    public string[] Parameters { get; set; }
    public Process UserProcess { get; set; }
}
