/*
 * Sets the global Serilog logger to write formatted entries to a size-rolled file in a logs
 * directory, optionally echoed to the console, and separately deletes older matching log files.
 * Both methods build file names from the name given to the constructor, so they act on the same
 * files only when given the same directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Serilog;
using Serilog.Sinks.File;
using Serilog.Templates;

namespace CalveBex.Logging;

public class LogManager
{
    private string _logFileName;

    public LogManager(string logFileName)
    {
        _logFileName = logFileName;
    }

    public void Configure(string logsDir, bool wantsConsole)
    {
        string logFile = _logFileName + ".log";

        string latestPath = Path.Combine(logsDir, logFile);

        // Each entry is a line with UTC time, four-digit thread id, four-letter upper-case level,
        // message and source context, then any exception on the next line.
        var template = new ExpressionTemplate(
            "{UtcDateTime(@t):o}|{ThreadId:D4}|{@l:u4}| {@m} ({SourceContext})" + Environment.NewLine +
            "{@x}"
        );

        var config = new LoggerConfiguration()
            .Enrich.WithThreadId()
            .MinimumLevel.Information()
            .WriteTo.File(
                template,
                latestPath,
                rollOnFileSizeLimit: true,
                fileSizeLimitBytes: 10485760, // 10 MB limit per rolling file
                retainedFileCountLimit: 10    // Keep maximal 10 log files
            );

        if (wantsConsole)
        {
            config.WriteTo.Console(template);
        }

        Log.Logger = config.CreateLogger();
    }

    public void ClearLogs(string logsDir)
    {
        try
        {
            var logFiles = Directory.GetFiles(logsDir, _logFileName + "_*.log")
                                    .OrderBy(File.GetCreationTime)
                                    .ToList();

            // Oldest files go first; with 13 matches, the 3 oldest are deleted.
            if (logFiles.Count > 10)
            {
                int filesToDelete = logFiles.Count - 10;
                // The ToList copy lets logFiles shrink inside this loop without breaking its
                // enumeration.
                foreach (var file in logFiles.Take(filesToDelete).ToList())
                {
                    File.Delete(file);
                    logFiles.Remove(file);
                }
            }

            // Delete logs older than 7 days
            foreach (var file in logFiles)
            {
                if (File.GetCreationTime(file) < DateTime.UtcNow.AddDays(-7))
                {
                    File.Delete(file);
                }
            }
        }
        catch
        {
            // Suppress exceptions during log cleanup
        }
    }
}
