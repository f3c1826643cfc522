using System;
using System.Windows.Forms;

namespace DisplayManagerCore
{
    /// <summary>
    /// The message loop context of the "MessageEvents" thread, on which the display SDK's window receives the
    /// device-change and display-mode messages. It is created on that thread; ExitThread, called from any thread,
    /// ends the loop on its own thread.
    /// </summary>
    public class EventWindowReceiver : ApplicationContext
    {
        private readonly Control _window = new Control();

        public EventWindowReceiver()
        {
            // Creates the handle on the constructing thread. InvokeRequired and BeginInvoke in
            // ExitThreadCore depend on that handle.
            _window.CreateControl();
        }

        protected override void ExitThreadCore()
        {
            // Called from another thread, this posts itself to the window's thread and returns
            // before the loop has ended.
            if (_window.InvokeRequired)
            {
                _window.BeginInvoke(new Action(ExitThreadCore));
                return;
            }

            _window.Dispose();
            base.ExitThreadCore();
        }
    }
}
