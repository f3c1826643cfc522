/*
 * Builds the global Serilog logger: every event is formatted by one template and written to a
 * size-rolled file in the given directory and, optionally, to the console. Configure replaces the
 * static Log.Logger.
 */
using System;
using System.IO;
using Serilog;
using Serilog.Core;
using Serilog.Templates;
using Serilog.Templates.Themes;
using Serilog.Formatting;

public class LoggerConfigurator
{
  /// <summary>
  /// Each line holds the UTC ISO-8601 time, the ThreadId property (added by Enrich.WithThreadId
  /// below) padded to four digits, and the level in four uppercase letters. Any exception follows
  /// on the next line.
  /// </summary>
  private readonly ExpressionTemplate logFormatTemplate =
      new("{UtcDateTime(@t):o}|{ThreadId:D4}|{@l:u4}| {@m} ({SourceContext})" + Environment.NewLine + "{@x}");
  public ITextFormatter LogFormatter => logFormatTemplate;

  private readonly string logFileBaseName;

  public LoggerConfigurator(string logFileBaseName)
  {
    this.logFileBaseName = logFileBaseName;
  }

  public void Configure(string logDirectory, bool logToConsole)
  {
    var appLogFileName = logFileBaseName + ".log";
    var appLogFilePath = Path.Combine(logDirectory, appLogFileName);

    // A file that reaches 10 MB rolls over into a new file, and at most 10 files are kept.
    var logger =
      new LoggerConfiguration()
        .Enrich.WithThreadId()
        .MinimumLevel.Information()
        .WriteTo.File(
          LogFormatter,
          appLogFilePath,
          fileSizeLimitBytes: 10 * 1024 * 1024, // 10 MB
          rollOnFileSizeLimit: true,
          retainedFileCountLimit: 10);

    if(logToConsole)
      logger = logger.WriteTo.Console(LogFormatter);
        
    Log.Logger = logger.CreateLogger();
  }
}
