/*
 * Declares the services the shell offers to plugins. These are the main window with its menubar,
 * tools, toolbars, panels, status bar and error reporting; a typed settings store whose values
 * carry a scope; the plugin container; and the panels that host plugin controls. Panels are
 * usually addressed through IPanelCollection by the control they host. A control that implements
 * IPanelControl supplies its own title, icon and saved layout for its panel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;

namespace Zallara.Windows.Shell
{
    /// <summary>
    /// The shell's main window as a service for plugins (implemented by <see cref="ShellForm"/>).
    /// </summary>
    public interface IShellForm
    {
        Form Form { get; }
        string Title { get; set; }
        IToolbar Menubar { get; }
        VisualStyle VisualStyle { get; set; }
        PanelSpeed PanelSpeed { get; set; }
        bool UseLargeMenubarToolImages { get; set; }
        bool UseLargeToolbarToolImages { get; set; }
        IShellToolCollection Tools { get; }
        IToolbarCollection Toolbars { get; }
        IPanelCollection Panels { get; }
        /// <summary>
        /// Closing uses CancelEventArgs, so a handler can set Cancel to stop the window from
        /// closing.
        /// </summary>
        event CancelEventHandler Closing;
        event EventHandler Closed;
        event EventHandler Showing;
        event EventHandler Shown;
        IToolbar Statusbar { get; }
        bool StatusbarVisible { get; set; }
        /// <summary>
        /// Status, Progress and Errors are read-only here; through this interface they are changed
        /// with ReportStatus, ReportProgress, ReportError and ClearErrors, and the ProgressChanged
        /// and ErrorOccurred events let listeners follow them.
        /// </summary>
        string Status { get; }
        int Progress { get; }
        IList<string> Errors { get; }
        void ClearErrors();
        void ReportError(string message, params object[] parameters);
        void ReportError(Exception exception);
        void ReportProgress(int stepsCompleted, int stepsTotal);
        /// <summary>
        /// Returns an IDisposable, so a caller can scope the status with a using block around the
        /// work it describes.
        /// </summary>
        IDisposable ReportStatus(string message, params object[] parameters);
        void ShowError(Exception exception);
        void ShowError(string message, params object[] parameters);
        void ShowInfo(string message, params object[] parameters);
        /// <summary>
        /// Returns the DialogResult of the button the user picks from the set named by buttons.
        /// </summary>
        DialogResult ShowQuery(MessageBoxButtons buttons, string message, params object[] parameters);
        event EventHandler ErrorOccurred;
        event EventHandler ProgressChanged;
        /// <summary>
        /// An IServiceContainer from System.ComponentModel.Design, so plugins can add services and
        /// look them up by type.
        /// </summary>
        IServiceContainer Services { get; }
        void Deregister(IComponent component);
        void Close();
        void Show();
        void Hide();
        Size Size { get; set; }
        Point Location { get; set; }
        FormWindowState WindowState { get; set; }
    }

    /// <summary>
    /// Typed access to the layered settings store (implemented by Services.ConfigurationService).
    /// </summary>
    public interface IConfigurationService
    {
        T GetValue<T>(string propertyName, T defaultValue);
        T GetValue<T>(object owner, string propertyName, T defaultValue);
        void SetValue<T>(string propertyName, T value);
        void SetValue<T>(object owner, string propertyName, T value);
        /// <summary>
        /// Each property name has a PropertyScope besides its value; CanSetValue and CanSetScope
        /// let a caller test a name before calling SetValue or SetScope on it.
        /// </summary>
        PropertyScope GetScope(string propertyName);
        void SetScope(string propertyName, PropertyScope scope);
        bool CanSetValue(string propertyName);
        bool CanSetScope(string propertyName);
        bool Save();
    }

    /// <summary>
    /// The shell's plugin container, also its component change service (implemented by <see cref="PluginCollection"/>).
    /// </summary>
    public interface IPluginCollection : IEnumerable<IComponent>, IComponentChangeService, IContainer
    {
        int Count { get; }
        IComponent this[string name] { get; }
        IComponent this[int index] { get; }
        IComponent Find(Type type);
        /// <summary>
        /// Plugins load either from an explicit list of names or from a file mask, and both forms
        /// take excluded names. FailedPlugins keys an Exception by string, and ExcludedPlugins
        /// lists the names that were left out.
        /// </summary>
        bool LoadPlugins(string[] plugins, params string[] excludedPlugins);
        bool LoadPlugins(string fileMask, params string[] excludedPlugins);
        IDictionary<string, Exception> FailedPlugins { get; }
        IList<string> ExcludedPlugins { get; }
    }

    /// <summary>
    /// A docked, floating or MDI-tabbed panel hosting a control (implemented by <see cref="Panel"/>).
    /// </summary>
    public interface IPanel
    {
        event EventHandler VisibleChanged;
        /// <summary>
        /// VisibleChanging uses CancelEventArgs, so a handler can veto a change in visibility.
        /// </summary>
        event CancelEventHandler VisibleChanging;
        bool AllowDockStyleBottom { get; set; }
        bool AllowDockStyleFill { get; set; }
        bool AllowDockStyleLeft { get; set; }
        bool AllowDockStyleNone { get; set; }
        bool AllowDockStyleRight { get; set; }
        bool AllowDockStyleTop { get; set; }
        Control Control { get; }
        /// <summary>
        /// DockStyle, Pinned, IsClosed and Visible are read-only here; a panel's placement and
        /// visibility change through Dock, Float, Pin, Unpin, Show, Hide and Close.
        /// </summary>
        DockStyle DockStyle { get; }
        Point FloatingLocation { get; set; }
        Size FloatingSize { get; set; }
        Icon Icon { get; set; }
        bool IsClosed { get; }
        bool Pinned { get; }
        int Size { get; set; }
        object Tag { get; set; }
        string Title { get; set; }
        bool TitleVisible { get; set; }
        bool Visible { get; }
        void Close();
        void Dock(DockStyle dockStyle);
        void Float();
        void Hide();
        void Pin();
        void Show();
        void Unpin();
    }

    /// <summary>
    /// The shell's panels (implemented by <see cref="PanelCollection"/>).
    /// </summary>
    public interface IPanelCollection : IEnumerable<IPanel>
    {
        IPanel Add(Control control);
        void Remove(Control control);
        void Clear();
        bool Contains(Control control);
        int Count { get; }
        IPanel this[int index] { get; }
        IPanel Get(Control control);
        IPanel Show(Control control);
        void Hide(Control control);
        void Close(Control control);
    }

    /// <summary>
    /// Implemented by a plugin control that supplies its own panel title, icon and saved layout.
    /// </summary>
    public interface IPanelControl
    {
        string Title { get; }
        Icon Icon { get; }
        XmlElement Layout { get; set; }
        /// <summary>
        /// Layout is read and written as an XmlElement, so the control's layout can be stored with
        /// the shell's XML; DisposeOnClose lets the control state whether closing its panel
        /// disposes it.
        /// </summary>
        bool DisposeOnClose { get; }
    }
}
