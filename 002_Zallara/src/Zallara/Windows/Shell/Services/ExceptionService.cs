namespace Zallara.Windows.Shell.Services {
    using System;
    using System.ComponentModel;
    using System.Threading;
    using System.Windows.Forms;
    using C;
    using ErrorDialogs;

    /// <summary>
    /// Implements a top-level exception handler.
    /// </summary>
    [Description("Exception Handling Service")]
    public sealed class ExceptionService : Component {
        private const int _exceptionReportingWindow = 100;
        private int _exceptionCount;
        private bool _isEnabled;
        private string _reportUrl;
        private string _supportEmail;

        /// <summary>
        /// Initializes a new instance of the <see cref="ExceptionService"/> class.
        /// </summary>
        public ExceptionService() {
            // Only exceptions raised on Windows Forms UI threads arrive here.
            Application.ThreadException += OnThreadException;
        }

        /// <summary>
        /// Disposes all resources associated with this logic.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if(disposing) {
                // Application.ThreadException is static, so without this the service stays
                // referenced after disposal.
                Application.ThreadException -= OnThreadException;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Gets or sets the report URL passed to the exception dialog.
        /// </summary>
        public string ReportUrl {
            get {
                return _reportUrl;
            }
            set {
                _reportUrl = value;
            }
        }

        /// <summary>
        /// Gets or sets the support email address.
        /// </summary>
        public string SupportEmail {
            get {
                return _supportEmail;
            }
            set {
                _supportEmail = value;
            }
        }

        private void OnThreadException(object sender, ThreadExceptionEventArgs e) {
            OnException(e);
        }

        private void OnException(ThreadExceptionEventArgs e) {
            // _isEnabled starts false, so every exception shows the dialog. Once enabled, only
            // every 100th exception does; ++ runs only while enabled. Each dialog resets the
            // count.
            if (!_isEnabled || ++_exceptionCount >= _exceptionReportingWindow) {
                _isEnabled = false;
                _exceptionCount = 0;
                ExceptionDialog dialog = new ExceptionDialog(e.Exception, _reportUrl, _supportEmail);
                using (dialog) {
                    // Cancel exits the application.
                    if (dialog.ShowDialog() == DialogResult.Cancel) {
                        _isEnabled = true;
                        Application.Exit();
                    }
                }
            }
        }

    }
}
