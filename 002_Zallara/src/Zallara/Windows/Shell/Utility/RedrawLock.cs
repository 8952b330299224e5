using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Zallara.Windows.Shell.Utility
{
    /// <summary>
    /// Provides a class for managing re-entrant redraw lock
    /// </summary>
    public sealed class RedrawLock : IDisposable
    {
        #region Private
        /// <summary>
        /// Message that turns a window's repainting off (wParam 0) and back on (wParam 1).
        /// </summary>
        private const int WM_SETREDRAW = 0x000B;
        private Control control;
        #endregion // Private

        #region Public

        /// <summary>
        /// Initializes a new instance of the RedrawLock class
        /// </summary>
        /// <param name="control">The control</param>
        public RedrawLock(Control control)
        {
            this.control = control;
            // Reading Handle creates the window if it does not exist yet. Repainting stays off
            // until Unlock or Dispose runs. user32 exists on Windows only; elsewhere nothing is locked.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                SendMessage(control.Handle, WM_SETREDRAW, 0, 0);
        }

        /// <summary>
        /// Finalizes an instance of the RedrawLock class
        /// </summary>
        ~RedrawLock()
        {
            // Unlock leaves a control alone off its UI thread, so the finalizer thread only drops it.
            Dispose();
        }

        /// <summary>
        /// Unlocks the redraw during re-entrant
        /// </summary>
        public void Unlock()
        {
            // Clearing control makes repeated Unlock or Dispose calls do nothing, so only the
            // first call re-enables painting.
            if (control != null)
            {
                // A disposed control, one with no window, or one owned by another thread (as on the
                // finalizer thread) is not messaged, so only the reference is dropped.
                if (!control.IsDisposed && control.IsHandleCreated && !control.InvokeRequired && Environment.OSVersion.Platform == PlatformID.Win32NT)
                    SendMessage(control.Handle, WM_SETREDRAW, 1, 0);
                control = null;
            }
        }

        #endregion // Public

        #region Windows API

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int SendMessage(
            IntPtr hWnd,
            int uMsg,
            int wParam,
            int lParam);

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Gets the associated control.
        /// </summary>
        public Control Control
        {
            // Becomes null once unlocked.
            get { return control; }
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing,
        /// releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Unlock();
            // Unlock already ran, so the finalizer is no longer needed.
            GC.SuppressFinalize(this);
        }

        #endregion // IDisposable Members
    }
}
