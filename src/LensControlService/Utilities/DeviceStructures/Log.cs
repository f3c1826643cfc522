/*
 * Carries a log level and a log path; the path starts empty instead of null.
 */
namespace LensControlService.Utilities.DeviceStructures
{
    public class Log
    {
        public Log()
        {
            Path = string.Empty;
        }

        public int LogLevel { get; set; }

        public string Path { get; set; }
    }
}
