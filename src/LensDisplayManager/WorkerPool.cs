/*
 * Connects a transport to RequestHandler through two queues. Strings passed to Send go onto the
 * request queue and wake the worker tasks, which hand each one to RequestHandler.ProcessRequest
 * and queue any non-null reply. Display manager events arrive through ProcessEvent and are queued
 * the same way, and Receive hands queued strings back out. Start creates the display manager,
 * launches the workers and then starts the transport; Stop cancels the caller-owned token, waits
 * for the workers and stops the transport; Dispose also releases the display manager and the
 * transport.
 */
using Serilog;
using DisplayManagerTransport;
using DisplayManagerCore;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LensDisplayManager
{
    public interface IWorkerPool
    {
        void Start();

        void Stop();

        void Dispose();
    }

    public class WorkerPool : IWorkerPool, IMessageHandler, IDisposable
    {
        /// <summary>
        /// Auto-reset, so several enqueues before a wait collapse into one signal. Workers
        /// therefore drain the queue before waiting again.
        /// </summary>
        private readonly AutoResetEvent _requestEvent = new AutoResetEvent(false);
        private readonly AutoResetEvent _responseEvent = new AutoResetEvent(false);
        private ITransport _trans;
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly int _threadPoolSize;

        protected readonly ConcurrentQueue<string> _requestQueue;
        protected readonly ConcurrentQueue<string> _responseQueue;
        protected List<Task> _workerTasks;
        protected bool _isRunning;
        private bool _disposed;
        private IDisplayManager _displayManager;

        /// <summary>
        /// Upper bound on an idle worker's wait. Cancel does not signal _requestEvent, so an idle
        /// worker notices cancellation within about this long.
        /// </summary>
        private const int processWaitTimeMs = 1000;

        /// <summary>
        /// Subscribes to the transport immediately, before Start. A threadPoolSize of 0 or less
        /// starts no workers, so queued requests are never processed.
        /// </summary>
        public WorkerPool(ITransport trans, CancellationTokenSource cancellationTokenSource, int threadPoolSize = 1)
        {
            _threadPoolSize = threadPoolSize;
            _cancellationTokenSource = cancellationTokenSource;

            _trans = trans;
            _requestQueue = new ConcurrentQueue<string>();
            _responseQueue = new ConcurrentQueue<string>();

            _workerTasks = new List<Task>();
            _trans.SubscribeHandler(this);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The _disposed guard makes repeat calls do nothing. The transport must implement
        /// IDisposable, or the cast throws.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                Stop();
                UninitializeDisplayManager();

                // Dispose the transport
                ((IDisposable)_trans).Dispose();
            }

            _disposed = true;
        }

        /// <summary>
        /// _workerTasks doubles as the lock for Start and Stop. Cancel is skipped when Application
        /// has already cancelled the shared source, and the pool is marked stopped even if the 10 s
        /// wait times out.
        /// </summary>
        public void Stop()
        {
            lock (_workerTasks)
            {
                if (!_isRunning)
                {
                    Log.Warning("WorkerPool is not running.");
                    return;
                }
                if (!_cancellationTokenSource.IsCancellationRequested)
                {
                    Log.Information("Stopping WorkerPool...");
                    _cancellationTokenSource.Cancel();
                }

                // Wait for all tasks to complete with a timeout
                if (!Task.WaitAll(_workerTasks.ToArray(), TimeSpan.FromSeconds(10)))
                {
                    Log.Warning("Not all worker tasks stopped within 10s timeout.");
                }

                _workerTasks.Clear();
                _isRunning = false;

                _trans.Stop();
            }
        }

        public void Start()
        {
            lock (_workerTasks)
            {
                if (_isRunning)
                {
                    Log.Warning("WorkerPool is already running.");
                    return;
                }
                _isRunning = true;

                // The display manager exists before any worker runs, so the first request already
                // finds it in RequestHandler.
                InitializeDisplayManager();

                Log.Information($"Starting the worker pool with {_threadPoolSize} threads.");

                // Start worker threads
                for (int i = 0; i < _threadPoolSize; i++)
                {
                    int threadIndex = i; // Capture the current value of "i" for closure
                    Task workerTask = Task.Run(() =>
                    {
                        Thread.CurrentThread.Name = $"WorkerPool-Thread-{threadIndex}";
                        Log.Information("Thread name: " + Thread.CurrentThread.Name + " started");

                        ProcessRequests(_cancellationTokenSource.Token);

                        Log.Information("Thread Name: " + Thread.CurrentThread.Name + " ended.");
                    });
                    _workerTasks.Add(workerTask);
                }

                // The transport starts last, once workers exist to consume what it delivers.
                _trans.Start();
            }
        }

        /// <summary>
        /// Virtual so a subclass can supply its own manager. The subscription routes callbacks to
        /// ProcessEvent, and SetDisplayManager publishes the manager to the static handlers.
        /// </summary>
        protected virtual void InitializeDisplayManager()
        {
            _displayManager = new DisplayManager();
            _displayManager.EventHandler += ProcessEvent;
            RequestHandler.SetDisplayManager(_displayManager);
        }

        /// <summary>
        /// Clearing RequestHandler's reference sends later requests down the no-manager paths.
        /// </summary>
        protected virtual void UninitializeDisplayManager()
        {
            ((IDisposable)_displayManager)?.Dispose();
            RequestHandler.SetDisplayManager(null);
        }

        public void Send(string message)
        {
            RequestQueueEnqueue(message);
        }

        /// <summary>
        /// Checks the queue before waiting, because one auto-reset signal can stand for several
        /// items. With two items queued, two calls return at once; a third may consume the leftover
        /// signal, find the queue empty, and return null without waiting the full timeout.
        /// </summary>
        public string Receive(int timeoutMilliseconds)
        {
            if (_responseQueue.TryDequeue(out string response))
                return response;

            if (_responseEvent.WaitOne(timeoutMilliseconds) && _responseQueue.TryDequeue(out response))
                return response;

            return null;
        }

        private void RequestQueueEnqueue(string message)
        {
            _requestQueue.Enqueue(message);
            _requestEvent.Set();
        }

        private void ResponseQueueEnqueue(string message)
        {
            _responseQueue.Enqueue(message);
            _responseEvent.Set();
        }

        /// <summary>
        /// Each message's exceptions are logged and the loop continues, so one bad request does not
        /// end the worker. Null replies are not queued.
        /// </summary>
        private void ProcessRequests(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    if (_requestQueue.TryDequeue(out string message))
                    {
                        Log.Debug("Processing request: " + message);
                        string responseMessage = RequestHandler.ProcessRequest(message);
                        if (responseMessage != null)
                        {
                            Log.Debug("Received response: " + responseMessage);
                            ResponseQueueEnqueue(responseMessage);
                        }
                    }
                    else
                    {
                        _requestEvent.WaitOne(processWaitTimeMs); // Use WaitOne to avoid busy-waiting
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error processing request");
                }
            }
        }

        /// <summary>
        /// Runs on whatever thread the display manager raises its event on. Events that produce no
        /// message are dropped.
        /// </summary>
        public void ProcessEvent(CallbackEvent @event)
        {
            if (@event == null)
            {
                Log.Error("Received null event.");
                return;
            }

            Log.Debug(string.Format("Processing event: {0}", @event.Command));

            if (RequestHandler.HandleEvents(@event, out string eventMessage))
            {
                ResponseQueueEnqueue(eventMessage);
            }
        }
    }
}
