using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using MissingControls;
using Layouts;
using Infragistics.Shared;
using Infragistics.Win.UltraWinDock;
using Infragistics.Win.UltraWinTabbedMdi;
using Zallara.Windows.Shell.Utility;
using DockPropertyIds = Infragistics.Win.UltraWinDock.PropertyIds;

namespace Zallara.Windows.Shell
{
    /// <summary>
    /// Provides a collection of panels that provide a view within the shell.
    /// </summary>
    /// <remarks>
    /// The shell will use the underlying dock manager to arrange panels
    /// normally. However if an mdi manager exists and have the MDI layout be
    /// set then the shell with prefer to arrange the panels into mdi tabs.
    /// An instance of a <see cref="PanelCollection"/> is found on the <see cref="Shell.Panels"/>
    /// property.
    /// </remarks>
    public sealed class PanelCollection : IPanelCollection
    {
        private UltraDockManager _dockManager;
        private UltraTabbedMdiManager _mdiManager;
        private PluginCollection _plugins;

        /// <summary>
        /// List of all panels in the collective.
        /// </summary>
        private List<Panel> _panels = new List<Panel>();

        /// <summary>
        /// A flag that is cleared when the tab ids have changed and the tabs need to be refreshed.
        /// </summary>
        private bool _tabIdsCurrent;

        internal PanelCollection(UltraDockManager dockManager,
            UltraTabbedMdiManager mdiManager, PluginCollection plugins)
        {
            _dockManager = dockManager;
            _mdiManager = mdiManager;
            _plugins = plugins;

            // Structural changes to the control panes keep _panels in step with the dock manager.
            // Refresh then builds the initial wrappers for panes that already exist.
            _dockManager.ControlPanes.SubObjectPropChanged += ControlPanes_SubObjectPropChanged;
            Refresh();

            if (_mdiManager != null)
            {
                _mdiManager.InitializeTabGroup += _mdiManager_InitializeTabGroup;
            }
        }

        #region IPanelCollection Members

        /// <summary>
        /// Enumerates collection of panels.
        /// </summary>
        /// <returns>Returns an enumerator to iterate through the collection of panels.</returns>
        public IEnumerator<IPanel> GetEnumerator()
        {
            foreach (Panel panel in _panels)
            {
                yield return panel;
            }
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.
          GetEnumerator()
        {
            return _panels.GetEnumerator();
        }

        #endregion

        #region IPanelCollection Members

        /// <summary>
        /// Adds a control to the panel collection.
        /// </summary>
        /// <param name="control">Control to be added to the panel collection as a panel.</param>
        /// <returns>Return the <see cref="IPanel"/> object that was created to host the control.</returns>
        /// <remarks>
        /// If there is already a panel that contains the supplied control, then the existing panel
        /// is returned.
        /// </remarks>
        public IPanel Add(Control control)
        {
            IPanel panel = this.Get(control);
            if (panel == null)
            {
                // The control's type is traced before the pane is created, so a failure in
                // AddControlPane can be tied to the control that caused it.
                if (Tracing.TraceSwitch.TraceInfo)
                    Tracing.TraceCall(TraceLevel.Info, "control={0}", control.GetType().FullName);
                DockableControlPane dockPane = AddControlPane(control, null, null, null);

                // Need to determine if MDI or Traditional Docking window
                if (_mdiManager != null && _mdiManager.MdiParent.IsMdiContainer)
                {
                    this.AddMdiTab(dockPane);
                }
                else
                {   // Otherwise we add to a new floating dock area
                    DockAreaPane area = _dockManager.DockAreas.Add(DockedLocation.Floating);
                    area.Panes.Add(dockPane);
                }

                // The lookup is repeated because the wrapper only exists once the dock manager's
                // change events have run Refresh.
                panel = this.Get(control);
            }

            return panel;
        }

        /// <summary>
        /// Removes a control from the panel collection.
        /// </summary>
        /// <param name="control">Control to be removed from the panel collection (by removing the panel it is in).</param>
        /// <remarks>
        /// In the event that the control doesn't exist, then the request is essential ignored.
        /// <seealso cref="Close(Control)"/>
        /// </remarks>
        public void Remove(Control control)
        {
            Close(control);
        }

        /// <summary>
        /// Removes all the panels in the collection.
        /// </summary>
        public void Clear()
        {
            // Layout is suspended while panels are closed from last to first, so the host does not
            // relayout after each one.
            _dockManager.HostControl.SuspendLayout();
            for (int index = _dockManager.ControlPanes.Count - 1;
              index >= 0; index--)
            {
                Close(_dockManager.ControlPanes[index].Control);
            }
            _dockManager.HostControl.ResumeLayout();
        }

        /// <summary>
        /// Determines if the control exists as a panel in the panel collection.
        /// </summary>
        /// <param name="control">Control to be looked for in the panel collection.</param>
        /// <returns>Returns true if the supplied control exists in the panel collection.</returns>
        public bool Contains(Control control)
        {
            IPanel panel = this.Get(control);
            return panel != null;
        }

        /// <summary>
        /// Total number of panels in the collection.
        /// </summary>
        public int Count
        {
            get
            {
                return _panels.Count;
            }
        }

        /// <summary>
        /// An indexer to the panel in the collection with the specified index.
        /// </summary>
        public IPanel this[int index]
        {
            get
            {

                IPanel panel = null;
                // An index outside the range returns null instead of throwing.
                if (index >= 0 && index < _panels.Count)
                    return _panels[index];
                return panel;
            }
        }

        /// <summary>
        /// Gets the panel that hosts the specified control.
        /// </summary>
        /// <param name="control">The control that is being looked for in the panel collection.</param>
        /// <returns>Returns the panel that hosts the specified control, or null if not found.</returns>
        public IPanel Get(Control control)
        {
            Panel panel = null;
            // Lookup is by reference and returns the first match. Add keeps each control to a
            // single panel.
            foreach (Panel p in _panels)
            {
                if (p.Control == control)
                {
                    panel = p;
                    break;
                }
            }

            return panel;
        }

        /// <summary>
        /// Shows the specific control.
        /// </summary>
        /// <param name="control">The control to be showm.</param>
        /// <returns>The panel that hosts the control.</returns>
        /// <remarks>If the control doesn't exist in the collection then it will be added.</remarks>
        public IPanel Show(Control control)
        {
            IPanel panel = this.Get(control);

            if (panel == null)
            {
                panel = Add(control);
            }

            if (Tracing.TraceSwitch.TraceInfo)
                Tracing.TraceCall(TraceLevel.Info, "control={0}", panel.Control.GetType().FullName);
            panel.Show();
            return panel;
        }

        /// <summary>
        /// Hides a control if it exists in the collection.
        /// </summary>
        /// <param name="control">Control to be hidden.</param>
        /// <remarks>If the control doesn't exist in the collection, the request is essentially ignored.</remarks>
        public void Hide(Control control)
        {
            IPanel panel = this.Get(control);

            if (panel != null)
            {
                if (Tracing.TraceSwitch.TraceInfo)
                    Tracing.TraceCall(TraceLevel.Info, "control={0}", panel.Control.GetType().FullName);
                panel.Hide();
            }
        }

        /// <summary>
        /// Closes a control if it exists in the collection.
        /// </summary>
        /// <param name="control">Control to be closed.</param>
        /// <remarks>
        /// Control is removed from the collection, trapping the close request,
        /// preventing the shell from shutting down.
	    /// If the control doesn't exist in the collection, the request is
	    /// essentially ignored.
	    /// </remarks>
        public void Close(Control control)
        {
            IPanel panel = this.Get(control);

            if (panel != null)
            {
                if (Tracing.TraceSwitch.TraceInfo)
                    Tracing.TraceCall(TraceLevel.Info, "control={0}", panel.Control.GetType().FullName);
                panel.Close();
            }
        }
        #endregion

        #region Internal members

        /// <summary>
        /// Allow access to the layout of the shell.
        /// </summary>
        internal XmlElement Xml
        {
            get
            {
                return this.ParseXml();
            }
            set
            {
                this.ParseXmlElement(value);
            }
        }

        /// <summary>
        /// Regenerates the ids of the mdi tabs so that they reflect the current
        /// layout of the mdi tab groups.
        /// </summary>
        /// <remarks>The ids are only updated if something has changed.</remarks>
        internal void SyncTabGroups()
        {
            // False means a refresh is needed, and true means the ids are current.
            if (!_tabIdsCurrent)
            {
                if (_mdiManager != null)
                {
                    foreach (MdiTabGroup group in _mdiManager.TabGroups)
                    {
                        foreach (MdiTab tab in group.Tabs)
                        {
                            this.UpdateMdiTabOrder(tab);
                        }
                    }

                    // The flag is only set when an mdi manager exists. Without one, every call
                    // rechecks, but there is nothing to update.
                    _tabIdsCurrent = true;
                }
            }
        }

        #endregion

        #region Base class overrides

        /// <summary>
        /// Adds a panel to the collection.
        /// </summary>
        /// <param name="panel">Panel to be added to the collection.</param>
        private void Add(Panel panel)
        {
            if (Tracing.TraceSwitch.TraceVerbose)
                Tracing.TraceCall(TraceLevel.Verbose, "control={0}", panel.Control.GetType().FullName);
            _panels.Add(panel);
        }

        /// <summary>
        /// Adds panel at the specified index in the collection.
        /// </summary>
        /// <param name="index">Index of position at which a new panel is to be added to the collection.</param>
        /// <param name="panel">Panel to be added at the specified index in the collection.</param>
        private void Add(int index, Panel panel)
        {
            if (Tracing.TraceSwitch.TraceVerbose)
                Tracing.TraceCall(TraceLevel.Verbose, "control={0}", panel.Control.GetType().FullName);
            _panels.Insert(index, panel);
        }

        /// <summary>
        /// Removes the panel at the specified index in the collection.
        /// </summary>
        /// <param name="index">Index of the panel to be removed.</param>
        private void Remove(int index)
        {
            if (Tracing.TraceSwitch.TraceVerbose)
                Tracing.TraceCall(TraceLevel.Verbose, "control={0}", _panels[index].Control.GetType().FullName);
            _panels.RemoveAt(index);
        }
        #endregion

        #region XML Methods

        /// <summary>
        /// Replaces the current panels with the layout described by the xml.
        /// </summary>
        /// <param name="xml">The layout configuration of the panels.</param>
        private void ParseXmlElement(XmlElement xml)
        {
            // The current panels are cleared before the saved layout is applied, so restoring
            // replaces the arrangement instead of merging into it.
            Clear();
            this.ParseXml(xml, (DockableGroupPane)null);
        }

        /// <summary>
        /// Gets a panel icon
        /// </summary>
        /// <param name="icon">
        /// The XML-serializable isolated storage icon
        /// </param>
        private static Icon ParseIcon(string icon)
        {
            Icon panelIcon = null;
            if (!String.IsNullOrEmpty(icon))
            {
                try
                {
                    // Icons are stored as base64 text. Bad base64 or bad icon data is traced and
                    // ignored, and the panel is restored without an icon.
                    panelIcon = new Icon(new MemoryStream(Convert.FromBase64String(icon), false));
                }
                catch (FormatException ex)
                {
                    if (Tracing.TraceSwitch.TraceError)
                        Tracing.TraceCall(TraceLevel.Error, ex.Message);
                }
                catch (ArgumentException ex)
                {
                    if (Tracing.TraceSwitch.TraceError)
                        Tracing.TraceCall(TraceLevel.Error, ex.Message);
                }
            }
            return panelIcon;
        }

        /// <summary>
        /// Serializes a panel icon
        /// </summary>
        /// <param name="panelIcon">
        /// The panel icon to serialize
        /// </param>
        private static string FormatIcon(Icon panelIcon)
        {
            string icon = string.Empty;
            if (panelIcon != null)
            {
                try
                {
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        panelIcon.Save(memoryStream);
                        // GetBuffer returns the whole internal buffer, which can be longer than
                        // the bytes written. The base64 text may therefore end with unused bytes
                        // after the icon data.
                        icon = Convert.ToBase64String(memoryStream.GetBuffer());
                    }
                }
                catch (ExternalException ex)
                {
                    if (Tracing.TraceSwitch.TraceError)
                        Tracing.TraceCall(TraceLevel.Error, ex.Message);
                }
                catch (ArgumentException ex)
                {
                    if (Tracing.TraceSwitch.TraceError)
                        Tracing.TraceCall(TraceLevel.Error, ex.Message);
                }
            }
            return icon;
        }

