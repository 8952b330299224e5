using Infragistics.Win.UltraWinToolbars;
namespace Layouts
{
    /// <summary>
    /// Represents a scope that removes its status entries from the shell form when disposed.
    /// </summary>
    internal sealed class ShellScope : System.IDisposable
    {
        /// <summary>
        /// Initializes a ShellScope.
        /// </summary>
        /// <param name="text">Text.</param>
        /// <param name="shellForm">ShellForm owning the status entries.</param>
        public ShellScope(string text, Zallara.Windows.Shell.ShellForm shellForm)
        {
            this.text = text;
            this.shellForm = shellForm;
        }

        #region Public Members
        /// <summary>
        /// Gets the text of the scope.
        /// </summary>
        public string Text
        {
            get { return text; }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            if (shellForm != null)
            {
                // Removes the status entries registered for this scope from the form.
                shellForm.RemoveStatusEntriesFrom(this);
                // Clearing the form makes a second Dispose do nothing.
                shellForm = null;
            }
        }

        #endregion

        #region Private Members
        private string text;
        private Zallara.Windows.Shell.ShellForm shellForm;
        #endregion
    }
}
