/*
 * Gathers macOS hardware and OS details for IInfoHelper by running the command-line tools
 * system_profiler, sysctl and sw_vers and parsing their text output. Each query goes through
 * RunProcessSync, which blocks on StartProcessAsync. That method starts an IProcess taken from the
 * service provider, collects stdout line by line and returns it whatever the exit code.
 * FilterOutput then picks out the single line a parser needs. Each tool-backed getter catches its
 * own exceptions, logs them and returns an empty string or zero. Details with no macOS counterpart
 * return empty strings directly.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using LensControlService.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace LensControlService.SystemInformation;

public class MacInfoHelper : IInfoHelper
{
    private readonly ILogger<MacInfoHelper> logger;
    private readonly IServiceProvider serviceProvider;
    private readonly IEnvironmentProvider environmentProvider;
    private readonly IMacOSCoreFoundationInterop macOSCoreFoundationInterop;

    /// <summary>
    /// The leading \s* lets the match accept indentation before the label, and ^ keeps it from
    /// matching the label in the middle of a line.
    /// </summary>
    private const string HardwareUUIDRegex = "^\\s*Hardware UUID:";
    private const string AppleManufacturer = "Apple Inc.";
    /// <summary>
    /// Parsed in place of a failed regex match, so a missing number yields 0 instead of a
    /// conversion exception.
    /// </summary>
    private const string ZERO = "0";

    public MacInfoHelper(ILoggerFactory loggerFactory, IServiceProvider serviceProvider, IEnvironmentProvider environmentProvider, IMacOSCoreFoundationInterop macOSCoreFoundationInterop)
    {
        this.logger = loggerFactory.CreateLogger<MacInfoHelper>();
        this.serviceProvider = serviceProvider;
        this.environmentProvider = environmentProvider;
        this.macOSCoreFoundationInterop = macOSCoreFoundationInterop;
    }

    /// <summary>
    /// Returns the first output line that matches the pattern, ignoring case, or an empty string
    /// when none does.
    /// </summary>
    private string FilterOutput(string output, string pattern)
    {
        // Splitting on both CR and LF with RemoveEmptyEntries handles either line ending without
        // producing blank lines to test.
        string[] lines = output.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        var regex = new Regex(pattern, RegexOptions.IgnoreCase);
        // Returns an empty string rather than null, which is why callers test with IsNullOrEmpty.
        return lines.FirstOrDefault(line => regex.IsMatch(line)) ?? string.Empty;
    }

    public string GetInformationUUID()
    {
        try
        {
            var output = RunProcessSync("system_profiler", "SPHardwareDataType");
            var UUIDLine = FilterOutput(output, HardwareUUIDRegex);
            if (!string.IsNullOrEmpty(UUIDLine))
            {
                // A line such as "  Hardware UUID: 1234-ABCD" splits at the colon into "  Hardware
                // UUID" and " 1234-ABCD", and the trimmed second part is returned.
                return UUIDLine.Split(':')[1].Trim();
            }
            return string.Empty;
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to get Hardware UUID from system_profiler");
        }
        return string.Empty;
    }
    private string RunProcessSync(string command, string arguments = "")
    {
        // Blocks the caller until the process exits. Task.Run moves the async work to the thread
        // pool, so its continuations do not need the blocked thread.
        return Task.Run(() => StartProcessAsync(command, arguments)).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Returns stdout as newline-separated text. Stderr is only logged, and a nonzero exit code
    /// does not make the call fail.
    /// </summary>
    public virtual async Task<string> StartProcessAsync(string command, string arguments = "")
    {
        var errors = new StringBuilder();
        var output = new StringBuilder();
        var process = serviceProvider.GetRequiredService<IProcess>();
        process.StartInfo.FileName = command;
        process.StartInfo.Arguments = arguments;
        process.StartInfo.CreateNoWindow = true;
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.RedirectStandardOutput = true;
        // Both streams must be redirected for the DataReceived events and the Begin*ReadLine calls
        // below to work.
        process.StartInfo.RedirectStandardError = true;
        process.EnableRaisingEvents = true;
        process.ErrorDataReceived += (sender, dataReceivedEventArgs) =>
        {
            // Error chunks are concatenated without separators because they are only written to
            // the log.
            errors.Append(dataReceivedEventArgs.Data);
        };
        process.OutputDataReceived += (sender, dataReceivedEventArgs) =>
        {
            // AppendLine keeps the line breaks that FilterOutput splits on. The final event
            // carries null Data and adds a trailing newline, which the callers trim.
            output.AppendLine(dataReceivedEventArgs.Data);
        };

        process.Start();

        logger.LogTrace("Load process information");
        // Asynchronous reading can only begin after Start, and it has to run on both streams so
        // that neither pipe fills up and stalls the child.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        await process.WaitForExitAsync();

        // Stderr text is logged at error level only when the exit code is nonzero. Otherwise it is
        // treated as noise and logged at trace level.
        if (errors.Length > 0)
        {
            if (process.ExitCode != 0)
            {
                logger.LogError("Failed to get process {Errors}", errors);
            }
            else
            {
                logger.LogTrace("Failed to get process {Errors}", errors);
            }
        }
        else
        {
            logger.LogTrace("Executor exited with code: {ProcessExitcode}", process.ExitCode);
        }

        process.Close();
        return output.ToString();
    }

    public string GetOSArchitecture()
    {
        return RuntimeInformation.OSArchitecture.ToString();
    }

    public string GetHostManufacturer()
    {
        // no (easy) way to get hardware manufacturer for Macs, so we just assume it's Apple
        return AppleManufacturer;
    }

    public int GetTotalMemoryMb()
    {
        try
        {
            // sysctl prints the byte count, for example 17179869184. Dividing by 1,048,576 gives
            // 16384 MB, and the cast truncates any fraction.
            var totalMemoryBytes = Convert.ToDouble(RunProcessSync("sysctl", "-n hw.memsize"));
            return (int)(totalMemoryBytes / 1_048_576);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to get total memory from sysctl");
        }
        return 0;
    }

    public int GetCPUCount()
    {
        try
        {
            // Takes the first run of digits, so output "8\n" gives 8. Output with no digits falls
            // back to ZERO and yields 0.
            var result = Regex.Match(RunProcessSync("sysctl", "-n hw.physicalcpu"), "\\d+");
            return Convert.ToInt32(result.Success ? result.Value : ZERO);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to get cpu count from sysctl");
        }
        return 0;
    }

    public string GetCPUClass()
    {
        try
        {
            return RunProcessSync("sysctl", "-n machdep.cpu.brand_string").Trim();
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to get cpu class from sysctl");
        }
        return string.Empty;
    }

    public double GetCPUSpeedGHz()
    {
        try
        {
            var output = RunProcessSync("system_profiler", "SPHardwareDataType");
            output = FilterOutput(output, "Processor Speed");
            // On a line such as "Processor Speed: 2.3 GHz" this matches "2.3". When no Processor
            // Speed line exists, the filter returns empty and the result is 0, which
            // MacSystemInformation reports as "Dynamic".
            var speedString = Regex.Match(output, "\\d+.\\d+");
            return Convert.ToDouble(speedString.Success ? speedString.Value : ZERO);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to get cpu speed from system_profiler");
        }
        return 0;
    }

    public string GetInstallationDate()
    {
        try
        {
            var date = this.macOSCoreFoundationInterop.GetAppInstallDate();
            // The date is converted to UTC before formatting, and ToString uses the current
            // culture's format.
            date = date.ToUniversalTime();
            return date.ToString();
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to get app install date from main bundle");
            return string.Empty;
        }
    }

    public string GetProductId()
    {
        try
        {
            var output = RunProcessSync("system_profiler", "SPHardwareDataType");
            // Matches a line such as "Serial Number (system): ABC123". The split below takes the
            // text after the first colon, and trimming gives "ABC123".
            output = FilterOutput(output, "Serial Number.*:\\s*(\\S+)");
            if (!string.IsNullOrEmpty(output))
            {
                return output.Split(':')[1].Trim();
            }
            return string.Empty;
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to get product id from system_profiler");
        }
        return string.Empty;
    }

    public string GetSystemModel()
    {
        try
        {
            return RunProcessSync("sysctl", "-n hw.model").Trim();
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to get system model from sysctl");
        }
        return string.Empty;
    }

    // The installed and usable RAM, CPU type, edition, BIOS serial number and base board are not present on a Mac
    public string GetInstalledRamGb()
    {
        return string.Empty;
    }

    public string GetUsableRamGb()
    {
        return string.Empty;
    }

    public string GetCPUType()
    {
        return string.Empty;
    }

    public string GetEdition()
    {
        return string.Empty;
    }

    public string GetBiosSerialNumber()
    {
        return string.Empty;
    }

    public string GetBaseBoardManufacturer()
    {
        return string.Empty;
    }

    public string GetBaseBoardProduct()
    {
        return string.Empty;
    }

    public string GetHardwareRevision()
    {
        try
        {
            // The reported "hardware revision" is the macOS product version printed by sw_vers,
            // for example "14.2".
            return RunProcessSync("sw_vers", "-productVersion").Trim();
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to get hardware revision from sw_vers");
        }
        return string.Empty;
    }
}
