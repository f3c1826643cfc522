using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Serilog;

public class Program
{
  private const int ExitCodeNoArgument = -1;
  private const int ExitCodeFailure = -2;
  private const int ExitCodeNotExisting = -3;
  private const int ExitCodeNotNormalUser = -4;
  private const int ExitCodeAnotherInstance = -5;

  private const int ProcessPathNonExistentRetries = 5;

  public static async Task<int> Main(string[] args)
  {
    { // do not restart process accidentally run by system user
      // Session 0 hosts services, not a logged-on user.
      if (Process.GetCurrentProcess().SessionId == 0)
        return ExitCodeNotNormalUser;
    }
    { // every app instance must report path of monitored process
      if (args.Length < 1)
        return ExitCodeNoArgument;
    }
    // The first argument is the executable path; its extension is dropped to form the process
    // name.
    var processPath = args[0];

    string processFileName = Path.GetFileName(processPath);
    string processName = Path.GetFileNameWithoutExtension(processFileName);

    { // one app instance per monitored process
      // The name uses the file name without extension, so two paths to equally named executables
      // share one watchdog. The handle must stay open until Main returns, or a second watchdog
      // could start.
      using var instanceMutex 
        = new System.Threading.Mutex(false, "ProcessWatchdog." + processName, out var noAnotherInstance);
      if (!noAnotherInstance) 
        return ExitCodeAnotherInstance;

      var logger 
        = new LoggerConfigurator("ProcessWatchdog-" + processName);
      var configDir 
        = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valnenex"),
                       "Process Watchdog");
      logger.Configure(Path.Combine(configDir, "Logs"),
                       false);

      Log.Logger.Information("==================================================================================");

      var log 
        = Log.Logger.ForContext<Program>();
      log.Information($"Starting watchdog with PID {Process.GetCurrentProcess().Id}, monitoring {processFileName}");

      return await MonitorAsync(log, processPath, processName);
    }
  }

  private static async Task<int> MonitorAsync(Serilog.ILogger logger, string processPath, string processNameWithoutExtension)
  {
    try
    {
      // Counts missing-path checks over the whole run: five one-second waits, then the sixth miss
      // returns.
      var retriesWhenNotExisting = ProcessPathNonExistentRetries;
      
      while(true)
      { 
        // the monitor loop is aborted only by exception or when the process path stays missing

        try
        { // process being terminated / OS restart'ed

          if(!File.Exists(processPath))
          {
            if(--retriesWhenNotExisting < 0) 
            { 
              logger.Information("Process path does not exist, giving up");
              return ExitCodeNotExisting;      
            }
            logger.Information("Process path " + processPath + " does not exist, retrying in 1 second");
            await Task.Delay(TimeSpan.FromSeconds(1));
            continue;
          }

          { // kill all existing instances

            // if we just started up, we might find instances of our process that we
            // no longer assume to be watching in the current instance of this process;
            // to ensure that there is only and always one instance, so no multithreading
            // on the target process side needs to be considered, we kill all existing
            // instances and start a fresh one

            var existingProcesses 
              = Process.GetProcessesByName(processNameWithoutExtension).ToList();
            if(existingProcesses.Count != 0)
            {
              logger.Information("Killing all existing instances");
              existingProcesses.ForEach(p => {
                logger.Information($"Killing an instance with PID {p.Id}");
                p.Kill();
              });
            }
          }

          { // start a new instance and watch it until it exits

            using var process = new Process();
            process.StartInfo = new ProcessStartInfo(processPath);
            process.EnableRaisingEvents = true;
          
            logger.Information("Starting new instance");
            process.Start();
            logger.Information($"Instance with PID {process.Id} is running");
            
            logger.Information("Waiting for instance to exit");
            // Blocks this thread until the instance ends; the loop then restarts it.
            process.WaitForExit();

            logger.Information("Instance exited, restarting");
          }

        }
        catch(Exception ex)
        {
          // A failed kill or start does not end the watchdog; the loop retries after the delay
          // below.
          logger.Information(ex, "Process instance could not be started, retrying");
        }

        try
        {
          // Limits restarts to one per second when the instance exits at once.
          await Task.Delay(TimeSpan.FromSeconds(1));
        }
        catch(Exception ex)
        {
          logger.Information(ex, "Delay interrupted");
        }
      }
    }
    catch(Exception ex)
    {
        logger.Information(ex, "Watchdog failed");
        return ExitCodeFailure;        
    }
  }
}
