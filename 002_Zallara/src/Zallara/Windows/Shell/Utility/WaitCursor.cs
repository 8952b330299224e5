/*
 * Switches either one form's cursor or the application-wide wait-cursor flag, keeping the previous
 * value, and puts it back on Restore or Dispose. A null form selects the application flag. Restore
 * acts only once, so calling it and then leaving a using block is harmless.
 */
using System;
using System.Windows.Forms;

namespace Zallara.Windows.Shell.Utility
{
    /// <summary>
    /// A class to encapsulate logic to change a form's cursor
    /// to the wait cursor.
    /// </summary>
    public sealed class WaitCursor : IDisposable
    {
        private Cursor oldCursor;
        private Form currentForm;
        private bool currentAppUseWaitCursor;
        private bool restored;

        public WaitCursor() : this(null, true)
        {
        }

        public WaitCursor(Form form) : this(form, true)
        {
        }

        ///
        /// Changes the cursor to the wait cursor.
        ///
        public WaitCursor(Form form, bool wait)
        {
            if (form != null)
            {
                this.currentForm = form;
                this.oldCursor = form.Cursor;
                // With wait false the form gets the default cursor, and the earlier cursor is
                // still put back later.
                form.Cursor = wait ? Cursors.WaitCursor : Cursors.Default;
            }
            else
            {
                this.currentAppUseWaitCursor = Application.UseWaitCursor;
                Application.UseWaitCursor = wait;
            }
        }

        ///
        /// Restore the original cursor.
        ///
        public void Restore()
        {
            if (!this.restored)
            {
                // Set before restoring, so any repeated Restore or Dispose call does nothing.
                this.restored = true;

                if (this.currentForm != null)
                    this.currentForm.Cursor = this.oldCursor;
                else
                    Application.UseWaitCursor = this.currentAppUseWaitCursor;
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            Restore();
        }

        #endregion
    };
}
