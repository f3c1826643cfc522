/*
 * Holds the process-wide lifecycle of the display manager service behind one lock. Start
 * configures Serilog, syncs the SDK log level, creates a fresh cancellation source, reads the
 * assembly version, then builds and starts a worker pool. Stop cancels, stops and disposes that
 * pool and flushes the log. Each returns false with a warning instead of acting when called in the
 * wrong state, and all of this state is static and shared by every caller.
 */
using DisplayManagerTransport;
using Serilog;
using System;
using System.Reflection;
using System.Threading;

namespace LensDisplayManager
{
    public class Application
    {
        private static IWorkerPool workerPool = null;
        protected static bool _running = false;
        private static readonly object stateLock = new object();

        private static CancellationTokenSource _cancellationTokenSource;
        private static string _pipeName = "ClockworkDisplayServer";

        public static string Version = string.Empty;

        /// <summary>
        /// T is created only so its CreateWorkerPool override can supply the pool, and the instance
        /// is not kept. If anything below throws, _running stays false and the exception reaches
        /// the caller.
        /// </summary>
        public static bool Start<T>() where T : Application, new()
        {
            lock (stateLock)
            {
                if (_running)
                {
                    Log.Warning("Start called, but Lens Display Manager is already running.");
                    return false;
                }

                // The logger is rebuilt on every successful start, which pairs with Stop's
                // CloseAndFlush. It must exist before DisplaySDKLogLevel.Initialize reads its
                // enabled levels.
                Log.Logger = new LoggerConfiguration()
                    .Enrich.With<OsThreadIdEnricher>()
                    .Enrich.With(new DefaultSourceContextEnricher())
                    .ReadFrom.AppSettings()
                    .CreateLogger();


                DisplaySDKLogLevel.Initialize();
                // Created before CreateWorkerPool because the default pool and its transport both
                // take this source.
                _cancellationTokenSource = new CancellationTokenSource();

                var version = Assembly.GetExecutingAssembly().GetName().Version;
                // RequestHandler later copies this string into the INIT reply.
                Version = version?.ToString() ?? "unknown";

                Log.Information("Initializing the Lens Display Manager (Version: {Version})...", Version);
                T app = new T();
                workerPool = app.CreateWorkerPool();

                Log.Information("Starting the Lens Display Manager...");
                workerPool.Start();

                _running = true;
                Log.Information("Lens Display Manager started.");
            }

            return true;
        }

        public static bool Stop()
        {
            lock (stateLock)
            {
                if (!_running)
                {
                    Log.Warning("Stop called, but Lens Display Manager is not running.");
                    return false;
                }

                try
                {
                    // Cancelling first lets the workers begin leaving their loops before the pool
                    // waits for them.
                    _cancellationTokenSource.Cancel();

                    Log.Information("Stopping the Lens Display Manager...");
                    workerPool.Stop();

                    Log.Information("Unitializing Lens Display Manager...");
                    workerPool.Dispose();
                    workerPool = null;

                    _cancellationTokenSource.Dispose();
                    Log.Information("Lens Display Manager stopped.");
                    Thread.Sleep(100);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error while stopping the Lens Display Manager.");
                    return false;
                }
                finally
                {
                    // Runs after a failure too, so a later Start is allowed and the log is flushed
                    // either way.
                    _running = false;
                    Log.CloseAndFlush();
                }
            }

            return true;
        }

        public virtual IWorkerPool CreateWorkerPool()
        {
            return new WorkerPool(new NamedPipeTransport(_pipeName, _cancellationTokenSource), _cancellationTokenSource, 1);
        }
    }
}