        /// <summary>
        /// Adds the panels described by the xml to the dock manager, or to the
        /// mdi manager for panels filling the mdi area.
        /// </summary>
        /// <param name="xml">The layout configuration of the panels.</param>
        /// <param name="parentGroup">The dock group the panels are added to, or null
        /// for the top level.</param>
        private void ParseXml(XmlElement xml, DockableGroupPane parentGroup)
        {
            if (xml != null && xml.Name == "panels")
            {
                // A missing or unparsable layout attribute defaults to Tabbed. The layout sets the
                // style of the group that the child panes are added to.
                LayoutMode layout = (LayoutMode)Parse.ToEnum(
                    xml.GetAttribute("layout"), LayoutMode.Tabbed);
                if (parentGroup != null)
                {
                    switch (layout)
                    {
                        case LayoutMode.Vertical:
                            parentGroup.ChildPaneStyle = ChildPaneStyle.VerticalSplit;
                            break;
                        case LayoutMode.Horizontal:
                            parentGroup.ChildPaneStyle = ChildPaneStyle.HorizontalSplit;
                            break;
                        case LayoutMode.Tabbed:
                            parentGroup.ChildPaneStyle = ChildPaneStyle.TabGroup;
                            break;
                    }
                }
                foreach (XmlElement node in xml.SelectNodes("panel"))
                {
                    string path = node.GetAttribute("control");
                    string title = node.HasAttribute("title") ? node.GetAttribute("title") : null;
                    bool visible = Parse.ToBoolean(node.GetAttribute("visible"), true);
                    DockStyle dockStyle = (DockStyle)Parse.ToEnum(node.GetAttribute("dockstyle"), DockStyle.Fill);
                    Icon icon = ParseIcon(node.GetAttribute("icon"));

                    // Only a panel with an explicit dockstyle of Fill goes to the mdi area, and
                    // only when the mdi parent is a container. Without the attribute, the Fill
                    // default is handled as a dock pane.
                    if (node.HasAttribute("dockstyle") && dockStyle == DockStyle.Fill &&
                       _mdiManager != null && _mdiManager.MdiParent.IsMdiContainer)
                    {
                        // Fill panels nested inside a dock group are dropped while the mdi area is
                        // active.
                        if (parentGroup == null)
                        {
                            this.AddMdiTab(node, null, path, title, icon, visible);
                        }
                    }
                    else
                    {
                        int left = Parse.ToInt(node.GetAttribute("left"), 0);
                        int top = Parse.ToInt(node.GetAttribute("top"), 0);
                        // The width and height defaults of 100 only apply to floating panes that
                        // have no saved size.
                        int width = Parse.ToInt(node.GetAttribute("width"), 100);
                        int height = Parse.ToInt(node.GetAttribute("height"), 100);
                        int size = Parse.ToInt(node.GetAttribute("size"), 0);
                        bool unpinned = Parse.ToBoolean(node.GetAttribute("unpinned"), false);

                        this.AddPane(node, parentGroup, path, title, icon, size,
                          left, top, width, height, unpinned, visible, dockStyle);
                    }
                }
                if (parentGroup != null)
                {
                    if (layout == LayoutMode.Tabbed)
                    {
                        int selected = Parse.ToInt(xml.GetAttribute("selected"), 0);

                        // Only restore the selected tab if it is within range
                        if (selected >= 0 && selected < parentGroup.Panes.Count)
                        {
                            parentGroup.SelectedTabIndex = selected;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds a pane to the dock manager.
        /// </summary>
        /// <param name="xml">The xml configuration of the pane.</param>
        /// <param name="parentGroup">The parent dock group of the pane being added.</param>
        /// <param name="path">The path definition consisting of the
        /// file path and the control definition separated by ','.</param>
        /// <param name="title">Pane title</param>
        /// <param name="icon">Pane icon</param>
        /// <param name="size">Pane size.</param>
        /// <param name="left">Pane window left coordinate in screen coordinates.</param>
        /// <param name="top">Pane window top coordinate in screen coordinates.</param>
        /// <param name="width">Pane window width in screen coordinates.</param>
        /// <param name="height">Pane window height in screen coordinates.</param>
        /// <param name="unpinned">Whether or not the pane is pinned to the dock or unpinned.</param>
        /// <param name="visible">Whether or not the pane is visible or invisible.</param>
        /// <param name="style">The docking style of the pane.</param>
        private void AddPane(XmlElement xml, DockableGroupPane parentGroup, string path, string title,
            Icon icon, int size, int left, int top, int width, int height, bool unpinned, bool visible, DockStyle style)
        {
            // A panel with a control path is a leaf. A panel with an empty path is a group whose
            // child panels element is parsed recursively.
            if (path.Length > 0)
            {
                DockableControlPane pane = AddControlPane(path, xml, title, icon);

                if (parentGroup == null)
                {
                    switch (style)
                    {
                        case DockStyle.Left:
                            {
                                DockAreaPane area = _dockManager.DockAreas.Add(DockedLocation.DockedLeft);
                                // A left or right area takes its width from size, and a top or
                                // bottom area takes its height; the other dimension is left at 0
                                // for the dock manager to fill.
                                area.Size = new Size(size, 0);
                                pane.Size = new Size(size, size);
                                parentGroup = area;
                                break;
                            }
                        case DockStyle.Right:
                            {
                                DockAreaPane area = _dockManager.DockAreas.Add(DockedLocation.DockedRight);
                                area.Size = new Size(size, 0);
                                pane.Size = new Size(size, size);
                                parentGroup = area;
                                break;
                            }
                        case DockStyle.Top:
                            {
                                DockAreaPane area = _dockManager.DockAreas.Add(DockedLocation.DockedTop);
                                area.Size = new Size(0, size);
                                pane.Size = new Size(size, size);
                                parentGroup = area;
                                break;
                            }
                        case DockStyle.Bottom:
                            {
                                DockAreaPane area = _dockManager.DockAreas.Add(DockedLocation.DockedBottom);
                                area.Size = new Size(0, size);
                                pane.Size = new Size(size, size);
                                parentGroup = area;
                                break;
                            }
                        case DockStyle.None:
                            {
                                DockAreaPane area = _dockManager.DockAreas.Add(DockedLocation.Floating);
                                area.FloatingLocation = new Point(left, top);
                                area.Size = new Size(width, height);
                                pane.Size = new Size(width, height);
                                parentGroup = area;
                                break;
                            }
                        default:
                            {
                                // Any unrecognized dock style, including a Fill style handled
                                // here, gets a zero-size bottom area.
                                DockAreaPane area = _dockManager.DockAreas.Add(DockedLocation.DockedBottom);
                                area.Size = new Size(0, 0);
                                parentGroup = area;
                                break;
                            }
                    }
                }
                else
                {
                    switch (parentGroup.ChildPaneStyle)
                    {
                        case ChildPaneStyle.VerticalSplit:
                            // Inside a split, size is the pane's extent along the split direction:
                            // height for vertical splits and width for horizontal ones. Other
                            // styles keep the pane's size.
                            pane.Size = new Size(pane.Size.Width, size);
                            break;
                        case ChildPaneStyle.HorizontalSplit:
                            pane.Size = new Size(size, pane.Size.Height);
                            break;
                    }
                }

                parentGroup.Panes.Add(pane);
                if (visible)
                {
                    pane.Show(); // shows control in the plugin
                }
                // A pane has to be shown to be unpinned. A hidden, unpinned pane is shown,
                // unpinned and closed again, so it is restored unpinned but hidden.
                if (unpinned)
                {
                    if (!visible)
                    {
                        pane.Show();
                    }
                    pane.Unpin();
                    if (!visible)
                    {
                        pane.Close();
                    }
                }
            }
            else
            {
                if (parentGroup == null)
                {
                    switch (style)
                    {
                        case DockStyle.Left:
                            {
                                DockAreaPane area = _dockManager.DockAreas.Add(DockedLocation.DockedLeft);
                                area.Size = new Size(size, 0);
                                parentGroup = area;
                                break;
                            }
                        case DockStyle.Right:
                            {
                                DockAreaPane area = _dockManager.DockAreas.Add(DockedLocation.DockedRight);
                                area.Size = new Size(size, 0);
                                parentGroup = area;
                                break;
                            }
                        case DockStyle.Top:
                            {
                                DockAreaPane area = _dockManager.DockAreas.Add(DockedLocation.DockedTop);
                                area.Size = new Size(0, size);
                                parentGroup = area;
                                break;
                            }
                        case DockStyle.Bottom:
                            {
                                DockAreaPane area = _dockManager.DockAreas.Add(DockedLocation.DockedBottom);
                                area.Size = new Size(0, size);
                                parentGroup = area;
                                break;
                            }
                        case DockStyle.None:
                            {
                                DockAreaPane area = _dockManager.DockAreas.Add(DockedLocation.Floating);
                                area.FloatingLocation = new Point(left, top);
                                area.Size = new Size(width, height);
                                parentGroup = area;
                                break;
                            }
                        default:
                            {
                                DockAreaPane area = _dockManager.DockAreas.Add(DockedLocation.DockedBottom);
                                area.Size = new Size(0, 0);
                                parentGroup = area;
                                break;
                            }
                    }
                }
                else
                {
                    // A nested group gets its own group pane. It is added to the parent before the
                    // children are parsed, so its size along the split applies in the parent's
                    // layout.
                    DockableGroupPane newGroup = new DockableGroupPane();
                    parentGroup.Panes.Add(newGroup);

                    switch (parentGroup.ChildPaneStyle)
                    {
                        case ChildPaneStyle.VerticalSplit:
                            newGroup.Size = new Size(newGroup.Size.Width, size);
                            break;
                        case ChildPaneStyle.HorizontalSplit:
                            newGroup.Size = new Size(size, newGroup.Size.Height);
                            break;
                    }

                    parentGroup = newGroup;
                }
                // The group's child panels element may be absent. The recursive ParseXml then does
                // nothing, leaving an empty area or group.
                this.ParseXml(xml.SelectSingleNode("panels") as XmlElement, parentGroup);

                if (visible)
                {
                    parentGroup.Show(); // shows control in the plugin
                }
                if (unpinned)
                {
                    parentGroup.Unpin();
                }
            }
        }

        /// <summary>
        /// Adds an mdi tab to the mdi manager.
        /// </summary>
        /// <param name="xml">The xml configuration of the pane.</param>
        /// <param name="parentGroup">The parent dock group of the pane being added.</param>
        /// <param name="path">The path definition consisting of the
        /// file path and the control definition separated by ','.</param>
        /// <param name="title">Pane title</param>
        /// <param name="icon">The tab icon</param>
        /// <param name="visible">Whether or not the pane is visible or invisible.</param>
        /// <returns>Mdi tab group that represents the parent tab groups.</returns>
        private MdiTabGroup AddMdiTab(XmlElement xml, MdiTabGroup parentGroup, string path, string title,
            Icon icon, bool visible)
        {
            // An empty control path means this node is a nested group, and its inner panels are
            // restored as further mdi tab groups.
            if (path.Length > 0)
            {
                MdiTab tab = this.AddMdiTab(path, xml, title, icon);

                // Only a visible tab is shown and moved into a group. A hidden tab keeps the tab
                // the mdi manager gave it, and the group passed in is returned unchanged.
                if (visible)
                {
                    this.Show((tab.Form as MdiChildForm).Pane.Control);

                    if (parentGroup == null)
                    {
                        // The first visible tab starts a new group, and later tabs in a tabbed
                        // layout join it through the returned group.
                        parentGroup = tab.MoveToNewGroup();
                    }
                    else
                    {
                        tab.MoveToGroup(parentGroup);
                    }
                }
            }
            else
            {
                this.ParseXml(xml.SelectSingleNode("panels") as XmlElement);
            }

            return parentGroup;
        }

        /// <summary>
        /// Adds tab groups to the underlying MDI manager.
        /// </summary>
        /// <param name="xml">The Xml fragment to be parsed.</param>
        private void ParseXml(XmlElement xml)
        {
            if (_mdiManager != null && xml != null && xml.Name == "panels")
            {
                LayoutMode layout = (LayoutMode)Parse.ToEnum(
                  xml.GetAttribute("layout"), LayoutMode.Tabbed);
                
                // Orientation names the divider direction, so a horizontal layout maps to vertical
                // orientation and the reverse. Serialization writes the same mapping back.
                switch (layout)
                {
                    case LayoutMode.Horizontal:
                        _mdiManager.Orientation = Orientation.Vertical;
                        break;
                    case LayoutMode.Vertical:
                        _mdiManager.Orientation = Orientation.Horizontal;
                        break;
                }

                MdiTabGroup group = null;
                XmlNodeList nodes = xml.SelectNodes("panel");

                foreach (XmlElement node in nodes)
                {
                    string path = node.GetAttribute("control");
                    string title = node.HasAttribute("title") ? node.GetAttribute("title") : null;
                    Icon icon = ParseIcon(node.GetAttribute("icon"));
                    bool visible = Parse.ToBoolean(node.GetAttribute("visible"), true);
                    // In a tabbed layout, every tab joins the group started by the first visible
                    // tab. In a split layout, each panel starts its own group.
                    group = this.AddMdiTab(node, layout == LayoutMode.Tabbed ? group : null, path, title, icon, visible);
                }

                if (layout == LayoutMode.Tabbed)
                {
                    int selected = Parse.ToInt(xml.GetAttribute("selected"), 0);

                    // Only restore the selected tab if it is within range
                    if (group != null && selected >= 0 && selected < group.Tabs.Count)
                    {
                        group.SelectedTab = group.Tabs[selected];
                    }
                }
                else
                {
                    // Split layouts create one tab group per visible panel node, in document
                    // order; a hidden panel creates no group and is skipped, and sizes stop when the
                    // groups run out.
                    int groupIndex = 0;
                    for (int index = 0; index < nodes.Count && groupIndex < _mdiManager.TabGroups.Count; index++)
                    {
                        if (!Parse.ToBoolean((nodes[index] as XmlElement).GetAttribute("visible"), true))
                            continue;
                        // Only restore the size of the group
                        int size = Parse.ToInt(
                          (nodes[index] as XmlElement).GetAttribute("size"), 0);
                        _mdiManager.TabGroups[groupIndex++].Extent = size;
                    }
                }
            }
        }

        /// <summary>
        /// Adds a control to a dockable pane.
        /// </summary>
        /// <param name="path">The path to the control to be added to the dock. Must consist of
        /// the file path and control name as an assembly qualified name separated by ','.</param>
        /// <param name="xml">The layout xml definition of the control. This will determine the
        /// control's public class properties.</param>
        /// <param name="title">Pane title</param>
        /// <param name="icon">Pane icon</param>
        /// <returns>The dockable pane that contains the control.</returns>
        /// <remarks>
        /// The control is taken from the plug-ins or created from the <paramref name="path"/>;
        /// if neither is possible a missing control placeholder is used.
        /// </remarks>
        private DockableControlPane AddControlPane(string path, XmlElement xml, string title, Icon icon)
        {
            Control control = this.CreateControl(path, xml);

            return AddControlPane(control, xml, title, icon);
        }

        /// <summary>
        /// Adds a control to a dockable pane.
        /// </summary>
        /// <param name="control">The control that is being added to the collection.</param>
        /// <param name="xml">The layout xml definition of the control. This will determine the
        /// control's public class properties.</param>
        /// <param name="title">Pane title</param>
        /// <param name="icon">Pane icon</param>
        /// <returns>The dockable pane that contains the control.</returns>
        private static DockableControlPane AddControlPane(Control control, XmlElement xml, string title, Icon icon)
        {
            // The pane is closed before the control is attached, so nothing shows until the caller
            // places and shows it.
            DockableControlPane pane = new DockableControlPane();
            pane.Close();
            pane.Control = control;
            // A deep copy of the layout xml is kept on the pane. ParsePanelControlProperties later
            // uses it to decide which properties to save.
            pane.Tag = (xml == null) ? null : xml.CloneNode(true);

            control.Dock = DockStyle.Fill;

            Form form = control as Form;
            if (form != null)
            {
                // A Form can only be embedded as a child control once it is no longer top level.
                // The border is removed so it fills the pane like a plain control.
                form.FormBorderStyle = FormBorderStyle.None;
                form.TopLevel = false;
                form.Show();
            }

            IPanelControl iPanel = control as IPanelControl;
            if (iPanel != null)
            {
                pane.Text = iPanel.Title;
                pane.MdiChildIcon = iPanel.Icon;
                pane.Settings.Appearance.Image = (iPanel.Icon == null) ? null : iPanel.Icon.ToBitmap();
            }
            else if (form != null)
            {
                pane.Text = form.Text;
                pane.MdiChildIcon = form.Icon;
                pane.Settings.Appearance.Image = (form.Icon == null) ? null : form.Icon.ToBitmap();
            }
            else
            {
                if (title != null)
                {
                    pane.Text = title;
                }
                if (icon != null)
                {
                    pane.MdiChildIcon = icon;
                    pane.Settings.Appearance.Image = icon.ToBitmap();
                }
            }
            return pane;
        }

        /// <summary>
        /// Adds a control to a dockable pane in an mdi tab.
        /// </summary>
        /// <param name="path">The path to the control to be added to the dock. Must consist of
        /// the file path and control name as an assembly qualified name separated by ','.</param>
        /// <param name="xml">The layout xml definition of the control. This will determine the
        /// control's public class properties.</param>
        /// <param name="title">Pane title</param>
        /// <param name="icon">Pane icon</param>
        /// <returns>The mdi tab that contains the control.</returns>
        private MdiTab AddMdiTab(string path, XmlElement xml, string title, Icon icon)
        {
            DockableControlPane pane = this.AddControlPane(path, xml, title, icon);

            return AddMdiTab(pane);
        }

        /// <summary>
        /// Adds a dockable control pane to the mdi tab.
        /// </summary>
        /// <param name="pane">The panel that is being added.</param>
        /// <returns>The mdi tab that contains the control.</returns>
        private MdiTab AddMdiTab(DockableControlPane pane)
        {
            // The pane is registered, docked on the right, and only then turned into an mdi child.
            // TabFromForm needs the MdiChildForm that IsMdiChild creates around the control.
            _dockManager.ControlPanes.Add(pane);

            // The pane is placed in a dock area before it is made an mdi child.
            DockAreaPane area = _dockManager.DockAreas.Add(DockedLocation.DockedRight);
            area.Panes.Add(pane);
            pane.IsMdiChild = true;

            // The MdiChildForm hosting the control is the form the tab manager creates the tab for.
            return _mdiManager.TabFromForm(pane.Control.Parent.Parent as Form);
        }

        /// <summary>
        /// Parses the panals into an Xml structure.
        /// </summary>
        /// <returns>
        /// An element containing the Plug-in's collection
        /// of child panels & their layout.
        /// </returns>
        private XmlElement ParseXml()
        {
            XmlDocument xml = new XmlDocument();
            XmlElement output = xml.CreateElement("panels");
            xml.AppendChild(output);

            // Dock areas are written first and the mdi area last, as one dockstyle=Fill panel, so
            // restoring recreates the docked panes before the tabs.
            this.ParseXmlDockAreas(output);
            this.ParseXmlMdiTabs(output);

            return output;
        }

        /// <summary>
        /// Serializes the dock areas of the dock manager to XML.
        /// </summary>
        /// <param name="xml">Xml element that is populated with the parsing results.</param>
        private void ParseXmlDockAreas(XmlElement xml)
        {
            foreach (DockAreaPane area in _dockManager.DockAreas)
            {
                this.ParseXmlPane(xml, area);
            }
        }

        /// <summary>
        /// Recursive method to serialize a dockable pane to XML. Panes that are
        /// mdi children are left out.
        /// </summary>
        /// <param name="xml">The xml element that recieves the pane description.</param>
        /// <param name="pane">The pane to be described.</param>
        private void ParseXmlPane(XmlElement xml, DockablePaneBase pane)
        {
            DockableControlPane controlPane = pane as DockableControlPane;
            DockableGroupPane groupPane = pane as DockableGroupPane;

            // Mdi children are saved by ParseXmlMdiTabs. Skipping them here, and skipping groups that
            // only wrap one, keeps them from being saved twice.
            if (controlPane != null && controlPane.IsMdiChild)
            {
                return;
            }
            if (groupPane != null && groupPane.Panes.Count == 1 &&
                groupPane.Panes[0] is DockableControlPane &&
                (groupPane.Panes[0] as DockableControlPane).IsMdiChild)
            {
                return;
            }

            DockAreaPane area = pane as DockAreaPane;
            XmlElement panel = xml.OwnerDocument.CreateElement("panel");
            xml.AppendChild(panel);

            // Size within a split is written only when the parent has siblings. A docked area's
            // own size below overrides it.
            if (pane.Parent != null && pane.Parent.Panes.Count > 1)
            {
                switch (pane.Parent.ChildPaneStyle)
                {
                    case ChildPaneStyle.VerticalSplit:
                        panel.SetAttribute("size", pane.Size.Height.ToString(CultureInfo.InvariantCulture));
                        break;
                    case ChildPaneStyle.HorizontalSplit:
                        panel.SetAttribute("size", pane.Size.Width.ToString(CultureInfo.InvariantCulture));
                        break;
                }
            }

            if (area != null)
            {
                if (area.IsFillPane)
                {
                    panel.SetAttribute("dockstyle", DockStyle.Fill.ToString());
                }
                else
                {
                    switch (area.DockedLocation)
                    {
                        case DockedLocation.DockedLeft:
                            panel.SetAttribute("dockstyle", DockStyle.Left.ToString());
                            panel.SetAttribute("size", pane.Size.Width.ToString(CultureInfo.InvariantCulture));
                            break;
                        case DockedLocation.DockedRight:
                            panel.SetAttribute("dockstyle", DockStyle.Right.ToString());
                            panel.SetAttribute("size", pane.Size.Width.ToString(CultureInfo.InvariantCulture));
                            break;
                        case DockedLocation.DockedTop:
                            panel.SetAttribute("dockstyle", DockStyle.Top.ToString());
                            panel.SetAttribute("size", pane.Size.Height.ToString(CultureInfo.InvariantCulture));
                            break;
                        case DockedLocation.DockedBottom:
                            panel.SetAttribute("dockstyle", DockStyle.Bottom.ToString());
                            panel.SetAttribute("size", pane.Size.Height.ToString(CultureInfo.InvariantCulture));
                            break;
                        case DockedLocation.Floating:
                            panel.SetAttribute("dockstyle", DockStyle.None.ToString());
                            panel.SetAttribute("left", area.FloatingLocation.X.ToString(CultureInfo.InvariantCulture));
                            panel.SetAttribute("top", area.FloatingLocation.Y.ToString(CultureInfo.InvariantCulture));
                            panel.SetAttribute("width", area.Size.Width.ToString(CultureInfo.InvariantCulture));
                            panel.SetAttribute("height", area.Size.Height.ToString(CultureInfo.InvariantCulture));
                            break;
                    }
                }
            }

            // A group holding a single control pane is saved as that control. Restoring then
            // recreates it as a leaf in a new area rather than as a group.
            if (controlPane != null ||
                (groupPane.Panes.Count == 1 && groupPane.Panes[0] is DockableControlPane))
            {
                if (controlPane == null)
                {
                    controlPane = groupPane.Panes[0] as DockableControlPane;
                }

                panel.SetAttribute("control", FormatPath(controlPane.Control));
                this.ParsePanelControlProperties(controlPane.Control, controlPane.Tag as XmlElement, panel);
                // A closed pane is saved as visible=False. An open pane writes nothing, and
                // visible defaults to true on restore.
                if (controlPane.Closed)
                {
                    panel.SetAttribute("visible", bool.FalseString);
                }
                if (!(controlPane.Control is IPanelControl) &&
                  !(controlPane.Control is Form))
                {
                    if (controlPane.Text.Length > 0)
                    {
                        panel.SetAttribute("title", controlPane.Text);
                    }
                    if (controlPane.MdiChildIcon != null)
                    {
                        panel.SetAttribute("icon", FormatIcon(controlPane.MdiChildIcon));
                    }
                }

                IPanel item = this.Get(controlPane.Control);
                // The pinned state is read from the matching IPanel wrapper. A pane with no
                // wrapper is saved as pinned.
                if (item != null && !item.Pinned)
                {
                    panel.SetAttribute("unpinned", bool.TrueString);
                }
            }
            else
            {
                XmlElement panels = xml.OwnerDocument.CreateElement("panels");
                panel.AppendChild(panels);

                switch (groupPane.ChildPaneStyle)
                {
                    case ChildPaneStyle.VerticalSplit:
                        panels.SetAttribute("layout", LayoutMode.Vertical.ToString());
                        break;
                    case ChildPaneStyle.HorizontalSplit:
                        panels.SetAttribute("layout", LayoutMode.Horizontal.ToString());
                        break;
                    case ChildPaneStyle.TabGroup:
                        panels.SetAttribute("layout", LayoutMode.Tabbed.ToString());
                        panels.SetAttribute("selected", groupPane.SelectedTabIndex.ToString(CultureInfo.InvariantCulture));
                        break;
                }

                foreach (DockablePaneBase child in groupPane.Panes)
                {
                    this.ParseXmlPane(panels, child);
                }

                // Drop groups that only held mdi children
                if (!panels.HasChildNodes)
                {
                    xml.RemoveChild(panel);
                }
            }
        }

        /// <summary>
        /// Parses a mdi tab information that takes tabs in the mdi tab group that
        /// are already created and serializes them to XML.
        /// </summary>
        /// <param name="xml">Xml element that is populated with the parsing results.</param>
        private void ParseXmlMdiTabs(XmlElement xml)
        {
            // Mdi tabs are written only when at least one tab group exists, under a panel element
            // marked dockstyle=Fill, which is the marker ParseXml uses to route panels back to the
            // mdi manager.
            if (_mdiManager != null && _mdiManager.TabGroups.Count > 0)
            {
                XmlElement mdiPanel = xml.OwnerDocument.CreateElement("panel");
                xml.AppendChild(mdiPanel);
                mdiPanel.SetAttribute("dockstyle", DockStyle.Fill.ToString());
                this.ParseXml(mdiPanel, _mdiManager.TabGroups, _mdiManager.Orientation);
            }
        }

        /// <summary>
        /// Recursive method to parse the mdi tab groups collection.
        /// </summary>
        /// <param name="xml">The xml element that recieves the mdi
        /// tab descriptions.</param>
        /// <param name="groups">Mdi collection of tab group to be desribed in
        /// the <paramref name="xml"/> element.</param>
        /// <param name="orientation">The orientation of the group.</param>
        private void ParseXml(XmlElement xml, MdiTabGroupsCollection groups, Orientation orientation)
        {
            XmlElement xmlGroups = null;
            // A single group or tab writes its content straight into the parent element with no
            // panels wrapper. A wrapper and a panel per item are added only when there are two or
            // more.
            if (groups.Count > 1)
            {
                xmlGroups = xml.OwnerDocument.CreateElement("panels");
                xml.AppendChild(xmlGroups);
                switch (orientation)
                {
                    case Orientation.Horizontal:
                        xmlGroups.SetAttribute("layout", LayoutMode.Vertical.ToString());
                        break;
                    case Orientation.Vertical:
                        xmlGroups.SetAttribute("layout", LayoutMode.Horizontal.ToString());
                        break;
                }
            }

            foreach (MdiTabGroup group in groups)
            {
                if (groups.Count > 1)
                {
                    xml = xmlGroups.OwnerDocument.CreateElement("panel");
                    xmlGroups.AppendChild(xml);
                    // Each group's extent is saved as size, and restoring applies it as
                    // TabGroups[index].Extent.
                    xml.SetAttribute("size", group.Extent.ToString(CultureInfo.InvariantCulture));
                }

                if (group.HasTabs)
                {
                    this.ParseXml(xml, group.Tabs);
                }
                else if (group.HasTabGroups)
                {
                    this.ParseXml(xml, group.TabGroups, group.TabGroupOrientation);
                }
            }
        }

        /// <summary>
        /// Recursive method to parse the mdi tabs collection.
        /// </summary>
        /// <param name="xml">The xml element that recieves the mdi
        /// tab descriptions.</param>
        /// <param name="tabs">Mdi collection of tabs to be desribed in
        /// the <paramref name="xml"/> element.</param>
        private void ParseXml(XmlElement xml, MdiTabsCollection tabs)
        {
            XmlElement xmlTabs = null;
            if (tabs.Count > 1)
            {
                xmlTabs = xml.OwnerDocument.CreateElement("panels");
                xml.AppendChild(xmlTabs);

                xmlTabs.SetAttribute("layout", LayoutMode.Tabbed.ToString());
                // The selected index is read from the group's current selection through the first
                // tab, so it is saved as the tab's position within the group.
                xmlTabs.SetAttribute("selected", tabs[0].TabGroup.SelectedTab.Index.ToString(CultureInfo.InvariantCulture));
            }

            foreach (MdiTab mdiTab in tabs)
            {
                // Based on the fact that the MdiTabManager determines its
                // Tabs on the Forms within the MdiChildren collection of
                // the MDI parent.
                MdiChildForm mdiChild = mdiTab.Form as MdiChildForm;
                // Tabs whose form is not an MdiChildForm are not dock panes and are left out of
                // the saved layout.
                if (mdiChild != null)
                {
                    if (tabs.Count > 1)
                    {
                        xml = xmlTabs.OwnerDocument.CreateElement("panel");
                        xmlTabs.AppendChild(xml);
                    }

                    // Get the control and its host pane
                    DockableControlPane pane = mdiChild.Pane;

                    xml.SetAttribute("control", FormatPath(pane.Control));
                    if (!(pane.Control is IPanelControl) &&
                      !(pane.Control is Form))
                    {
                        if (pane.Text.Length > 0)
                        {
                            xml.SetAttribute("title", pane.Text);
                        }
                        if (pane.MdiChildIcon != null)
                        {
                            xml.SetAttribute("icon", FormatIcon(pane.MdiChildIcon));
                        }
                    }

                    this.ParsePanelControlProperties(pane.Control, pane.Tag as XmlElement, xml);
                }
            }
        }

        /// <summary>
        /// Attempts to find the control in the plugins or the exclusion list based on the path
        /// deifnition.  If not found, then a missing control is created.
        /// </summary>
        /// <param name="path">Path is formated with the assembly and file paths separated by ','.
        /// The <paramref name="path"/> can be in the format "filepath", or "filepath,control",
        /// where <b>file path</b> is the path of the assembly in isolated storage, <b>control</b>
        /// is the name of the control in the assembly. If only the file path is specified then
        /// the control is determined by the first control found in that assembly.
        /// </param>
        /// <param name="xml">The defobj or xml element to be used as the control's public
        /// class properties..</param>
        private Control CreateControl(string path, XmlElement xml)
        {
            Control control = null;

            string[] values = path.Split(',');
            // An empty assembly part skips both the plug-in lookup and construction, and falls
            // through to a MissingControlPanel.
            if (values[0].Length > 0)
            {
                foreach (IComponent component in _plugins.Components)
                {
                    Control tryControl = component as Control;
                    if (component != null)
                    {
                        // Only the first two comma-separated parts of the assembly-qualified name
                        // are compared: the type name and the assembly name. This matches the two
                        // parts FormatPath writes. Version and culture are ignored.
                        string[] tryValues = component.GetType().AssemblyQualifiedName.Split(',');
                        if (String.Equals(values[0], tryValues[0], StringComparison.OrdinalIgnoreCase))
                        {
                            if (values.Length == 1 ||
                                String.Compare(values[1], tryValues[1], StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // The type may be a sub-type of the required type, so the check is
                                // looser than you may think as it relies on casting the object.
                                control = tryControl;
                                break;
                            }
                        }
                    }
                }

                // A type listed in ExcludedPlugins is never constructed directly; the plug-in
                // collection is the only source for it. An exclusion entry with no second part, or a
                // path with none, excludes every match on the first part.
                if (control == null)
                {
                    bool notExcluded = true;
                    foreach (string tryValue in _plugins.ExcludedPlugins)
                    {
                        string[] tryValues = tryValue.Split(',');
                        if (tryValues[0].Length > 0 && String.Equals(tryValues[0], values[0], StringComparison.OrdinalIgnoreCase))
                        {
                            if (tryValues.Length == 1 || values.Length == 1 ||
                                String.Equals(tryValues[1], values[1], StringComparison.OrdinalIgnoreCase))
                            {
                                notExcluded = false;
                                break;
                            }
                        }
                    }
                    if (notExcluded)
                    {
                        // Any other type is constructed from its type info. A null result or a
                        // non-Control result ends as a MissingControlPanel below.
                        control = Construct.FromTypeInfo(path, false) as Control;
                    }
                }

                // Also consider the situation where the target 'control/form' follows
                // the 'IPanelControl' pattern in which case we embed the 'defobj' as the
                // layout
                IPanelControl ipanel = control as IPanelControl;
                if (ipanel != null)
                {
                    // IPanelControl implementations own their layout xml. Property elements are
                    // applied by reflection only for other controls.
                    ipanel.Layout = xml;
                }

                // If not able to support 'IPanelControl', then we manually load the xml fragments
                // as properties per se.
                else if (control != null)
                {
                    // Each property element is name="X" value="text". The text is converted
                    // through the enum parser or through a public static Parse(string) on the
                    // property type. If conversion fails, the raw string is kept and passed to
                    // SetValue, which traces the resulting ArgumentException.
                    foreach (XmlElement node in xml.SelectNodes("property"))
                    {
                        string name = node.GetAttribute("name");
                        object value = node.GetAttribute("value");

                        // Set the control's properties
                        PropertyInfo info = control.GetType().GetProperty(name);
                        if (info != null)
                        {
                            // Try to ensure that we have a value which matches the property type of
                            // the panel being configured.  This seems to be the most reliable way of
                            // determining whether or not a class supports a Parse() method.
                            if (info.PropertyType.IsEnum)
                            {
                                // Parse() of enums throw an exception if the enum string doesn't exist
                                try
                                {
                                    value = Enum.Parse(info.PropertyType, value as string);
                                }
                                catch (ArgumentException ex)
                                {
                                    if (Tracing.TraceSwitch.TraceError)
                                        Tracing.TraceCall(TraceLevel.Error, ex.Message);
                                }
                            }
                            else if (info.PropertyType != typeof(string))
                            {
                                MethodInfo parse = info.PropertyType.GetMethod(
                                    "Parse", BindingFlags.Public | BindingFlags.Static,
                                    null, new Type[] { typeof(string) }, null);
                                if (parse != null)
                                {
                                    // Parse() of other types can cause an overflow and/or format exception,
                                    // which Invoke wraps in a TargetInvocationException
                                    try
                                    {
                                        value = parse.Invoke(null, new object[] { value });
                                    }
                                    catch (TargetInvocationException ex) when (ex.InnerException is FormatException || ex.InnerException is OverflowException)
                                    {
                                        if (Tracing.TraceSwitch.TraceError)
                                            Tracing.TraceCall(TraceLevel.Error, ex.InnerException.Message);
                                    }
                                }
                            }
                            // SetValue() can also cause an exception is the class supports
                            // a set accessor yet does not implement it.
                            try
                            {
                                info.SetValue(control, value, null);
                            }
                            catch (ArgumentException ex)
                            {
                                if (Tracing.TraceSwitch.TraceError)
                                    Tracing.TraceCall(TraceLevel.Error, ex.Message);
                            }
                        }
                    }
                }
            }

            if (control == null)
            {
                // A placeholder keeps the saved path, so the pane survives a save and restore even
                // when its control cannot be created.
                control = new MissingControlPanel(path);
            }

            return control;
        }

        /// <summary>
        /// Attempts to produce a fully qualified path to the assembly containing the control.
        /// </summary>
        /// <param name="control">The control that hosts the fully qualified assembly name.  If
        /// the control is a <see cref="MissingControlPanel"/> control, then the path is determined by
        /// a private property.</param>
        /// <returns>The fully qualified assembly name for the specified control.</returns>
        private static string FormatPath(Control control)
        {
            string path;
            MissingControlPanel missing = control as MissingControlPanel;
            if (missing != null)
            {
                path = missing.MissingControlType;
            }
            else
            {
                path = String.Join(",", control.GetType().AssemblyQualifiedName.Split(',')
                  , 0, 2);
            }
            return path;
        }

        /// <summary>
        /// Parses the control's public class properties.
        /// </summary>
        /// <param name="control">Control to serialize the public properties from.</param>
        /// <param name="layout">Default xml document to serialize control.</param>
        /// <param name="xml">Xml element to append serialized control information to.</param>
        /// <remarks>The Xml element generated will look something
        /// like this when saved to a file.
        /// <code>
        ///<!--xml version="1.0" standalone="yes"?-->
        ///<panel control="0,*\9A2796E8994834467307081D0E50E52A.dll,Zallara.Sample.Docking.SimpleControl1">
        /// <property name="Text" value="SimpleControl 1" />
        /// <property name="DockArea" value="1" />
        /// <property name="DockOrder" value="1" />
        /// <property name="DockSize" value="0,0" />
        /// <property name="DockAutoHide" value="False" />
        /// <property name="DockState" value="Visible" />
        /// <property name="DockType" value="Dockable" />
        ///</panel>
        /// </code>
        /// This will determine the public properties for control. Also, in the
        /// case of a missing control the xml element generated will look something
        /// like this.
        /// <code>
        ///<!--xml version="1.1" standalone="yes"?-->
        ///<panel control="0,*\9A2796E8994834467307081D0E50E52A.dll,Zallara.Sample.Docking.SimpleControl1">
        ///</panel>
        /// </code>
        /// <seealso cref="CreateControl(string, XmlElement)"/>
        /// </remarks>
        private void ParsePanelControlProperties(Control control, XmlElement layout, XmlElement xml)
        {
            // Missing placeholders write no properties, so their saved element carries only the
            // control path.
            if (control != null && !(control is MissingControlPanel))
            {
                IPanelControl panel = control as IPanelControl;
                if (panel == null)
                {
                    // Save the control's properties
                    if (layout != null)
                    {
                        foreach (XmlElement node in layout.SelectNodes("property"))
                        {
                            string name = node.GetAttribute("name");
                            PropertyInfo info = control.GetType().GetProperty(name);

                            XmlElement property = xml.OwnerDocument.ImportNode(node, true) as XmlElement;
                            // The stored layout decides which properties are saved. Each value is
                            // re-read from the control, and an unknown property is written with an
                            // empty value, and so is a null value.
                            property.SetAttribute("value", (info == null) ? string.Empty : Convert.ToString(info.GetValue(control, null)));
                            xml.AppendChild(property);
                        }
                    }
                }
                else
                {
                    XmlElement node = panel.Layout;
                    if (node != null)
                    {
                        // The control's own layout element is flattened into the panel element.
                        // Its children and attributes move across, so attributes such as "control"
                        // may be overwritten by the layout's values.
                        node = xml.OwnerDocument.ImportNode(node, true) as XmlElement;
                        while (node.HasChildNodes)
                        {
                            // Removing the first child each time drains the node; a foreach over
                            // ChildNodes would be invalidated by the removal.
                            xml.AppendChild(node.RemoveChild(node.ChildNodes[0]));
                        }
                        while (node.HasAttributes)
                        {
                            xml.Attributes.Append(node.Attributes.RemoveAt(0));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Regenerates the id 'Tag' of the tabs in the tab's group based on the current tab ordering.
        /// </summary>
        /// <param name="tab">The tab that is being updated.</param>
        private void UpdateMdiTabOrder(MdiTab tab)
        {
            if (tab != null)
            {
                if (tab.TabGroup != null)
                {
                    // Build a composite element
                    StringBuilder order = new StringBuilder(GetTabGroupPath(tab.TabGroup) + ":");

                    foreach (MdiTab child in tab.TabGroup.Tabs)
                    {
                        // Only the guid after the last ':' is kept from an existing tag, so each
                        // tab keeps its identity while the prefix is rebuilt. A tab with no string
                        // tag gets a new guid.
                        string guid = child.Tag is string
                          ? (child.Tag as string).Substring((child.Tag as string).LastIndexOf(':') + 1)
                          : Guid.NewGuid().ToString();
                        // Each tab's tag is the group path, followed by the guids of the tabs
                        // before it, followed by its own guid. For example, with tabs A and B in
                        // group "g": A becomes "g:A" and B becomes "g:A:B". The tag therefore
                        // encodes the tab's position.
                        child.Tag = order.ToString() + guid;
                        order.Append(guid);
                        order.Append(':');
                    }
                }
                else
                {
                    // A tab with no group is given an empty id. This also makes a later Substring
                    // on its tag yield an empty guid.
                    tab.Tag = string.Empty;
                }
            }
        }

        /// <summary>
        /// Gets the tab id path of the tab.
        /// </summary>
        /// <param name="group">The tab for which the id path is required.</param>
        /// <returns>A string containing the tab id path.</returns>
        private string GetTabGroupPath(MdiTabGroup group)
        {
            // The path lists the tags of the sibling groups up to and including this one, joined
            // by '+'. For example, the second of groups g1 and g2 gives "g1+g2".
            MdiTabGroupsCollection groups = group.Parent == null ? group.Manager.TabGroups : group.Parent.TabGroups;

            StringBuilder path = new StringBuilder();
            foreach (MdiTabGroup test in groups)
            {
                path.Append(test.Tag as string);
                if (test == group)
                {
                    break;
                }
                path.Append('+');
            }

            // Nested groups prefix the parent's path and '/'. For example, a second child under
            // top-level group g1 gives "g1/c1+c2".
            if (group.Parent != null)
            {
                path.Insert(0, '/');
                path.Insert(0, GetTabGroupPath(group.Parent));
            }
            return path.ToString();
        }

        #endregion

        #region Base class overrides

        /// <summary>
        /// Updates a panels collection when one changes.
        /// </summary>
        private void Refresh()
        {
            int index = 0;
            foreach (DockableControlPane pane in _dockManager.ControlPanes)
            {
                // If the panel is missing from the end or out of order then
                // just add it back to the end
                if (index >= _panels.Count)
                {
                    Add(new Panel(pane));
                    // Else if there is still panels in the collection to match
                    // and a pane no longer matches the panel at the index,
                    // then find and move the panel up, or just insert it if it
                    // can't be found or already passed this index.
                }
                else if (_panels[index].ControlPane != pane)
                {
                    // The pane is searched for only after the current index. A wrapper for it that
                    // sits before the index has already been matched to an earlier pane, so a new
                    // wrapper is inserted instead.
                    bool found = false;
                    for (int j = index + 1; j < _panels.Count; j++)
                    {
                        Panel panel = _panels[j];
                        if (panel.ControlPane == pane)
                        {
                            // Moving the existing wrapper, rather than creating a new one, keeps
                            // any IPanel reference callers already hold pointing at the live pane.
                            _panels.Remove(panel);
                            _panels.Insert(index, panel);
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        this.Add(index, new Panel(pane));
                    }
                }

                index++;
            }

            // Panes removed from the dock manager leave their wrappers pushed past the matched
            // range, so trimming from the end drops exactly the stale ones. For example, with 3
            // panes and 5 wrappers, two removals from the tail are made.
            while (_panels.Count > _dockManager.ControlPanes.Count)
            {
                this.Remove(_panels.Count - 1);
            }
        }

        #endregion

        #region Event handlers

        /// <summary>
        /// Initializes a new tab group and marks the panel collection so layouts will be updated.
        /// </summary>
        /// <param name="sender">The object generating an event.</param>
        /// <param name="e">Event argument. Contains information about the tab group.</param>
        private void _mdiManager_InitializeTabGroup(object sender, MdiTabGroupEventArgs e)
        {
            // Each new tab group gets a unique id. GetTabGroupPath joins these ids into the path
            // stored on every tab. Clearing the flag makes the next SyncTabGroups rebuild the tab
            // ids.
            e.TabGroup.Tag = Guid.NewGuid().ToString();
            _tabIdsCurrent = false;
        }

        /// <summary>
        /// Determines if the layout of embedded controls has changed and if so refreshes
        /// the panels and marks the mdi tabs to be updated.
        /// </summary>
        /// <param name="info">Information regarding about the changes to a dock configuration.</param>
        private void ControlPanes_SubObjectPropChanged(PropChangeInfo info)
        {
            // Only changes to parentage and arrangement alter which panes exist or where they sit.
            // Other property changes are ignored so that Refresh does not run on every cosmetic
            // change.
            switch ((DockPropertyIds)info.PropId)
            {
                case DockPropertyIds.Parent:
                    {
                        Refresh();
                        break;
                    }
                case DockPropertyIds.ChildPaneStyle:
                case DockPropertyIds.Panes:
                case DockPropertyIds.Location:
                    {
                        Refresh();
                        // A change of split style, child panes or location can move tabs between
                        // groups, so the tab ids are marked stale as well.
                        _tabIdsCurrent = false;
                        break;
                    }
                default:
                    {
                        break;
                    }
            }
        }

        #endregion
    }
}
