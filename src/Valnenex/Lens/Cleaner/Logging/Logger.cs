/*
 * Writes each message to the console with the current time and level name, and once
 * InitFileLogging has succeeded also appends it to a log file under the common application data
 * folder. The file is opened and closed again for every message, and a failure to set it up or
 * write to it is reported only on the console.
 */
using System;
using System.IO;

namespace Valnenex.Lens.Cleaner.Logging
{
    public static class Logger
    {
        private static bool s_initialized = false;
        private static string s_log_file_path;

        public static void InitFileLogging()
        {
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Valnenex", "Logs", "BravoTia");
                // The name has one-second resolution, so two initializations within the same
                // second get the same file and append to it.
                var timestamp = DateTimeOffset.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture);
                s_log_file_path = Path.Combine(dir, $"MSI_valnenex_lens_cleaner_1x_{timestamp}.log");
                Directory.CreateDirectory(dir);
                // This is set only after the path is built and the directory exists, so a failure
                // above leaves the flag as it was and the catch logs through the console.
                s_initialized = true;
                Log(LogLevel.Info, "Cleaner file logging initialized - log to file " + s_log_file_path);
            }
            catch (System.Exception e)
            {
                Log(LogLevel.Error, e.ToString());
            }
        }

        public static void Error(string message)
            => Log(LogLevel.Error, message);

        public static void Warning(string message)
            => Log(LogLevel.Warning, message);

        public static void Info(string message)
            => Log(LogLevel.Info, message);

        public static void Debug(string message)
            => Log(LogLevel.Debug, message);

        public static void Trace(string message)
            => Log(LogLevel.Trace, message);

        static void Log(LogLevel level, string message)
        {
            var msg = $"{DateTimeOffset.Now} [{level}] - {message}";
            Console.WriteLine(msg);
            if (!s_initialized)
            {
                return;
            }
            try
            {
                using (TextWriter tw = new StreamWriter(s_log_file_path, true))
                {
                    tw.WriteLine(msg);
                }
            }
            catch (Exception e)
            {
                // A failed write leaves s_initialized set, so each later message tries the file
                // again.
                Console.WriteLine("ERROR: Cant write to file " + s_log_file_path + ": " + e.Message);
            }
        }
    }

    enum LogLevel
    {
        Error,
        Warning,
        Info,
        Debug,
        Trace,
    }
}
