/*
 * A session monitor that raises four session events once started and stops when asked.
 */
namespace SessionEventMonitor.Interfaces
{
    public interface ISessionWindow
    {
        public event EventHandler SessionLogin;

        public event EventHandler SessionLogout;

        public event EventHandler SessionLock;

        public event EventHandler SessionUnlock;

        public void StartWindow();

        public void ShutdownWindow();
    }
}
