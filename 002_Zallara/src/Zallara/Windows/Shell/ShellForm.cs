/*
 * Hosts a main application window built on Infragistics toolbar, docking and tabbed-MDI managers,
 * with plugins, error, progress and status reporting, and saving and loading of the layout. The
 * managers and collections are not built in the constructor. They are built the first time any
 * guarded property is read: InitializeCheck runs OnInitialize once, which first creates the
 * service container and plugin collection and then the user interface. Building the interface
 * turns the designer-made MenuStrip and StatusStrip into toolbars and disposes them. Plugin add
 * and remove events register and deregister the tools their properties expose. LayoutXml writes
 * the layout as XML and rebuilds it from XML, between BeginUpdate and EndUpdate.
 */
using ErrorDialogs;
using Infragistics.Win;
using Infragistics.Win.UltraWinDock;
using Infragistics.Win.UltraWinTabbedMdi;
using Infragistics.Win.UltraWinToolbars;
using Interop;
using Layouts;
using Zallara.Windows.Shell.Forms;
using Zallara.Windows.Shell.Services;
using Zallara.Windows.Shell.Utility;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml;
namespace Zallara.Windows.Shell
{
    /// <summary>
    /// A Zallara application's <see cref="Form"/>.
    /// </summary>
    public class ShellForm : Form, IShellForm
    {
        /// <summary>
        /// The default speed the unpinned panels hide with.
        /// </summary>
        internal const PanelSpeed DefaultPanelSpeed = PanelSpeed.Normal;
        /// <summary>
        /// The default visual style for this form.
        /// </summary>
        internal const VisualStyle DefaultVisualStyle = VisualStyle.Default;
        /// <summary>
        /// The default animation style of the menus.
        /// </summary>
        internal const MenuAnimationStyle DefaultMenuAnimationStyle = MenuAnimationStyle.None;
        /// <summary>
        /// The default layout lock state for this form.
        /// </summary>
        internal const bool DefaultLayoutLocked = false;
        /// <summary>
        /// The default statusbar visibility.
        /// </summary>
        internal const bool DefaultStatusbarVisible = true;
        /// <summary>
        /// Whether tool tips are shown by default.
        /// </summary>
        internal const bool DefaultShowToolTips = true;
        /// <summary>
        /// Whether large images are used on the menubar by default.
        /// </summary>
        internal const bool DefaultUseLargeMenubarImages = false;
        /// <summary>
        /// Whether large images are used on the toolbars by default.
        /// </summary>
        internal const bool DefaultUseLargeToolbarImages = false;
        /// <summary>
        /// The default fade delay of floating toolbars.
        /// </summary>
        internal const int DefaultFloatingToolbarFadeDelay = 0;
        /// <summary>
        /// Whether shortcuts are shown in tool tips by default.
        /// </summary>
        internal const bool DefaultShowShortcutsInToolTips = true;
        /// <summary>
        /// The default progress percent.
        /// </summary>
        internal const int DefaultProgressPercent = 100;
        /// <summary>
        /// Created in InitializeToolbarManager and owned by components. It hosts the panels and the
        /// unpinned tab areas.
        /// </summary>
        private UltraDockManager m_dockManager;
        /// <summary>
        /// Stays null unless the form is an MDI container when the managers are built, or
        /// UseMdiDocking is set to true after they exist. Code that touches it must check for null
        /// or for IsMdiContainer.
        /// </summary>
        private UltraTabbedMdiManager m_mdiManager;
        private UltraToolbarsManager m_toolbarManager;
        private UltraToolbarsDockArea m_toolbarDockTop;
        private UltraToolbarsDockArea m_toolbarDockRight;
        private UltraToolbarsDockArea m_toolbarDockLeft;
        private UltraToolbarsDockArea m_toolbarDockBottom;
        /// <summary>
        /// These four edge strips and the auto-hide control are owned by the dock manager, which
        /// shows unpinned panes through them.
        /// </summary>
        private UnpinnedTabArea m_unpinnedAreaLeft;
        private UnpinnedTabArea m_unpinnedAreaRight;
        private UnpinnedTabArea m_unpinnedAreaTop;
        private UnpinnedTabArea m_unpinnedAreaBottom;
        private AutoHideControl m_autoHideControl;
        /// <summary>
        /// The plugin collection and the service container are created together in
        /// InitializeServices. Dispose therefore treats a non-null plugin collection as proof that
        /// both exist.
        /// </summary>
        private PluginCollection m_plugins;
        /// <summary>
        /// Stays null until InitializeUserInterface runs. That method uses it as its "already
        /// built" guard.
        /// </summary>
        private ShellToolCollection m_tools;
        private ToolbarCollection m_toolbars;
        private PanelCollection m_panels;
        private ServiceContainer m_services;
        /// <summary>
        /// The wrappers around the "Menu" and "Status" toolbars. InitializeToolbar returns them
        /// from the toolbar collection.
        /// </summary>
        private Toolbar m_menubar;
        private Toolbar m_statusbar;
        /// <summary>
        /// Delegate fields that back the custom add and remove accessors of LayoutChanged, Showing,
        /// ErrorOccurred and ProgressChanged.
        /// </summary>
        private EventHandler m_layoutChangedHandler;
        private EventHandler m_showingHandler;
        private EventHandler m_errorOccurredHandler;
        private EventHandler m_progressChangedHandler;
        /// <summary>
        /// Read from the designer error label's tooltip after InitializeComponent. ShowError uses
        /// it as a format string, with the error count as its argument.
        /// </summary>
        private string m_errorToolTipFormat;
        /// <summary>
        /// Set the first time the form becomes visible, so that Showing is raised at most once.
        /// </summary>
        private bool m_opened;
        /// <summary>
        /// Keeps the visibility that was asked for before the statusbar exists.
        /// InitializeToolbarManager and InitializeUserInterface read it when they build the bar.
        /// </summary>
        private bool m_statusbarVisible = DefaultStatusbarVisible;
        /// <summary>
        /// Becomes true as soon as InitializeCheck starts initialization, and never goes back to
        /// false.
        /// </summary>
        private bool m_initialized;
        private string m_privateDocumentsDirectory;
        private string m_publicDocumentsDirectory;
        /// <summary>
        /// Never null, because the constructor replaces null with an empty list.
        /// </summary>
        private IList<string> m_arguments;
        private bool m_lockLayout;
        /// <summary>
        /// Before initialization these two fields hold the large-image settings. After
        /// initialization the getters read the toolbar manager instead.
        /// </summary>
        private bool m_useLargeMenubarToolImages;
        private bool m_useLargeToolbarToolImages;
        /// <summary>
        /// Built by InitializeComponent only as templates. InitializeToolbar copies their items
        /// into toolbars, removes them from Controls and disposes them.
        /// </summary>
        private MenuStrip m_menubarLegacy;
        private StatusStrip m_statusbarLegacy;
        private ToolStripStatusLabel m_errorsToolStripStatusLabel;
        private VisualStyle m_visualStyle = DefaultVisualStyle;
        private PanelSpeed m_panelSpeed = DefaultPanelSpeed;
        /// <summary>
        /// Collects every reported error message until ClearErrors runs. It is exposed only as a
        /// read-only view.
        /// </summary>
        private List<string> m_errors = new List<string>();
        /// <summary>
        /// Kept within 0 to 100 by the Progress setter.
        /// </summary>
        private int m_progress = DefaultProgressPercent;
        /// <summary>
        /// Used as a stack: the last entry is the status shown. RemoveStatusEntriesFrom cuts the
        /// stack back to a given entry.
        /// </summary>
        private List<ShellScope> m_statuses = new List<ShellScope>();
        /// <summary>
        /// Filled by BeginUpdate with one lock per panel control. EndUpdate disposes the locks and
        /// empties the list.
        /// </summary>
        private List<RedrawLock> m_redrawLocks = new List<RedrawLock>();
        /// <summary>
        /// Owns the Infragistics managers created during initialization, so disposing the form
        /// disposes them as well.
        /// </summary>
        private IContainer components = new Container();
        #region Ctor/Dispose
        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public ShellForm() :
            this(null, null, null)
        {
        }
        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="arguments">The arguments of the application.</param>
        public ShellForm(IList<string> arguments) :
            this(arguments, null, null)
        {
        }
        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="arguments">The arguments of the application.</param>
        /// <param name="publicDocumentsDirectory">The document directory.</param>
        /// <param name="privateDocumentsDirectory">The user document directory.</param>
        public ShellForm(IList<string> arguments, string publicDocumentsDirectory, string privateDocumentsDirectory)
        {
            // Replacing null with an empty list means Arguments never returns null.
            m_arguments = arguments != null ? arguments : new List<string>(0);
            // Both setters fall back to a folder named after the product when given null or empty,
            // so the directories are always set after construction.
            PublicDocumentsDirectory = publicDocumentsDirectory;
            PrivateDocumentsDirectory = privateDocumentsDirectory;
            // Must run before the next line, because the error label read there is created here.
            InitializeComponent();
            // Keeps the label's original tooltip so each later error count can be formatted from
            // the same template.
            m_errorToolTipFormat = m_errorsToolStripStatusLabel.ToolTipText;
        }
        /// <summary>
        /// Frees, releases or resets unmanaged resources.
        /// </summary>
        /// <param name="disposing">Whether called by an explicit call to <see cref="M:System.IDisposable.Dispose()"/>.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The plugin collection and the service container exist only after
                // InitializeServices. If the form was never initialized, both are skipped.
                if (m_plugins != null)
                {
                    m_plugins.Dispose();
                    m_services.Dispose();
                }
                // Disposes the managers that were added to components during initialization.
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }
        #endregion
        #region IShellForm members
        // Property: Form ---------------------------------------------------
        /// <summary>
        /// Gets this <see cref="Form"/>.
        /// </summary>
        [Browsable(false)]
        public Form Form
        {
            get { return this; }
        }
        // Property: Title --------------------------------------------------
        /// <summary>
        /// Gets or sets the form's title.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string Title
        {
            get { return this.Text; }
            set { this.Text = value; }
        }
        // Property: Menubar ------------------------------------------------
        /// <summary>
        /// Gets the menubar toolbar.
        /// </summary>
        [Browsable(false)]
        public IToolbar Menubar
        {
            // Reading this property triggers initialization. It returns null only while in design
            // mode or while disposing, when initialization is refused.
            get { return InitializeCheck() ? m_menubar : null; }
        }
        // Property: VisualStyle --------------------------------------------
        /// <summary>
        /// Get or set the visual style of the form.
        /// </summary>
        [Category("Zallara")]
        [Description("The visual style for the form.")]
        [DefaultValue(DefaultVisualStyle)]
        public VisualStyle VisualStyle
        {
            get { return m_visualStyle; }
            set
            {
                // Only a real change does work. Before initialization the value is just stored,
                // and InitializeToolbarManager applies it later. LayoutChanged is raised in both
                // cases.
                if (m_visualStyle != value)
                {
                    m_visualStyle = value;
                    if (m_initialized)
                    {
                        ApplyVisualStyle(m_visualStyle);
                    }
                    OnLayoutChanged(new EventArgs());
                }
            }
        }
        // Property: PanelSpeed ---------------------------------------------
        /// <summary>
        /// Get or set the speed the panels hide with.
        /// </summary>
        [DefaultValue(DefaultPanelSpeed)]
        [Category("Zallara")]
        [Description("The unpinned panel hiding speed.")]
        public PanelSpeed PanelSpeed
        {
            get { return m_panelSpeed; }
            set
            {
                // Unlike VisualStyle, a speed change never raises LayoutChanged.
                if (m_panelSpeed != value)
                {
                    m_panelSpeed = value;
                    if (m_initialized)
                    {
                        ApplyPanelSpeed(m_panelSpeed);
                    }
                }
            }
        }
        // Property: UseLargeMenubarToolImages ------------------------------
        /// <summary>
        /// Gets or sets whether large menu tool images are used.
        /// </summary>
        [DefaultValue(DefaultUseLargeMenubarImages)]
        [Category("Zallara")]
        [Description("Use large images on menubar tools.")]
        public bool UseLargeMenubarToolImages
        {
            // Once the form is initialized, the toolbar manager is the source of truth. The field
            // only holds the value before that.
            get { return m_initialized ? ToolbarManager.UseLargeImagesOnMenu : m_useLargeMenubarToolImages; }
            set
            {
                // The comparison goes through the getter, so after initialization it is made
                // against the manager's current value and not against the stored field.
                if (UseLargeMenubarToolImages != value)
                {
                    m_useLargeMenubarToolImages = value;
                    if (m_initialized)
                    {
                        ToolbarManager.UseLargeImagesOnMenu = value;
                    }
                }
            }
        }
        // Property: UseLargeToolbarToolImages ------------------------------
        /// <summary>
        /// Gets or sets whether large toolbar tool images are used.
        /// </summary>
        [DefaultValue(DefaultUseLargeToolbarImages)]
        [Category("Zallara")]
        [Description("Use large images on toolbar tools.")]
        public bool UseLargeToolbarToolImages
        {
            get { return m_initialized ? ToolbarManager.UseLargeImagesOnToolbar : m_useLargeToolbarToolImages; }
            set
            {
                if (UseLargeToolbarToolImages != value)
                {
                    m_useLargeToolbarToolImages = value;
                    if (m_initialized)
                    {
                        ToolbarManager.UseLargeImagesOnToolbar = value;
                    }
                }
            }
        }
        // Property: Tools ---------------------------------------------------
        /// <summary>
        /// Gets a collection of <see cref="ITool"/>s.
        /// </summary>
        [Browsable(false)]
        public IShellToolCollection Tools
        {
            // Like the other guarded collection getters, this one initializes the form on first
            // read and gives null in design mode.
            get { return InitializeCheck() ? m_tools : null; }
        }
        // Property: Toolbars ------------------------------------------------
        /// <summary>
        /// Gets a collection of <see cref="IToolbar"/>s.
        /// </summary>
        [Browsable(false)]
        public IToolbarCollection Toolbars
        {
            get { return InitializeCheck() ? m_toolbars : null; }
        }
        // Property: Panels --------------------------------------------------
        /// <summary>
        /// Gets a collection of <see cref="IPanel"/>s.
        /// </summary>
        [Browsable(false)]
        public IPanelCollection Panels
        {
            get { return InitializeCheck() ? m_panels : null; }
        }
        // Event: Closing ---------------------------------------------------
        /// <summary>
        /// Occurs when the form is closing.
        /// </summary>
        [Category("Zallara")]
        [Description("The form is about to close.")]
        public new event CancelEventHandler Closing
        {
            // Redeclared only to carry the Zallara category and description. Handlers are
            // forwarded to the base Form event.
            add { base.Closing += value; }
            remove { base.Closing -= value; }
        }
        // Event: Closed ----------------------------------------------------
        /// <summary>
        /// Occurs when the form is closed.
        /// </summary>
        [Category("Zallara")]
        [Description("The form has closed.")]
        public new event EventHandler Closed
        {
            add { base.Closed += value; }
            remove { base.Closed -= value; }
        }
        // Event: Showing ---------------------------------------------------
        /// <summary>
        /// Occurs when the form is shown for the first time.
        /// </summary>
        [Category("Zallara")]
        [Description("The form is about to show for the first time.")]
        public event EventHandler Showing
        {
            // The handler is raised from OnVisibleChanged the first time the form becomes visible,
            // and then only if initialization succeeded.
            add { m_showingHandler += value; }
            remove { m_showingHandler -= value; }
        }
        // Event: Shown -----------------------------------------------------
        /// <summary>
        /// Occurs when the form is shown for the first time.
        /// </summary>
        [Category("Zallara")]
        [Description("The form has shown for the first time.")]
        public new event EventHandler Shown
        {
            add { base.Shown += value; }
            remove { base.Shown -= value; }
        }
        // Property: Statusbar ----------------------------------------------
        /// <summary>
        /// Gets the statusbar toolbar.
        /// </summary>
        [Browsable(false)]
        public IToolbar Statusbar
        {
            get { return InitializeCheck() ? m_statusbar : null; }
        }
        // Property: StatusbarVisible ---------------------------------------
        /// <summary>
        /// Gets or sets whether the statusbar is visible.
        /// </summary>
        [DefaultValue(DefaultStatusbarVisible)]
        [Category("Zallara")]
        [Description("The status bar visibility.")]
        public bool StatusbarVisible
        {
            // Before the statusbar wrapper exists, the getter returns the requested value. After
            // that it returns the bar's actual visibility.
            get { return (m_statusbar != null) ? m_statusbar.Visible : m_statusbarVisible; }
            set
            {
                // The requested value is always stored, so that InitializeUserInterface can hide a
                // bar that was switched off before it existed.
                m_statusbarVisible = value;
                // Hide or Show is called only when the bar's state differs from the requested one.
                // The branch inside therefore simply flips the current state.
                if (m_statusbar != null && value != m_statusbar.Visible)
                {
                    if (m_statusbar.Visible)
                    {
                        m_statusbar.Hide();
                    }
                    else
                    {
                        m_statusbar.Show();
                    }
                }
            }
        }
        // Property: Status -------------------------------------------------
        /// <summary>
        /// Gets the form's latest status.
        /// </summary>
        [DefaultValue("")]
        [Category("Zallara")]
        [Description("The status bar text.")]
        public string Status
        {
            get
            {
                // The top of the status stack wins. With no status reported, the text is empty.
                return m_statuses.Count > 0 ? m_statuses[m_statuses.Count - 1].Text : string.Empty;
            }
        }
        // Property: Progress -----------------------------------------------
        /// <summary>
        /// Gets the form's latest progress.
        /// </summary>
        [DefaultValue(DefaultProgressPercent)]
        [Category("Zallara")]
        [Description("The progress percent.")]
        public int Progress
        {
            get { return m_progress; }
            // Clamps to 0 through 100. For example, 150 becomes 100 and -5 becomes 0.
            private set { m_progress = (value < 0) ? 0 : (value > 100) ? 100 : value; }
        }
        // Property: Errors -------------------------------------------------
        /// <summary>
        /// Gets the form's errors.
        /// </summary>
        [Browsable(false)]
        public IList<string> Errors
        {
            // A read-only wrapper over the live list, so callers see later additions but cannot
            // change the list.
            get { return m_errors.AsReadOnly(); }
        }
        // Method: ClearErrors ----------------------------------------------
        /// <summary>
        /// Clears the form's errors.
        /// </summary>
        public void ClearErrors()
        {
            // Empties the list and hides the statusbar error indicator.
            m_errors.Clear();
            HideError();
        }
        // Method: ReportError ----------------------------------------------
        /// <summary>
        /// Reports an error.
        /// </summary>
        public void ReportError(string message, params object[] parameters)
        {
            // A call from another thread is marshalled onto the form's thread with Invoke, which
            // blocks until the error has been recorded.
            if (InvokeRequired)
            {
                // The parameters array travels as one element of the argument array, so the params
                // signature receives it unchanged.
                Invoke(new ReportErrorHandler(ReportError), new object[] { message, parameters });
            }
            else
            {
                // Formatted with CurrentCulture, while the status and dialog methods use
                // CurrentUICulture.
                m_errors.Add(string.Format(CultureInfo.CurrentCulture, message, parameters));
                ShowError();
                OnErrorOccurred(EventArgs.Empty);
            }
        }
        // Method: ReportError ----------------------------------------------
        /// <summary>
        /// Reports an error.
        /// </summary>
        public void ReportError(Exception exception)
        {
            if (InvokeRequired)
            {
                // The exception is turned into text on the calling thread and passed as the
                // argument of "{0}". Braces inside the message are therefore never read as format
                // items on the other side.
                Invoke(new ReportErrorHandler(ReportError), new object[] { "{0}", new object[] { MsgFromEx(exception) } });
            }
            else
            {
                // Records the message, shows the statusbar indicator, then notifies listeners. The
                // other overload uses the same order.
                m_errors.Add(MsgFromEx(exception));
                ShowError();
                OnErrorOccurred(EventArgs.Empty);
            }
        }
        // Method: ReportProgress -------------------------------------------
        /// <summary>
        /// Reports progress of a long process.
        /// </summary>
        public void ReportProgress(int stepsCompleted, int stepsTotal)
        {
            if (InvokeRequired)
            {
                Invoke(new ReportProgressHandler(ReportProgress), new object[] { stepsCompleted, stepsTotal });
            }
            else
            {
                // The bar is shown only while strictly between the ends. For example, 0 of 10
                // hides it, 3 of 10 shows it, and 10 of 10 hides it again.
                bool showingProgress = stepsCompleted > 0 && stepsCompleted < stepsTotal;
                // Completed steps are capped at the total before the percentage is taken. For
                // example, 3 of 10 gives 30, and 15 of 10 gives 100. stepsTotal must not be zero,
                // because integer division by it throws.
                Progress = (stepsCompleted <= stepsTotal ? stepsCompleted : stepsTotal) * 100 / stepsTotal;
                // The "ProgressTool" container is created by InitializeUserInterface around a
                // ProgressBar.
                ToolContainer progressToolContainer = m_tools["ProgressTool"] as ToolContainer;
                if (progressToolContainer != null)
                {
                    progressToolContainer.Visible = showingProgress;
                    ProgressBar progressBar = progressToolContainer.Control as ProgressBar;
                    if (progressBar != null)
                    {
                        progressBar.Minimum = 0;
                        // The bar is scaled in raw steps rather than percent, with completed steps
                        // capped at the total as above and a negative count raised to zero.
                        progressBar.Maximum = stepsTotal;
                        progressBar.Value = stepsCompleted <= stepsTotal ? Math.Max(stepsCompleted, 0) : stepsTotal;
                        progressBar.Visible = showingProgress;
                        // Forces an immediate repaint, so the bar advances even while the UI
                        // thread is busy with the work being reported.
                        Update();
                    }
                }
                // Raised on every call, even when no progress tool is found.
                OnProgressChanged(EventArgs.Empty);
            }
        }
        // Method: ReportStatus ---------------------------------------------
        /// <summary>
        /// Reports a processing status.
        /// </summary>
        public IDisposable ReportStatus(string message, params object[] parameters)
        {
            if (InvokeRequired)
            {
                // The scope created on the form's thread comes back through Invoke's object result
                // and is cast back.
                return (IDisposable)Invoke(new ReportStatusHandler(ReportStatus), new object[] { message, parameters });
            }
            else
            {
                message = string.Format(CultureInfo.CurrentUICulture, message, parameters);
                // The scope keeps a reference to the form. RemoveStatusEntriesFrom takes an entry
                // of this kind to pop it and every entry pushed after it.
                ShellScope status = new ShellScope(message, this);
                m_statuses.Add(status);
                // The new entry is now the top of the stack, so the status bar shows this message.
                ApplyStatus(Status);
                return status;
            }
        }
        // Method: ShowError ------------------------------------------------
        /// <summary>
        /// Reports and shows a modal error.
        /// </summary>
        public void ShowError(Exception exception)
        {
            // The error is recorded before the silencing check, so silenced errors still appear in
            // Errors.
            m_errors.Add(MsgFromEx(exception));
            // Reading Services may initialize the form. When no configuration service is
            // registered, the dialog is always shown and offers no "do not show again" choice.
            IConfigurationService sourceConfiguration = Services.GetService(typeof(IConfigurationService)) as IConfigurationService;
            // A per-exception-type setting (see SilentErrorName) lets the user silence the modal
            // dialog for that type. A silenced error is only recorded and shown in the status bar.
            if (sourceConfiguration != null &&
                sourceConfiguration.GetValue(this, SilentErrorName(exception), false))
            {
                // A silenced error only updates the statusbar error indicator and raises
                // ErrorOccurred. No dialog is shown.
                this.ShowError();
                OnErrorOccurred(EventArgs.Empty);
                return;
            }
            // Raised before the modal dialog opens, so listeners react while the dialog is still
            // up.
            OnErrorOccurred(EventArgs.Empty);
            using (new WaitCursor(this, false))
            {
                using (MessageDialog dialog = new MessageDialog(this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error, exception.Message))
                {
                    // The "do not show again" box appears only when there is a configuration
                    // service to store the answer.
                    dialog.DoNotShowAgainVisible = sourceConfiguration != null;
                    dialog.ShowDialog();
                    if (sourceConfiguration != null)
                    {
                        // The answer is written after every dialog. If the box is left unchecked,
                        // false is stored for this exception type.
                        sourceConfiguration.SetValue(this, SilentErrorName(exception), dialog.DoNotShowAgain);
                    }
                }
            }
        }
        // Method: SilentErrorName ------------------------------------------
        /// <summary>
        /// The setting name silencing an exception type: its full name with dots replaced by
        /// dashes and other characters not allowed in an XML name (a generic type's "`", "[", ",",
        /// "=" and spaces) encoded, so every type gives a valid settings name.
        /// </summary>
        private static string SilentErrorName(Exception exception)
        {
            // For example, System.IO.IOException becomes "silenterrors/System-IO-IOException".
            // Hyphens are allowed in XML names, so that name is left as it is after encoding.
            return "silenterrors/" + XmlConvert.EncodeLocalName(exception.GetType().FullName.Replace('.', '-'));
        }

