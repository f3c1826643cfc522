/*
 * Runs the watchdog's Program.Main inside this process against a small shell script, checking the
 * restarts, the log and the codes it returns.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

public class WatchdogTests
{
  // the tests run one after the other: each watchdog sets the static Log.Logger
  private static string NewTempDir()
  {
    var root = Path.Combine(Path.GetTempPath(), "ProcessWatchdog.Tests");
    Environment.SetEnvironmentVariable("XDG_DATA_HOME", root); // the watchdog's LocalApplicationData, for its logs
    return Directory.CreateDirectory(Path.Combine(root, Path.GetRandomFileName())).FullName;
  }

  [Fact]
  public async Task RestartsTheProgramEachTimeItExitsAndAllowsOneWatchdogPerProgram()
  {
    var dir = NewTempDir();
    var runs = Path.Combine(dir, "runs.txt");
    // The name is unique per run, so the one-watchdog-per-program check never meets another test's
    // watchdog.
    var program = Path.Combine(dir, "watchedapp" + Path.GetFileName(dir).Replace(".", ""));
    File.WriteAllText(program, "#!/bin/sh\necho started >> '" + runs + "'\n");
    File.SetUnixFileMode(program, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

    var watchdog = Task.Run(() => Program.Main(new[] { program })); // runs until the test host ends

    // At most 100 polls of 100 ms, ending once the script has run twice.
    for (var i = 0; i < 100 && (!File.Exists(runs) || File.ReadAllLines(runs).Length < 2); i++)
      await Task.Delay(100);
    Assert.False(watchdog.IsCompleted);
    Assert.True(File.ReadAllLines(runs).Length >= 2, "the program was not started again after it exited");

    // The log lies under the root set as XDG_DATA_HOME, the parent of dir, and is named after the
    // program file.
    var log = Path.Combine(Path.GetDirectoryName(dir), "Valnenex", "Process Watchdog", "Logs", "ProcessWatchdog-" + Path.GetFileName(program) + ".log");
    // Opened with shared read and write access, because the running watchdog still has the log
    // open.
    using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
      Assert.Contains("Instance exited, restarting", reader.ReadToEnd());

    // A second watchdog for the same program returns -5 while the first is still running.
    Assert.Equal(-5, await Program.Main(new[] { program }));
  }

  [Fact]
  public async Task EndsWithoutAnArgumentOrWhenThePathStaysMissing()
  {
    Assert.Equal(-1, await Program.Main(Array.Empty<string>()));

    var missing = Path.Combine(NewTempDir(), "missingapp");
    // A path that stays missing gives -3.
    Assert.Equal(-3, await Program.Main(new[] { missing }));
  }
}
