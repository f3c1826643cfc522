/*
 * Listens for Windows session changes through an invisible window on a dedicated thread.
 * StartWindow spawns an STA background thread that registers a window class, creates the window,
 * subscribes it to session notifications and pumps messages until WM_QUIT. WindowProc turns
 * WM_WTSSESSION_CHANGE into one of four events, raised on that thread. ShutdownWindow posts
 * WM_CLOSE, the default handling destroys the window, and WM_DESTROY ends the loop.
 */
using Microsoft.Extensions.Logging;
using SessionEventMonitor.Interfaces;
using System.Runtime.InteropServices;

namespace SessionEventMonitor
{
    public class SessionWindow : ISessionWindow
    {
        private readonly ILogger<SessionWindow> logger;

        // P/Invoke structs and constants
        private const int WM_WTSSESSION_CHANGE = 0x2B1;
        /// <summary>
        /// These are the wParam values of WM_WTSSESSION_CHANGE that HandleSessionChange matches.
        /// </summary>
        private const int WTS_SESSION_LOGON = 0x5;
        private const int WTS_SESSION_LOGOFF = 0x6;
        private const int WTS_SESSION_LOCK = 0x7;
        private const int WTS_SESSION_UNLOCK = 0x8;
        /// <summary>
        /// This flag makes WTSRegisterSessionNotification cover every session on the machine, not
        /// only the caller's.
        /// </summary>
        private const int NOTIFY_FOR_ALL_SESSIONS = 1;
        private const int WM_DESTROY = 0x0002;
        private const int WM_CLOSE = 0x0010;

        /// <summary>
        /// The window thread writes this and ShutdownWindow reads and clears it; zero means not
        /// created, creation failed, or already shut down.
        /// </summary>
        private IntPtr windowHandle = IntPtr.Zero;
        private Thread? windowThread = null;
        /// <summary>
        /// Holds the WindowProc delegate so it stays reachable, because native code keeps only a
        /// function pointer to it and a collected delegate would break the next window message.
        /// </summary>
        private WndProcDelegate? ndProcDelegate = null;

        [DllImport("wtsapi32.dll")]
        private static extern bool WTSRegisterSessionNotification(IntPtr hWnd, int dwFlags);

