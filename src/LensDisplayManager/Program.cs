/*
 * Runs the service as a console process. It starts Application, then blocks until Ctrl+C, relying
 * on the ProcessExit handler to call Application.Stop as the process ends.
 */
using Serilog;
using System;
using System.Threading;

namespace LensDisplayManager
{
    class Program
    
    {
        static void Main(string[] args)
        {
            using (ManualResetEvent exitEvent = new ManualResetEvent(false))
            {
                try
                {
                    // Stop the application when the process exits
                    AppDomain.CurrentDomain.ProcessExit += (s, e) =>
                    {
                        // Stop only logs a warning and returns false if the service is not
                        // running.
                        Application.Stop();
                    };

                    Application.Start<Application>();

                    Log.Information("Waiting for Ctrl+C or any exception to exit...");

                    Console.CancelKeyPress += (sender, eventArgs) =>
                    {
                        // Prevent the application from terminating immediately
                        eventArgs.Cancel = true;
                        // Waking the wait lets Main return normally, which then raises ProcessExit
                        // and the shutdown above.
                        exitEvent.Set();
                    };

                    exitEvent.WaitOne();
                }
                catch (Exception ex)
                {
                    // Exceptions thrown by Start land here, and the finally block still logs
                    // before Main returns.
                    Log.Error(ex, "An error occurred while running the application.");
                }
                finally
                {
                    Log.Information("Exit event received!");
                }
            }
        }
    }
}
