/*
 * Plain mutable data holder for an application process: where its executable lives, how it was
 * launched, which process and session it runs in, and its start mode.
 */
namespace LensControlService.MtrSettings.Monitor;

public class AppDetails
{
    public string FileName { get; set; }

    public string FileLocation { get; set; }

    public string Arguments { get; set; }

    public string Manufacturer { get; set; }

    public int ProcessId { get; set; }

    public int SessionId { get; set; }

    public string OriginalFileName { get; set; }

    public ApplicationStartMode StartMode { get; set; }
}