        [DllImport("wtsapi32.dll")]
        private static extern bool WTSUnRegisterSessionNotification(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern IntPtr CreateWindowEx(
            int dwExStyle,
            string lpClassName,
            string lpWindowName,
            int dwStyle,
            int x, int y,
            int nWidth, int nHeight,
            IntPtr hWndParent,
            IntPtr hMenu,
            IntPtr hInstance,
            IntPtr lpParam);

        [DllImport("user32.dll")]
        private static extern bool DestroyWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern void PostQuitMessage(int nExitCode);

        [DllImport("user32.dll")]
        private static extern IntPtr DefWindowProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool GetMessage(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

        [DllImport("user32.dll")]
        private static extern bool TranslateMessage(ref MSG lpMsg);

        [DllImport("user32.dll")]
        private static extern IntPtr DispatchMessage(ref MSG lpMsg);

        [DllImport("user32.dll")]
        private static extern ushort RegisterClass(ref WNDCLASS lpWndClass);

        public SessionWindow(ILogger<SessionWindow> logger)
        {
            this.logger = logger;
        }

        public event EventHandler SessionLogin = delegate { };

        public event EventHandler SessionLogout = delegate { };

        public event EventHandler SessionLock = delegate { };

        public event EventHandler SessionUnlock = delegate { };

        public void StartWindow()
        {
            // GetMessage blocks, and messages go to the thread that created the window, so the
            // window gets its own thread; IsBackground keeps that thread from holding the process
            // open.
            windowThread = new Thread(new ThreadStart(CreateHiddenWindow))
            {
                IsBackground = true
            };
            windowThread.SetApartmentState(ApartmentState.STA);
            windowThread.Start();
        }

        public void ShutdownWindow()
        {
            // If the window does not exist yet, this does nothing, and a window created later
            // keeps running.
            if (windowHandle != IntPtr.Zero)
            {
                // The message is posted because only the owning thread may destroy the window;
                // DefWindowProc answers WM_CLOSE by destroying it.
                _ = PostMessage(windowHandle, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                windowHandle = 0;
            }
        }

        public void CreateHiddenWindow()
        {
            ndProcDelegate = WindowProc;

            var wndClass = new WNDCLASS
            {
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(ndProcDelegate),
                lpszClassName = "HiddenSessionMonitorWindow"
            };
            _ = RegisterClass(ref wndClass);

            // A zero style and size give a window that is never shown and exists only to receive
            // messages.
            windowHandle = CreateWindowEx(
                0, wndClass.lpszClassName, "Hidden Window", 0, 0, 0, 0, 0,
                IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);

            if (windowHandle == IntPtr.Zero)
            {
                logger.LogError("Failed to create hidden window.");
                // Without a window no notifications arrive, so the thread ends here and no events
                // are raised.
                return;
            }

            logger.LogInformation("Hidden window created. Listening for session events...");
            _ = WTSRegisterSessionNotification(windowHandle, NOTIFY_FOR_ALL_SESSIONS);

            // A zero window filter takes every message for this thread, and GetMessage returns
            // false on WM_QUIT, which ends the loop.
            while (GetMessage(out MSG msg, 0, 0, 0))
            {
                _ = TranslateMessage(ref msg);
                _ = DispatchMessage(ref msg);
            }

            _ = WTSUnRegisterSessionNotification(windowHandle);
            logger.LogInformation("Hidden window closed.");
        }

        private IntPtr WindowProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            if (msg == WM_WTSSESSION_CHANGE)
            {
                // The reason code arrives in wParam; for example 0x7 maps to SessionLock in
                // HandleSessionChange.
                int eventReason = wParam.ToInt32();
                HandleSessionChange(eventReason);
            }
            else if (msg == WM_DESTROY)
            {
                // PostQuitMessage makes GetMessage return false, which ends the loop in
                // CreateHiddenWindow.
                _ = WTSUnRegisterSessionNotification(hwnd);
                PostQuitMessage(0);
            }
            // Every message, WM_CLOSE included, also goes to the default procedure, and that is
            // what turns WM_CLOSE into destruction.
            return DefWindowProc(hwnd, msg, wParam, lParam);
        }

        private void HandleSessionChange(int reason)
        {
            // Subscribers run on the window thread, and reason codes other than these four are
            // ignored without logging.
            switch (reason)
            {
                case WTS_SESSION_LOGOFF:
                    logger.LogInformation("Session logoff.");
                    SessionLogout?.Invoke(this, EventArgs.Empty);
                    break;

                case WTS_SESSION_LOGON:
                    logger.LogInformation("Session logon.");
                    SessionLogin?.Invoke(this, EventArgs.Empty);
                    break;

                case WTS_SESSION_LOCK:
                    logger.LogInformation("Session Locked.");
                    SessionLock?.Invoke(this, EventArgs.Empty);
                    break;

                case WTS_SESSION_UNLOCK:
                    logger.LogInformation("Session Unlocked.");
                    SessionUnlock?.Invoke(this, EventArgs.Empty);
                    break;
            }
        }

        // P/Invoke delegate
        private delegate IntPtr WndProcDelegate(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

        // P/Invoke structs
        private struct MSG
        {
            /// <summary>
            /// The fields follow the native MSG order so that GetMessage can fill the struct
            /// through the out parameter.
            /// </summary>
            public IntPtr hwnd;
            public uint message;
            public IntPtr wParam;
            public IntPtr lParam;
            public uint time;
            public int pt_x;
            public int pt_y;
        }

        /// <summary>
        /// The struct is passed by reference to RegisterClass, so its fields must stay in native
        /// WNDCLASS order; only the procedure and the class name are set.
        /// </summary>
        private struct WNDCLASS
        {
            public uint style;
            public IntPtr lpfnWndProc;
            public int cbClsExtra;
            public int cbWndExtra;
            public IntPtr hInstance;
            public IntPtr hIcon;
            public IntPtr hCursor;
            public IntPtr hbrBackground;
            public string lpszMenuName;
            public string lpszClassName;
        }
    }
}
