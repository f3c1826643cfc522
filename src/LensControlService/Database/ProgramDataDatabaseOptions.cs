/*
 * Options bound from the ProgramDataDatabase section; retries pause 500 ms by default.
 */
namespace LensControlService.Database;

public class ProgramDataDatabaseOptions
{
    public const string Section = "ProgramDataDatabase";

    public int RetryIntervalMilliseconds { get; set; } = 500;
}