        // Method: ShowError ------------------------------------------------
        /// <summary>
        /// Reports and shows a modal error.
        /// </summary>
        public void ShowError(string message, params object[] parameters)
        {
            // This overload never consults the silencing setting and does not update the statusbar
            // error indicator. It only records the error, raises the event and shows the dialog.
            message = string.Format(CultureInfo.CurrentUICulture, message, parameters);
            m_errors.Add(message);
            OnErrorOccurred(EventArgs.Empty);
            using (new WaitCursor(this, false))
            {
                using (MessageDialog dialog = new MessageDialog(this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error, message))
                {
                    dialog.ShowDialog();
                }
            }
        }
        // Method: ShowInfo -------------------------------------------------
        /// <summary>
        /// Shows a modal information message.
        /// </summary>
        public void ShowInfo(string message, params object[] parameters)
        {
            using (new WaitCursor(this, false))
            {
                // The message is formatted with CurrentUICulture and shown under the form's title
                // with the information icon.
                using (MessageDialog dialog = new MessageDialog(this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information, string.Format(CultureInfo.CurrentUICulture, message, parameters)))
                {
                    dialog.ShowDialog();
                }
            }
        }
        // Method: ShowQuery ------------------------------------------------
        /// <summary>
        /// Shows a modal question message.
        /// </summary>
        public DialogResult ShowQuery(MessageBoxButtons buttons, string message, params object[] parameters)
        {
            using (new WaitCursor(this, false))
            {
                using (MessageDialog dialog = new MessageDialog(this.Text, buttons, MessageBoxIcon.Question, string.Format(CultureInfo.CurrentUICulture, message, parameters)))
                {
                    // Returns whichever of the requested buttons the user pressed, for example Yes
                    // or No for MessageBoxButtons.YesNo.
                    return dialog.ShowDialog();
                }
            }
        }
        // Event: ErrorOccurred ---------------------------------------------
        /// <summary>
        /// Occurs when an error is recorded.
        /// </summary>
        [Category("Zallara")]
        [Description("An error has been reported.")]
        public event EventHandler ErrorOccurred
        {
            // Raised after each reported or shown error.
            add { m_errorOccurredHandler += value; }
            remove { m_errorOccurredHandler -= value; }
        }
        // Event: ProgressChanged -------------------------------------------
        /// <summary>
        /// Occurs when the progress has changed.
        /// </summary>
        [Category("Zallara")]
        [Description("Progress has changed.")]
        public event EventHandler ProgressChanged
        {
            // Raised on every ReportProgress call, after Progress has been updated.
            add { m_progressChangedHandler += value; }
            remove { m_progressChangedHandler -= value; }
        }
        // Property: Services -----------------------------------------------
        /// <summary>
        /// Gets this application's service container.
        /// </summary>
        [Browsable(false)]
        public IServiceContainer Services
        {
            // The container is created in InitializeServices. Besides the services added there, it
            // holds the plugin collection as IComponentChangeService and this form as IShellForm.
            get { return InitializeCheck() ? m_services : null; }
        }
        // Method: Deregister -----------------------------------------------
        /// <summary>
        /// Deregisters the tools in the container.
        /// </summary>
        public void Deregister(IComponent component)
        {
            // Mirrors Register: every readable instance property, public or not, marked with
            // ToolAttribute is examined, and the tool items it returns are removed.
            foreach (PropertyInfo property in component.GetType().GetProperties(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance))
            {
                // Only attributes declared directly on the property are seen, because inherit is
                // false.
                if (property.CanRead && property.GetCustomAttributes(typeof(ToolAttribute), false).Length > 0)
                {
                    // Calls the property getter. A null value matches none of the cases below and
                    // is skipped.
                    object tool = property.GetValue(component, null);
                    // The menu item test must come before the plain ToolStripItem test, because a
                    // ToolStripMenuItem is also a ToolStripItem. Testing in this order removes the
                    // menu's direct drop-down items as well.
                    ToolStripMenuItem menu = tool as ToolStripMenuItem;
                    if (menu != null)
                    {
                        m_tools.RemoveToolStripItem(menu);
                        m_tools.RemoveToolStripItems(menu.DropDownItems);
                    }
                    else
                    {
                        ToolStripItem command = tool as ToolStripItem;
                        if (command != null)
                        {
                            m_tools.RemoveToolStripItem(command);
                        }
                        else
                        {
                            ToolStripItemCollection items = tool as ToolStripItemCollection;
                            if (items != null)
                            {
                                m_tools.RemoveToolStripItems(items);
                            }
                            else
                            {
                                ToolStrip strip = tool as ToolStrip;
                                if (strip != null)
                                {
                                    m_tools.RemoveToolStripItems(strip.Items);
                                }
                            }
                        }
                    }
                }
            }
        }
        #endregion
        #region IFormEx Members
        // Property: Plugins ------------------------------------------------
        /// <summary>
        /// Gets the collection of plugins.
        /// </summary>
        [Browsable(false)]
        public IPluginCollection Plugins
        {
            // The plugin collection shares the service container it was created with in
            // InitializeServices.
            get { return InitializeCheck() ? m_plugins : null; }
        }
        // Property: PrivateDocumentsDirectory ------------------------------
        /// <summary>
        /// The directory for private documents.
        /// </summary>
        [Browsable(false)]
        public string PrivateDocumentsDirectory
        {
            get { return m_privateDocumentsDirectory; }
            set
            {
                // Environment variables are expanded. For example, "%TEMP%\Docs" becomes the temp
                // folder path followed by \Docs.
                if (!string.IsNullOrEmpty(value))
                {
                    m_privateDocumentsDirectory = Environment.ExpandEnvironmentVariables(value);
                }
                else
                {
                    // With no value, the user's Personal folder is combined with
                    // Application.ProductName.
                    m_privateDocumentsDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), Application.ProductName);
                }
            }
        }
        // Property: PublicDocumentsDirectory -------------------------------
        /// <summary>
        /// The directory for public documents.
        /// </summary>
        [Browsable(false)]
        public string PublicDocumentsDirectory
        {
            get { return m_publicDocumentsDirectory; }
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    m_publicDocumentsDirectory = Environment.ExpandEnvironmentVariables(value);
                }
                else
                {
                    // A 255-character buffer for the native call to fill.
                    StringBuilder path = new StringBuilder(255);
                    // shell32 exists on Windows only; elsewhere the framework's folder lookup is used.
                    try
                    {
                        // A zero window handle is passed, and false means the folder is not
                        // created. The SpecialFolder value doubles as the CSIDL, since the enum
                        // shares those numbers. The boolean result is not checked.
                        ShellNative.SHGetSpecialFolderPath(new IntPtr(), path, (int)Environment.SpecialFolder.CommonDocuments, false);
                    }
                    catch (DllNotFoundException)
                    {
                        // Used when shell32 cannot be loaded. The same folder is then asked of the
                        // framework.
                        path.Append(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments));
                    }
                    // The shared documents folder is combined with the product name, as for the
                    // private directory.
                    m_publicDocumentsDirectory = Path.Combine(path.ToString(), Application.ProductName);
                }
            }
        }
        // Property: Arguments ----------------------------------------------
        /// <summary>
        /// Gets the arguments provided with the application.
        /// </summary>
        [Browsable(false)]
        public IList<string> Arguments
        {
            // Never null. See the constructor.
            get { return m_arguments; }
        }
        // Property: LayoutXml ----------------------------------------------
        /// <summary>
        /// Gets/sets the form's layout.
        /// </summary>
        [Browsable(false)]
        public XmlElement LayoutXml
        {
            // Each read builds a new XML element. Each write clears and rebuilds all panels,
            // toolbars and tools from the given element.
            get { return Xml(); }
            set { Xml(value); }
        }
        // Property: LayoutLocked -------------------------------------------
        /// <summary>
        /// Get or set whether the layout is changable.
        /// </summary>
        [DefaultValue(DefaultLayoutLocked)]
        [Category("Zallara")]
        [Description("The locked state of the layout.")]
        public bool LayoutLocked
        {
            get { return m_lockLayout; }
            set
            {
                // Before initialization the value is only stored, and InitializeToolbarManager
                // applies it. Unlike VisualStyle, LayoutChanged is raised here only after
                // initialization.
                if (m_lockLayout != value)
                {
                    m_lockLayout = value;
                    if (m_initialized)
                    {
                        ApplyLayoutLocked(m_lockLayout);
                        OnLayoutChanged(new EventArgs());
                    }
                }
            }
        }
        // Event: LayoutChanged ---------------------------------------------
        /// <summary>
        /// Occurs when the form's layout has changed.
        /// </summary>
        [Category("Zallara")]
        [Description("A layout property has changed.")]
        public event EventHandler LayoutChanged
        {
            add { m_layoutChangedHandler += value; }
            remove { m_layoutChangedHandler -= value; }
        }
        // Method: BeginUpdate ----------------------------------------------
        /// <summary>
        /// Suspends all changes to the form until <see cref="EndUpdate"/> is called.
        /// </summary>
        public void BeginUpdate()
        {
            // The property-change handler is detached so that bulk changes do not raise
            // LayoutChanged once per setting. EndUpdate attaches it again.
            ToolbarManager.PropertyChanged -= ToolbarManagerPropertyChange;
            SuspendLayout();
            ToolbarManager.BeginUpdate();
            DockManager.SuspendLayout();
            DockManager.BeginUpdate();
            if (m_mdiManager != null)
            {
                m_mdiManager.BeginUpdate();
            }
            // Redraw locks are taken only when none are held, so a nested BeginUpdate does not
            // lock the same panels twice.
            if (m_redrawLocks.Count == 0)
            {
                // Safe to read here, because the ToolbarManager access above has already
                // initialized the collections.
                foreach (IPanel panel in m_panels)
                {
                    // Panels without a control get no lock.
                    if (panel.Control != null)
                    {
                        m_redrawLocks.Add(new RedrawLock(panel.Control));
                    }
                }
            }
        }
        // Method: EndUpdate ------------------------------------------------
        /// <summary>
        /// Resumes changes to the form.
        /// </summary>
        public void EndUpdate()
        {
            // Resumes the managers in reverse order of BeginUpdate, with the MDI manager first.
            if (m_mdiManager != null)
            {
                m_mdiManager.EndUpdate();
            }
            DockManager.EndUpdate();
            DockManager.ResumeLayout();
            ToolbarManager.EndUpdate();
            ResumeLayout();
            // Each lock is released, then its control is refreshed so it repaints with the
            // changes.
            foreach (RedrawLock redrawLock in m_redrawLocks)
            {
                Control control = redrawLock.Control;
                redrawLock.Dispose();
                control.Refresh();
            }
            // An empty list lets the next BeginUpdate take fresh locks.
            m_redrawLocks.Clear();
            // Attached again last, so only later property changes raise LayoutChanged.
            ToolbarManager.PropertyChanged += ToolbarManagerPropertyChange;
        }
        /// <summary>
        /// Whether the multiple document interface is enabled.
        /// </summary>
        [Browsable(false)]
        protected bool UseMdiDocking
        {
            // Maps directly onto the Form's IsMdiContainer.
            get { return IsMdiContainer; }
            set
            {
                IsMdiContainer = value;
                // Before initialization only IsMdiContainer changes. InitializeToolbarManager
                // reads it when it creates the managers.
                if (m_dockManager != null)
                {
                    // MDI mode uses the Docking layout style, and any other mode uses
                    // FillContainer.
                    m_dockManager.LayoutStyle = value ? DockAreaLayoutStyle.Docking : DockAreaLayoutStyle.FillContainer;
                    // The MDI manager is created at most once and stays in place if MDI is later
                    // switched off. Its settings match those in InitializeToolbarManager.
                    if (m_mdiManager == null)
                    {
                        m_mdiManager = new UltraTabbedMdiManager(this.components);
                        m_mdiManager.TabGroupSettings.ShowTabListButton = DefaultableBoolean.False;
                        m_mdiManager.BorderStyle = MdiClientBorderStyle.Single;
                        m_mdiManager.SplitterBorderStyle = UIElementBorderStyle.RaisedSoft;
                        m_mdiManager.MdiParent = this;
                    }
                }
            }
        }
        // Property: ToolbarManager -----------------------------------------
        /// <summary>
        /// Gets the toolbar manager.
        /// </summary>
        internal UltraToolbarsManager ToolbarManager
        {
            // Like every guarded getter, this can start initialization and gives null in design
            // mode.
            get { return InitializeCheck() ? m_toolbarManager : null; }
        }
        // Property: MdiManager ---------------------------------------------
        /// <summary>
        /// Gets the MDI manager.
        /// </summary>
        internal UltraTabbedMdiManager MdiManager
        {
            // Can still be null after initialization when the form is not an MDI container.
            get { return InitializeCheck() ? m_mdiManager : null; }
        }
        // Property: DockManager --------------------------------------------
        /// <summary>
        /// Gets the dock manager.
        /// </summary>
        internal UltraDockManager DockManager
        {
            get { return InitializeCheck() ? m_dockManager : null; }
        }
        // Method: OnVisibleChanged -----------------------------------------
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Acts only on the first transition to visible. The flag is set before initializing,
            // so a reentrant visibility change does not run this block twice.
            if (!m_opened && Visible)
            {
                m_opened = true;
                if (InitializeCheck())
                {
                    // Showing is raised only when initialization succeeded, so it is never raised
                    // in design mode.
                    OnShowing(EventArgs.Empty);
                }
            }
        }
        // Method: OnShowing ------------------------------------------------
        /// <summary>
        /// Raises the <see cref="Showing"/> event.
        /// </summary>
        protected virtual void OnShowing(EventArgs e)
        {
            if (m_showingHandler != null)
            {
                m_showingHandler(this, e);
            }
        }
        // Method: OnFormClosed ---------------------------------------------
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // MDI children are closed only after the form itself has closed.
            base.OnFormClosed(e);
            foreach (Form child in this.MdiChildren)
            {
                child.Close();
            }
        }
        // Method: OnInitialize ---------------------------------------------
        /// <summary>
        /// Called to initialize the form.
        /// </summary>
        protected virtual void OnInitialize()
        {
            // Services come first, because InitializeUserInterface uses the plugin collection and
            // the service container that this step creates.
            InitializeServices();
            InitializeUserInterface();
        }
        // Method: InitializeServices ---------------------------------------
        /// <summary>
        /// Initializes the shell services and the provided plugins.
        /// </summary>
        protected void InitializeServices()
        {
            // Guarded, so calling it again does nothing.
            if (m_services == null)
            {
                m_services = new ServiceContainer();
                m_plugins = new PluginCollection(m_services);
                // The plugin collection doubles as the component change service for whatever
                // resolves that service from the container.
                m_services.AddService(typeof(IComponentChangeService), m_plugins);
            }
        }
        // Method: InitializeUserInterface ----------------------------------
        /// <summary>
        /// Initializes the user interface.
        /// </summary>
        protected void InitializeUserInterface()
        {
            // Guarded by the tool collection, so the interface is built only once.
            if (m_tools == null)
            {
                // The toolbar, dock and MDI managers must exist before the collections are built
                // around them.
                InitializeToolbarManager();
                m_tools = new ShellToolCollection(m_toolbarManager);
                m_toolbars = new ToolbarCollection(m_toolbarManager, m_tools);
                // Receives a null MDI manager when the form is not an MDI container.
                m_panels = new PanelCollection(m_dockManager, m_mdiManager, m_plugins);
                m_services.AddService(typeof(IShellForm), this);
                // The plugin events are hooked only after m_tools exists, because Register and
                // Deregister use it.
                m_plugins.ComponentAdded += PluginsComponentAdded;
                m_plugins.ComponentRemoved += PluginsComponentRemoved;
                m_plugins.ComponentValidating += PluginsComponentValidating;
                // The keys match the toolbars added in InitializeToolbarManager. Each legacy
                // strip's items become tools, and the strip is then disposed.
                m_menubar = InitializeToolbar(m_menubarLegacy, "Menu");
                m_statusbar = InitializeToolbar(m_statusbarLegacy, "Status");
                // Applies a hidden state that was requested before the statusbar existed.
                if (!m_statusbarVisible)
                {
                    m_statusbar.Hide();
                }
                ProgressBar progressControl = new ProgressBar();
                // The bar's height is the statusbar height minus the top and bottom 3D borders, so
                // it fits inside the bar.
                progressControl.Height = this.m_statusbar.UltraToolbar.Height - SystemInformation.Border3DSize.Height * 2;
                // Registers the progress bar as a tool in the "Status" category, then places it on
                // the statusbar.
                IToolContainer progressToolContainer = m_tools.AddToolContainer("ProgressTool", "Status", "", progressControl);
                m_statusbar.Tools.Add(progressToolContainer);
                // The error tool stays hidden until ShowError reveals it.
                m_tools["ErrorTool"].Visible = false;
                ((Tool)m_tools["ErrorTool"]).ClearAction = Tool.ToolClearAction.Leave;
                m_tools["ProgressTool"].Visible = false;
                ((Tool)m_tools["ProgressTool"]).ClearAction = Tool.ToolClearAction.Leave;
                // "StatusTool" comes from the spring label in the designer status strip. Its title
                // receives the status text through ApplyStatus.
                Tool statusTool = m_tools["StatusTool"] as Tool;
                statusTool.ClearAction = Tool.ToolClearAction.Leave;
                statusTool.UltraTool.SharedProps.DisplayStyle = ToolDisplayStyle.DefaultForToolType;
                // Customizer is a static property, so these string overrides for dock context
                // menus and pane tooltips apply to every dock manager in the process.
                Infragistics.Shared.ResourceCustomizer customizer = Infragistics.Win.UltraWinDock.Resources.Customizer;
                customizer.SetCustomizedString("ContextMenuHide", C.ShellStrings.ContextMenuHide);
                customizer.SetCustomizedString("ContextMenuAutoHide", C.ShellStrings.ContextMenuAutoHide);
                customizer.SetCustomizedString("ContextMenuFloating", C.ShellStrings.ContextMenuFloating);
                customizer.SetCustomizedString("ContextMenuDockable", C.ShellStrings.ContextMenuDockable);
                customizer.SetCustomizedString("PaneButtonToolTipClose", C.ShellStrings.PaneButtonToolTipClose);
                customizer.SetCustomizedString("PaneButtonToolTipPin", C.ShellStrings.PaneButtonToolTipPin);
                // The same is done for the toolbar library's lock and customize menu texts.
                customizer = Infragistics.Win.UltraWinToolbars.Resources.Customizer;
                customizer.SetCustomizedString("LockToolbars", C.ShellStrings.LockToolbars);
                customizer.SetCustomizedString("Customize", C.ShellStrings.Customize);
            }
        }
        // Method: OnLayoutChanged ------------------------------------------
        /// <summary>
        /// Raises the <see cref="LayoutChanged"/> event.
        /// </summary>
        protected virtual void OnLayoutChanged(EventArgs e)
        {
            if (m_layoutChangedHandler != null)
            {
                // Called synchronously on the thread that changed the layout.
                m_layoutChangedHandler(this, e);
            }
        }
        // Method: OnErrorOccurred ------------------------------------------
        /// <summary>
        /// Raises the <see cref="ErrorOccurred"/> event.
        /// </summary>
        protected virtual void OnErrorOccurred(EventArgs e)
        {
            if (m_errorOccurredHandler != null)
            {
                m_errorOccurredHandler(this, e);
            }
        }
        // Method: OnProgressChanged ----------------------------------------
        /// <summary>
        /// Raises the <see cref="ProgressChanged"/> event.
        /// </summary>
        protected virtual void OnProgressChanged(EventArgs e)
        {
            if (m_progressChangedHandler != null)
            {
                m_progressChangedHandler(this, e);
            }
        }
        #endregion
        #region Form Events

        // Event handling: _errorToolStripStatusLabel click -----------------
        private void ErrorsToolLabelClick(object sender, EventArgs e)
        {
            // Lists every recorded error. Closing the dialog in any way then clears the list and
            // hides the indicator.
            using (ErrorDetailDialog dialog = new ErrorDetailDialog(m_errors))
            {
                dialog.ShowDialog();
            }
            ClearErrors();
        }

        // Event handling: ExitTool click -----------------------------------
        private void ExitToolClick(object sender, EventArgs e)
        {
            // Wired to the designer's Exit menu item, which becomes a menu tool.
            Close();
        }

        // Event handling: PluginsComponentRemoved --------------------------
        private void PluginsComponentRemoved(object sender, ComponentEventArgs e)
        {
            // Keeps the registered tools in step with the plugin collection: a removed plugin's
            // tools are removed.
            Deregister(e.Component);
        }
        // Event handling: PluginsComponentAdded ----------------------------
        private void PluginsComponentAdded(object sender, ComponentEventArgs e)
        {
            // A plugin added to the collection has its tool properties registered at once.
            Register(e.Component);
        }
        // Event handling: PluginsComponentValidating -----------------------
        private void PluginsComponentValidating(object sender, PluginCollection.ComponentValidatingEventArgs e)
        {
            // OR-ing keeps a cancel already set by another handler. It only adds a rejection from
            // ValidatePlugin.
            e.Cancel |= !ValidatePlugin(e.Component);
        }
        // Event handling: ToolbarManager property change ------------------
        private void ToolbarManagerPropertyChange(object sender, Infragistics.Win.PropertyChangedEventArgs e)
        {
            // Only changes to the large-image settings count as a layout change here.
            if ((Infragistics.Win.UltraWinToolbars.PropertyIds)e.ChangeInfo.PropId == Infragistics.Win.UltraWinToolbars.PropertyIds.UseLargeImagesOnMenu ||
                (Infragistics.Win.UltraWinToolbars.PropertyIds)e.ChangeInfo.PropId == Infragistics.Win.UltraWinToolbars.PropertyIds.UseLargeImagesOnToolbar)
            {
                // Raised without rebuilding anything. Listeners decide whether to save the layout.
                OnLayoutChanged(EventArgs.Empty);
            }
        }

        #endregion
        #region Form Methods

        // Method: ValidatePlugin -------------------------------------------
        protected virtual bool ValidatePlugin(IComponent pluginInstance)
        {
            // Default hook that accepts every plugin. Overrides can return false to cancel the
            // add.
            return true;
        }
        // Method: InitializeCheck -----------------------------------------
        private bool InitializeCheck()
        {
            // The flag is set before OnInitialize runs, so guarded properties read during
            // initialization return their fields instead of starting again. In design mode or
            // while disposing the flag stays false, and guarded getters return null.
            if (!m_initialized && !(this.DesignMode || this.Disposing))
            {
                m_initialized = true;
                OnInitialize();
            }
            // True on every call after the first successful one.
            return m_initialized;
        }

        // Method: InitializeToolbarManager --------------------------------
        private void InitializeToolbarManager()
        {
            // Added to components, so disposing the form disposes the manager.
            m_toolbarManager = new UltraToolbarsManager(this.components);
            m_toolbarManager.AlwaysShowMenusExpanded = DefaultableBoolean.True;
            // The toolbars dock inside this form, using the four dock areas added below.
            m_toolbarManager.DockWithinContainer = this;
            m_toolbarManager.ShowShortcutsInToolTips = DefaultShowShortcutsInToolTips;
            m_toolbarManager.ShowToolTips = DefaultShowToolTips;
            m_toolbarManager.UseLargeImagesOnMenu = DefaultUseLargeMenubarImages;
            m_toolbarManager.UseLargeImagesOnToolbar = DefaultUseLargeToolbarImages;
            // Docking: top
            m_toolbarDockTop = new UltraToolbarsDockArea(DockedPosition.Top);
            m_toolbarDockTop.ToolbarsManager = m_toolbarManager;
            this.Controls.Add(m_toolbarDockTop);
            // Docking: right
            m_toolbarDockRight = new UltraToolbarsDockArea(DockedPosition.Right);
            m_toolbarDockRight.ToolbarsManager = m_toolbarManager;
            this.Controls.Add(m_toolbarDockRight);
            // Docking: left
            m_toolbarDockLeft = new UltraToolbarsDockArea(DockedPosition.Left);
            m_toolbarDockLeft.ToolbarsManager = m_toolbarManager;
            this.Controls.Add(m_toolbarDockLeft);
            // Docking: bottom
            m_toolbarDockBottom = new UltraToolbarsDockArea(DockedPosition.Bottom);
            m_toolbarDockBottom.ToolbarsManager = m_toolbarManager;
            this.Controls.Add(m_toolbarDockBottom);
            // Menubar
            UltraToolbar menubar = m_toolbarManager.Toolbars.AddToolbar("Menu");
            // Marked as the main menu bar. It can dock only at the top, cannot float or hide, and
            // fills its row.
            menubar.IsMainMenuBar = true;
            menubar.Settings.AllowDockBottom = DefaultableBoolean.False;
            menubar.Settings.AllowDockLeft = DefaultableBoolean.False;
            menubar.Settings.AllowDockRight = DefaultableBoolean.False;
            menubar.Settings.AllowFloating = DefaultableBoolean.False;
            menubar.Settings.AllowHiding = DefaultableBoolean.False;
            menubar.Settings.FillEntireRow = DefaultableBoolean.True;
            menubar.Settings.GrabHandleStyle = GrabHandleStyle.Hidden;
            menubar.Settings.ToolDisplayStyle = ToolDisplayStyle.ImageAndText;
            // The Tag points back to this form.
            menubar.Tag = this;

            // Statusbar
            UltraToolbar statusbar = m_toolbarManager.Toolbars.AddToolbar("Status");
            statusbar.DockedPosition = DockedPosition.Bottom;
            // Starts with whatever visibility was requested before initialization.
            statusbar.Visible = m_statusbarVisible;
            statusbar.Settings.AllowCustomize = DefaultableBoolean.False;
            statusbar.Settings.AllowDockLeft = DefaultableBoolean.False;
            statusbar.Settings.AllowDockRight = DefaultableBoolean.False;
            statusbar.Settings.AllowDockTop = DefaultableBoolean.False;
            statusbar.Settings.AllowFloating = DefaultableBoolean.False;
            statusbar.Settings.AllowHiding = DefaultableBoolean.False;
            statusbar.Settings.FillEntireRow = DefaultableBoolean.True;
            statusbar.Settings.GrabHandleStyle = GrabHandleStyle.Hidden;
            statusbar.ShowInToolbarList = false;
            statusbar.Tag = this;

            // Same settings as UseMdiDocking uses when it creates the manager later.
            if (IsMdiContainer)
            {
                m_mdiManager = new UltraTabbedMdiManager(this.components);
                m_mdiManager.TabGroupSettings.ShowTabListButton = DefaultableBoolean.False;
                m_mdiManager.BorderStyle = MdiClientBorderStyle.Single;
                m_mdiManager.SplitterBorderStyle = UIElementBorderStyle.RaisedSoft;
                m_mdiManager.MdiParent = this;
            }
            m_dockManager = new UltraDockManager(this.components);
            // Docking layout when MDI is on, FillContainer otherwise, as in UseMdiDocking.
            m_dockManager.LayoutStyle = IsMdiContainer ? DockAreaLayoutStyle.Docking : DockAreaLayoutStyle.FillContainer;
            m_dockManager.HostControl = this;
            m_dockManager.CompressUnpinnedTabs = false;
            // A pane's close button hides the active tab.
            m_dockManager.DefaultGroupSettings.CloseButtonBehavior = CloseButtonBehavior.HideActiveTab;
            m_dockManager.DragWindowStyle = DragWindowStyle.ControlCell | DragWindowStyle.Transparent;
            m_dockManager.ShowMenuButton = DefaultableBoolean.False;

            //control and tabs areas
            m_autoHideControl = new AutoHideControl();
            m_autoHideControl.Owner = m_dockManager;
            this.Controls.Add(m_autoHideControl);
            m_unpinnedAreaTop = new UnpinnedTabArea();
            m_unpinnedAreaTop.Dock = DockStyle.Top;
            m_unpinnedAreaTop.Owner = m_dockManager;
            this.Controls.Add(m_unpinnedAreaTop);
            m_unpinnedAreaBottom = new UnpinnedTabArea();
            m_unpinnedAreaBottom.Dock = DockStyle.Bottom;
            m_unpinnedAreaBottom.Owner = m_dockManager;
            this.Controls.Add(m_unpinnedAreaBottom);
            m_unpinnedAreaLeft = new UnpinnedTabArea();
            m_unpinnedAreaLeft.Dock = DockStyle.Left;
            m_unpinnedAreaLeft.Owner = m_dockManager;
            this.Controls.Add(m_unpinnedAreaLeft);
            m_unpinnedAreaRight = new UnpinnedTabArea();
            m_unpinnedAreaRight.Dock = DockStyle.Right;
            m_unpinnedAreaRight.Owner = m_dockManager;
            this.Controls.Add(m_unpinnedAreaRight);

            // managers
            ApplyPanelSpeed(m_panelSpeed);
            // Applies the style and lock state that may have been set through the properties
            // before the managers existed.
            ApplyVisualStyle(m_visualStyle);
            ApplyLayoutLocked(m_lockLayout);
            // Hooked last, so the property assignments made during setup raise no LayoutChanged.
            m_toolbarManager.PropertyChanged += ToolbarManagerPropertyChange;
        }
        // Method: ApplyPanelSpeed ------------------------------------------
        private void ApplyPanelSpeed(PanelSpeed panelSpeed)
        {
            // None turns animation off, and the switch has no None case, so the animation speed is
            // then left as it was. The names do not match one to one: Fast maps to Faster and
            // Normal maps to Fast.
            m_dockManager.AnimationEnabled = (panelSpeed != PanelSpeed.None);
            switch (panelSpeed)
            {
                case PanelSpeed.Fast:
                    m_dockManager.AnimationSpeed = AnimationSpeed.Faster;
                    break;
                case PanelSpeed.Normal:
                    m_dockManager.AnimationSpeed = AnimationSpeed.Fast;
                    break;
                case PanelSpeed.Slow:
                    m_dockManager.AnimationSpeed = AnimationSpeed.Slow;
                    break;
            }
        }
        // Method: ApplyVisualStyle ---------------------------------------------
        private void ApplyVisualStyle(VisualStyle visualStyle)
        {
            // Default uses the Office2007 toolbar and dock styles with Visual Studio 2005 tabs.
            // Plain, Vista and Office pick older styles. The default branch gives any other value
            // the same result as Vista.
            switch (visualStyle)
            {
                case VisualStyle.Plain:
                    m_toolbarManager.Style = ToolbarStyle.WindowsXP;
                    m_dockManager.WindowStyle = WindowStyle.Default;
                    m_dockManager.UnpinnedTabStyle = Infragistics.Win.UltraWinTabs.TabStyle.Default;
                    // The MDI view style is changed only when the form is an MDI container.
                    if (IsMdiContainer)
                    {
                        m_mdiManager.ViewStyle = ViewStyle.Excel;
                    }
                    break;
                case VisualStyle.Vista:
                    m_toolbarManager.Style = ToolbarStyle.Office2000;
                    m_dockManager.WindowStyle = WindowStyle.Default;
                    m_dockManager.UnpinnedTabStyle = Infragistics.Win.UltraWinTabs.TabStyle.Default;
                    if (IsMdiContainer)
                    {
                        m_mdiManager.ViewStyle = ViewStyle.Excel;
                    }
                    break;
                case VisualStyle.Office:
                    m_toolbarManager.Style = ToolbarStyle.Office2003;
                    m_dockManager.WindowStyle = WindowStyle.Office2003;
                    m_dockManager.UnpinnedTabStyle = Infragistics.Win.UltraWinTabs.TabStyle.Default;
                    if (IsMdiContainer)
                    {
                        m_mdiManager.ViewStyle = ViewStyle.OutlookGroups;
                    }
                    break;
                case VisualStyle.Default:
                    m_toolbarManager.Style = ToolbarStyle.Office2007;
                    m_dockManager.WindowStyle = WindowStyle.Office2007;
                    m_dockManager.UnpinnedTabStyle = Infragistics.Win.UltraWinTabs.TabStyle.VisualStudio2005;
                    if (IsMdiContainer)
                    {
                        m_mdiManager.ViewStyle = ViewStyle.VisualStudio2005;
                    }
                    break;
                default:
                    this.m_toolbarManager.Style = ToolbarStyle.Office2000;
                    this.m_dockManager.WindowStyle = WindowStyle.Default;
                    this.m_dockManager.UnpinnedTabStyle = Infragistics.Win.UltraWinTabs.TabStyle.Default;
                    if (IsMdiContainer)
                    {
                        m_mdiManager.ViewStyle = ViewStyle.Excel;
                    }
                    break;
            }
        }
        // Method: ApplyLayoutLocked ---------------------------------------------
        private void ApplyLayoutLocked(bool locked)
        {
            // Locking sets False to forbid. Unlocking sets Default, which restores the library
            // default rather than forcing True.
            DefaultableBoolean defaultable = locked ? DefaultableBoolean.False : DefaultableBoolean.Default;
            m_toolbarManager.LockToolbars = locked;
            // ~None sets every customization flag, so unlocking allows all runtime customization.
            m_toolbarManager.RuntimeCustomizationOptions = locked ? RuntimeCustomizationOptions.None : ~RuntimeCustomizationOptions.None;
            m_toolbarManager.ShowQuickCustomizeButton = !locked;
            // Applies to every toolbar, the statusbar included.
            foreach (UltraToolbar toolbar in m_toolbarManager.Toolbars)
            {
                toolbar.ShowInToolbarList = !locked;
            }
            if (IsMdiContainer)
            {
                // When locked, MDI tabs can be neither closed nor dragged.
                m_mdiManager.TabSettings.AllowClose = defaultable;
                m_mdiManager.TabSettings.AllowDrag = locked ? MdiTabDragStyle.None : MdiTabDragStyle.Default;
            }

            // When locked, panes lose their close and pin buttons, cannot be docked, dragged or
            // floated, and get no default context menu.
            m_dockManager.ShowCloseButton = !locked;
            m_dockManager.ShowPinButton = !locked;
            m_dockManager.DefaultPaneSettings.AllowDockBottom = defaultable;
            m_dockManager.DefaultPaneSettings.AllowDockTop = defaultable;
            m_dockManager.DefaultPaneSettings.AllowDockLeft = defaultable;
            m_dockManager.DefaultPaneSettings.AllowDockRight = defaultable;
            m_dockManager.DefaultPaneSettings.AllowDockAsTab = defaultable;
            m_dockManager.DefaultPaneSettings.AllowDragging = defaultable;
            m_dockManager.DefaultPaneSettings.AllowFloating = defaultable;
            m_dockManager.DefaultPaneSettings.CanDisplayAsMdiChild = defaultable;
            // When locked, double-clicking a pane does nothing.
            m_dockManager.DefaultPaneSettings.DoubleClickAction = locked ? PaneDoubleClickAction.None : PaneDoubleClickAction.Default;
            m_dockManager.UseDefaultContextMenus = !locked;
            foreach (DockAreaPane area in m_dockManager.DockAreas)
            {
                if (area.DockedLocation == DockedLocation.DockedTop)
                {
                    ((DockableGroupPane)area).DefaultPaneSettings.AllowDragging = locked ? DefaultableBoolean.True : DefaultableBoolean.Default;
                }
            }
        }
        // Method: ApplyStatus ----------------------------------------------
        private void ApplyStatus(string text)
        {
            // Initializes the form if needed. The text goes to the "StatusTool" title.
            if (InitializeCheck())
            {
                ITool statusBarTool = m_tools["StatusTool"];
                if (statusBarTool != null)
                {
                    statusBarTool.Title = text;
                    // The statusbar element is invalidated together with its children, so the new
                    // title is drawn.
                    m_statusbar.UltraToolbar.UIElement.Invalidate(true);
                }
            }
        }
        // Method: InitializeToolbar ----------------------------------------
        private Toolbar InitializeToolbar(ToolStrip toolStrip, string toolbarKey)
        {
            // Looks up the wrapper by key. In design mode, or when the key is missing, the strip's
            // items are not copied. The legacy strip is still removed and disposed in every case.
            Toolbar toolbar = (Toolbar)m_toolbars[toolbarKey];
            if (toolbar != null && !DesignMode)
            {
                toolbar.Title = toolStrip.Text;
                // The items first become tools in the shared collection. RegisterButtons then
                // places them on this toolbar by name.
                m_tools.AddTools(toolStrip.Items);
                RegisterButtons(toolStrip.Items, toolbar.Tools);
            }
            this.Controls.Remove(toolStrip);
            toolStrip.Dispose();
            // Can return null when no toolbar has the given key.
            return toolbar;
        }
        // Method: RegisterButtons ------------------------------------------
        private void RegisterButtons(ToolStripItemCollection buttons, IToolbarToolCollection tools)
        {
            foreach (ToolStripItem button in buttons)
            {
                // A tool is added by the item's name. Submenus recurse into the parent tool's own
                // collection. For example, FileMenu receives ExitTool this way.
                ITool tool = tools.Add(button.Name);
                if (tool != null)
                {
                    ToolStripMenuItem menu = button as ToolStripMenuItem;
                    if (menu != null && menu.HasDropDownItems)
                    {
                        ToolParent toolParent = tool as ToolParent;
                        if (toolParent != null)
                        {
                            RegisterButtons(menu.DropDownItems, toolParent.Tools);
                        }
                    }
                }
            }
        }
        // Method: Register -------------------------------------------------
        /// <summary>
        /// Registers the tools in the container.
        /// </summary>
        private void Register(IComponent component)
        {
            // The counterpart of Deregister, using the same property scan and type checks, but
            // adding instead of removing.
            foreach (PropertyInfo property in component.GetType().GetProperties(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.CanRead && property.GetCustomAttributes(typeof(ToolAttribute), false).Length > 0)
                {
                    object tool = property.GetValue(component, null);
                    // As in Deregister, the menu item test must run before the plain item test, so
                    // the menu's drop-down items are added too.
                    ToolStripMenuItem menu = tool as ToolStripMenuItem;
                    if (menu != null)
                    {
                        m_tools.AddToolStripItem(menu);
                        m_tools.AddToolStripItems(menu.DropDownItems);
                    }
                    else
                    {
                        ToolStripItem command = tool as ToolStripItem;
                        if (command != null)
                        {
                            m_tools.AddToolStripItem(command);
                        }
                        else
                        {
                            ToolStripItemCollection items = tool as ToolStripItemCollection;
                            if (items != null)
                            {
                                m_tools.AddToolStripItems(items);
                            }
                            else
                            {
                                ToolStrip strip = tool as ToolStrip;
                                if (strip != null)
                                {
                                    m_tools.AddToolStripItems(strip.Items);
                                }
                            }
                        }
                    }
                }
            }
        }
        // Method: Xml ------------------------------------------------------
        private void Xml(XmlElement value)
        {
            // remove existing layout
            BeginUpdate();
            // Runs two separate update batches: the first clears the old layout, the second
            // applies the new one.
            try
            {
                // The three collections are cleared through their guarded getters, which
                // initializes the form if needed.
                Panels.Clear();
                Toolbars.Clear();
                Tools.Clear();
            }
            finally
            {
                EndUpdate();
            }
            // apply new layout to ui
            BeginUpdate();
            try
            {
                // GetAttribute returns an empty string for a missing attribute. Each Parse call
                // receives the matching default constant as its fallback.
                m_toolbarManager.MenuAnimationStyle = (MenuAnimationStyle)Parse.ToEnum(value.GetAttribute("menuanimationstyle"), DefaultMenuAnimationStyle);
                m_toolbarManager.ShowShortcutsInToolTips = Parse.ToBoolean(value.GetAttribute("showshortcutsintooltips"), DefaultShowShortcutsInToolTips);
                m_toolbarManager.ShowToolTips = Parse.ToBoolean(value.GetAttribute("showtooltips"), DefaultShowToolTips);
                m_toolbarManager.UseLargeImagesOnMenu = Parse.ToBoolean(value.GetAttribute("uselargeimagesonmenu"), DefaultUseLargeMenubarImages);
                m_toolbarManager.UseLargeImagesOnToolbar = Parse.ToBoolean(value.GetAttribute("uselargeimagesontoolbar"), DefaultUseLargeToolbarImages);
                m_toolbarManager.FloatingToolbarFadeDelay = Parse.ToInt(value.GetAttribute("floatingtoolbarfadedelay"), DefaultFloatingToolbarFadeDelay);
                // Goes through the property, so the lock is applied and LayoutChanged raised only
                // when the value actually changes.
                this.LayoutLocked = Parse.ToBoolean(value.GetAttribute("locked"), DefaultLayoutLocked);
                // These two fields are set directly, so that no LayoutChanged is raised for each
                // one. The next two lines apply them explicitly.
                m_visualStyle = (VisualStyle)Parse.ToEnum(value.GetAttribute("visualstyle"), DefaultVisualStyle);
                m_panelSpeed = (PanelSpeed)Parse.ToEnum(value.GetAttribute("panelspeed"), DefaultPanelSpeed);
                ApplyVisualStyle(m_visualStyle);
                ApplyPanelSpeed(m_panelSpeed);
                ((ShellToolCollection)Tools).Xml = value.SelectSingleNode("tools") as XmlElement;
                ((ToolbarCollection)Toolbars).Xml = value.SelectSingleNode("toolbars") as XmlElement;
                ((PanelCollection)Panels).Xml = value.SelectSingleNode("panels") as XmlElement;
            }
            finally
            {
                EndUpdate();
            }
            // A single LayoutChanged is raised after both batches have finished.
            OnLayoutChanged(EventArgs.Empty);
        }
        // Method: Xml ------------------------------------------------------
        private XmlElement Xml()
        {
            // Each call builds a new document, which owns the returned element.
            XmlDocument xmlDocument = new XmlDocument();
            XmlElement xmlElement = xmlDocument.CreateElement("layout");
            xmlDocument.AppendChild(xmlElement);
            // A value equal to its default is written as an empty attribute. For example,
            // PanelSpeed Normal gives panelspeed="".
            xmlElement.SetAttribute("visualstyle", this.VisualStyle == DefaultVisualStyle ? string.Empty : this.VisualStyle.ToString());
            xmlElement.SetAttribute("panelspeed", this.PanelSpeed == DefaultPanelSpeed ? string.Empty : this.PanelSpeed.ToString());
            xmlElement.SetAttribute("menuanimationstyle", this.ToolbarManager.MenuAnimationStyle == DefaultMenuAnimationStyle ? string.Empty : this.ToolbarManager.MenuAnimationStyle.ToString());
            // For settings whose default is true, true is written as empty and false as "False",
            // using the invariant culture.
            xmlElement.SetAttribute("showshortcutsintooltips", this.ToolbarManager.ShowShortcutsInToolTips ? string.Empty : this.ToolbarManager.ShowShortcutsInToolTips.ToString(CultureInfo.InvariantCulture));
            xmlElement.SetAttribute("showtooltips", this.ToolbarManager.ShowToolTips ? string.Empty : this.ToolbarManager.ShowToolTips.ToString(CultureInfo.InvariantCulture));
            // For settings whose default is false, false is written as empty and true as "True".
            xmlElement.SetAttribute("uselargeimagesonmenu", !this.ToolbarManager.UseLargeImagesOnMenu ? string.Empty : this.ToolbarManager.UseLargeImagesOnMenu.ToString(CultureInfo.InvariantCulture));
            xmlElement.SetAttribute("uselargeimagesontoolbar", !this.ToolbarManager.UseLargeImagesOnToolbar ? string.Empty : this.ToolbarManager.UseLargeImagesOnToolbar.ToString(CultureInfo.InvariantCulture));
            xmlElement.SetAttribute("floatingtoolbarfadedelay", this.ToolbarManager.FloatingToolbarFadeDelay == DefaultFloatingToolbarFadeDelay ? string.Empty : this.ToolbarManager.FloatingToolbarFadeDelay.ToString(CultureInfo.InvariantCulture));
            xmlElement.SetAttribute("locked", !m_lockLayout ? string.Empty : m_lockLayout.ToString(CultureInfo.InvariantCulture));
            // Sections are written in the order panels, tools, toolbars. A section with no
            // attributes and no children is left out. Loading finds each section by name, so the
            // order does not matter there.
            XmlElement xmlElementPart = ((PanelCollection)Panels).Xml;
            if (xmlElementPart.Attributes.Count > 0 || xmlElementPart.ChildNodes.Count > 0)
            {
                // ImportNode makes a deep copy of the section into this document, which
                // AppendChild requires.
                xmlElement.AppendChild(xmlDocument.ImportNode(xmlElementPart, true));
            }
            xmlElementPart = ((ShellToolCollection)Tools).Xml;
            if (xmlElementPart.Attributes.Count > 0 || xmlElementPart.ChildNodes.Count > 0)
            {
                xmlElement.AppendChild(xmlDocument.ImportNode(xmlElementPart, true));
            }
            xmlElementPart = ((ToolbarCollection)Toolbars).Xml;
            if (xmlElementPart.Attributes.Count > 0 || xmlElementPart.ChildNodes.Count > 0)
            {
                xmlElement.AppendChild(xmlDocument.ImportNode(xmlElementPart, true));
            }
            return xmlElement;
        }

        #endregion
        #region Private Methods

        // Method: ShowError -------------------------------------------------
        private void ShowError()
        {
            if (InitializeCheck())
            {
                ITool errorTool = m_tools["ErrorTool"];
                if (errorTool != null)
                {
                    // The stored tooltip template receives the current error count as {0}.
                    errorTool.Tooltip = string.Format(CultureInfo.CurrentUICulture, m_errorToolTipFormat, m_errors.Count);
                    errorTool.Visible = true;
                }
            }
        }

        // Method: HideError -------------------------------------------------
        private void HideError()
        {
            if (InitializeCheck())
            {
                ITool errorTool = m_tools["ErrorTool"];
                if (errorTool != null)
                {
                    errorTool.Visible = false;
                }
            }
        }
        // Method: RemoveStatusEntriesFrom ----------------------------------
        internal void RemoveStatusEntriesFrom(ShellScope status)
        {
            // Removes this entry and everything pushed after it. For example, removing B from [A,
            // B, C] leaves [A], and A's text is shown. An entry not found is ignored.
            int index = m_statuses.IndexOf(status);
            if (index >= 0)
            {
                while (m_statuses.Count > index)
                {
                    m_statuses.RemoveAt(index);
                }
                ApplyStatus(Status);
            }
        }
        // Method: MsgFromEx ------------------------------------------------
        private static string MsgFromEx(Exception exception)
        {
            // The message of the direct inner exception, if not empty, is added after a blank
            // line. Deeper inner exceptions are not included.
            string message = exception.Message;
            if (exception.InnerException != null && !string.IsNullOrEmpty(exception.InnerException.Message))
            {
                message += Environment.NewLine + Environment.NewLine + exception.InnerException.Message;
            }
            return message;
        }
        // Method: InitializeComponent --------------------------------------
        private void InitializeComponent()
        {
            ToolStripMenuItem fileMenu;
            ToolStripMenuItem exitTool;
            ComponentResourceManager resources = new ComponentResourceManager(typeof(ShellForm));
            m_errorsToolStripStatusLabel = new ToolStripStatusLabel();
            m_menubarLegacy = new MenuStrip();
            m_statusbarLegacy = new StatusStrip();
            fileMenu = new ToolStripMenuItem();
            exitTool = new ToolStripMenuItem();
            ToolStripStatusLabel statusTool = new ToolStripStatusLabel();
            m_menubarLegacy.SuspendLayout();
            m_statusbarLegacy.SuspendLayout();
            this.SuspendLayout();
            // FileMenu
            fileMenu.DropDownItems.AddRange(new ToolStripItem[] { exitTool });
            fileMenu.Name = "FileMenu";
            resources.ApplyResources(fileMenu, "FileMenu");
            // ExitTool
            resources.ApplyResources(exitTool, "ExitTool");
            exitTool.Name = "ExitTool";
            exitTool.Click += ExitToolClick;
            // StatusTool
            statusTool.Name = "StatusTool";
            resources.ApplyResources(statusTool, "StatusTool");
            statusTool.Spring = true;
            // ErrorTool
            resources.ApplyResources(m_errorsToolStripStatusLabel, "ErrorTool");
            m_errorsToolStripStatusLabel.Name = "ErrorTool";
            m_errorsToolStripStatusLabel.Click += ErrorsToolLabelClick;
            // _menuStrip
            m_menubarLegacy.Items.AddRange(new ToolStripItem[] { fileMenu });
            resources.ApplyResources(m_menubarLegacy, "_menuStrip");
            m_menubarLegacy.Name = "_menuStrip";
            // _statusStrip
            m_statusbarLegacy.Items.AddRange(new ToolStripItem[] { m_errorsToolStripStatusLabel, statusTool });
            resources.ApplyResources(m_statusbarLegacy, "_statusStrip");
            m_statusbarLegacy.Name = "_statusStrip";
            // ShellForm
            resources.ApplyResources(this, "$this");
            this.Controls.Add(m_statusbarLegacy);
            this.Controls.Add(m_menubarLegacy);
            KeyPreview = true;
            this.Name = "ShellForm";
            m_menubarLegacy.ResumeLayout(false);
            m_menubarLegacy.PerformLayout();
            m_statusbarLegacy.ResumeLayout(false);
            m_statusbarLegacy.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
        // Delegate: ReportError --------------------------------------------
        private delegate void ReportErrorHandler(string message, params object[] parameters);

        // Delegate: ReportProgress -----------------------------------------
        private delegate void ReportProgressHandler(int stepsCompleted, int stepsTotal);

        // Delegate: ReportStatus -------------------------------------------
        private delegate IDisposable ReportStatusHandler(string message, params object[] parameters);
        
        #region IShellForm Members
        /// <summary>
        /// The explicit IShellForm members below forward to the Form's own close, show, hide, size,
        /// location and window state members.
        /// </summary>
        void IShellForm.Close()
        {
            this.Close();
        }

        void IShellForm.Show()
        {
            // Calls the base Form.Show.
            base.Show();
        }

        void IShellForm.Hide()
        {
            this.Hide();
        }

        /// <summary>
        /// Reads and writes the Form's Size directly.
        /// </summary>
        System.Drawing.Size IShellForm.Size
        {
            get
            {
                return this.Size;
            }
            set
            {
                this.Size = value;
            }
        }

        System.Drawing.Point IShellForm.Location
        {
            get
            {
                return this.Location;
            }
            set
            {
                this.Location = value;
            }
        }

        /// <summary>
        /// Setting this maximizes, minimizes or restores the form through Form.WindowState.
        /// </summary>
        FormWindowState IShellForm.WindowState
        {
            get
            {
                return this.WindowState;
            }
            set
            {
                this.WindowState = value;
            }
        }

        #endregion
    }
}
