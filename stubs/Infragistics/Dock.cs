// Stand-in for the Infragistics UltraWinDock API: UltraDockManager with dock areas, group panes
// and control panes. Docked areas are Panels at the host form's edges (resizable, split or tabbed
// inside), floating areas are small tool windows, unpinned panes become buttons on an edge strip
// that slide their pane out on click, closed panes are hidden, and MDI panes live in an
// MdiChildForm. Written from the Zallara shell's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Infragistics.Shared;
using Infragistics.Win;

namespace Infragistics.Win.UltraWinDock
{
    public enum DockedLocation { DockedTop, DockedBottom, DockedLeft, DockedRight, Floating }
    public enum DockedState { Docked, Floating }
    public enum DockedSide { Top, Bottom, Left, Right }
    public enum ChildPaneStyle { VerticalSplit, HorizontalSplit, TabGroup }
    public enum DockAreaLayoutStyle { Docking, FillContainer }
    public enum CloseButtonBehavior { Default, HideActiveTab }
    [Flags] public enum DragWindowStyle { Default = 0, ControlCell = 4, Transparent = 8 }
    public enum AnimationSpeed { Slow, Fast, Faster }
    public enum WindowStyle { Default, Office2003, Office2007 }
    public enum PaneDoubleClickAction { Default, None }

    public enum PropertyIds { IsMdiChild, Pinned, DockedState, Parent, ChildPaneStyle, Panes, Location, Text, Size, Control }

    /// <summary>Built-in strings of the dock manager (context menu and button tool tips).</summary>
    public static class Resources
    {
        private static readonly ResourceCustomizer customizer = new ResourceCustomizer();

        public static ResourceCustomizer Customizer { get { return customizer; } }
    }

    public class GroupSettings
    {
        public CloseButtonBehavior CloseButtonBehavior { get; set; }
    }

    public class PaneSettings
    {
        public PaneSettings()
        {
            Appearance = new Appearance();
        }

        /// <summary>
        /// Of these settings, only AllowFloating and ShowCaption change what the stub does, through
        /// the caption, its menu and double-click. The library lets the user drag panes to dock or
        /// tab them as these flags allow; the stub has no dragging. DoubleClickAction here is not
        /// read; only the manager's DefaultPaneSettings value is. Appearance is not applied.
        /// </summary>
        public DefaultableBoolean AllowDockAsTab { get; set; }
        public DefaultableBoolean AllowDockBottom { get; set; }
        public DefaultableBoolean AllowDockLeft { get; set; }
        public DefaultableBoolean AllowDockRight { get; set; }
        public DefaultableBoolean AllowDockTop { get; set; }
        public DefaultableBoolean AllowFloating { get; set; }
        public DefaultableBoolean AllowDragging { get; set; }
        public DefaultableBoolean CanDisplayAsMdiChild { get; set; }
        public DefaultableBoolean ShowCaption { get; set; }
        public PaneDoubleClickAction DoubleClickAction { get; set; }
        public Appearance Appearance { get; set; }
    }

    /// <summary>Settings of a pane resolved through its groups and the manager (never Default).</summary>
    public class PaneSettingsResolved
    {
        private readonly DockablePaneBase pane;

        internal PaneSettingsResolved(DockablePaneBase pane)
        {
            this.pane = pane;
        }

        private DefaultableBoolean Resolve(Func<PaneSettings, DefaultableBoolean> get)
        {
            DefaultableBoolean value = get(pane.Settings);
            for (DockableGroupPane group = pane.Parent; value == DefaultableBoolean.Default && group != null; group = group.Parent)
                value = get(group.DefaultPaneSettings);
            if (value == DefaultableBoolean.Default && pane.Manager != null)
                value = get(pane.Manager.DefaultPaneSettings);
            return value == DefaultableBoolean.False ? DefaultableBoolean.False : DefaultableBoolean.True;
        }

        public DefaultableBoolean AllowDockAsTab { get { return Resolve(s => s.AllowDockAsTab); } }
        public DefaultableBoolean AllowDockBottom { get { return Resolve(s => s.AllowDockBottom); } }
        public DefaultableBoolean AllowDockLeft { get { return Resolve(s => s.AllowDockLeft); } }
        public DefaultableBoolean AllowDockRight { get { return Resolve(s => s.AllowDockRight); } }
        public DefaultableBoolean AllowDockTop { get { return Resolve(s => s.AllowDockTop); } }
        public DefaultableBoolean AllowFloating { get { return Resolve(s => s.AllowFloating); } }
        public DefaultableBoolean ShowCaption { get { return Resolve(s => s.ShowCaption); } }
    }

    /// <summary>A pane: a control pane, a group of panes, or a dock area (the root group).</summary>
    public abstract class DockablePaneBase : KeyedSubObjectBase, IDisposable
    {
        private Size size = new Size(200, 200);
        private string text = string.Empty;
        internal DockableGroupPane parent;
        internal Control view;

        protected DockablePaneBase() : base(string.Empty)
        {
            Settings = new PaneSettings();
            SettingsResolved = new PaneSettingsResolved(this);
        }

        public PaneSettings Settings { get; private set; }
        public PaneSettingsResolved SettingsResolved { get; private set; }
        public DockableGroupPane Parent { get { return parent is DockAreaPane ? null : parent; } }
        public virtual UltraDockManager Manager { get { return parent == null ? null : parent.Manager; } }

        public DockAreaPane DockAreaPane
        {
            get
            {
                DockablePaneBase pane = this;
                while (pane.parent != null)
                    pane = pane.parent;
                return pane as DockAreaPane;
            }
        }

        public virtual string Text
        {
            get { return text; }
            set { text = value ?? string.Empty; OnChanged(PropertyIds.Text, false); }
        }

        /// <summary>
        /// The stub has no TextTab property, so this is always Text. In the library a TextTab that
        /// is set takes precedence over Text for the tab caption.
        /// </summary>
        public string TextTabResolved { get { return Text; } }

        public virtual Size Size
        {
            get { return view != null && view.Visible && view.Parent != null ? view.Size : size; }
            set { size = value; OnChanged(PropertyIds.Size, true); }
        }

        internal Size StoredSize { get { return size; } }

        public Size ActualSize { get { return view != null && view.Parent != null ? view.Size : size; } }

        internal void SaveSize()
        {
            if (view != null && view.Visible && view.Parent != null && view.Width > 0 && view.Height > 0)
                size = view.Size;
        }

        public DockedState DockedState
        {
            get
            {
                DockAreaPane area = DockAreaPane;
                return area != null && area.DockedLocation == DockedLocation.Floating ? DockedState.Floating : DockedState.Docked;
            }
        }

        internal IEnumerable<DockableControlPane> ControlPanes
        {
            get
            {
                DockableControlPane self = this as DockableControlPane;
                if (self != null)
                    return new[] { self };
                return ((DockableGroupPane)this).Panes.SelectMany(p => p.ControlPanes);
            }
        }

        public virtual bool Closed
        {
            get { return ControlPanes.All(p => p.Closed); }
        }

        public virtual bool Pinned
        {
            get { return ControlPanes.Any(p => p.Pinned) || !ControlPanes.Any(); }
        }

        public bool IsVisible { get { return !Closed && DockAreaPane != null; } }
        public bool IsInView { get { return view != null && view.Visible && view.Parent != null; } }

        public bool IsSelectedTab
        {
            get { return parent == null || parent.ChildPaneStyle != ChildPaneStyle.TabGroup || parent.SelectedTabIndex == parent.Panes.IndexOf(this); }
            set
            {
                if (value && parent != null)
                    parent.SelectedTabIndex = parent.Panes.IndexOf(this);
            }
        }

        public virtual void Show()
        {
            foreach (DockableControlPane pane in ControlPanes.ToArray())
                pane.Show();
        }

        public virtual void Close()
        {
            foreach (DockableControlPane pane in ControlPanes.ToArray())
                pane.Close();
        }

        public virtual void Pin()
        {
            foreach (DockableControlPane pane in ControlPanes.ToArray())
                pane.Pin();
        }

        public virtual void Unpin()
        {
            foreach (DockableControlPane pane in ControlPanes.ToArray())
                pane.Unpin();
        }

        /// <summary>Docks the pane in a new dock area at the side of the host.</summary>
        public void Dock(DockedSide side)
        {
            DockedLocation location = side == DockedSide.Top ? DockedLocation.DockedTop : side == DockedSide.Bottom
                ? DockedLocation.DockedBottom : side == DockedSide.Left ? DockedLocation.DockedLeft : DockedLocation.DockedRight;
            MoveToNewArea(location);
        }

        /// <summary>Docks a floating pane back at its last docked side.</summary>
        public void Dock(bool maintainPreviousState)
        {
            // maintainPreviousState is ignored. The pane always goes into a new area at LastDocked
            // (left if it was never docked), keeping its current size. The library uses the flag
            // to decide whether to return the pane to its previous docked place.
            if (DockedState == DockedState.Docked && DockAreaPane != null)
                return;
            MoveToNewArea(LastDocked);
        }

        /// <summary>Moves the pane into a new floating window.</summary>
        public void Float(bool maintainPreviousState)
        {
            // maintainPreviousState is ignored. MoveToNewArea always opens a new window a third of
            // the way into the host, at least 150 by 150 pixels. The library uses the flag to
            // restore the pane's previous floating place.
            if (DockedState == DockedState.Floating)
                return;
            MoveToNewArea(DockedLocation.Floating);
        }

        internal DockedLocation LastDocked = DockedLocation.DockedLeft;

        private void MoveToNewArea(DockedLocation location)
        {
            UltraDockManager manager = Manager;
            if (manager == null)
                return;
            DockAreaPane old = DockAreaPane;
            if (old != null && old.DockedLocation != DockedLocation.Floating)
                LastDocked = old.DockedLocation;
            Size current = ActualSize;
            manager.BeginUpdate();
            DockAreaPane area = manager.DockAreas.Add(location);
            if (location == DockedLocation.Floating)
            {
                area.Size = new Size(Math.Max(current.Width, 150), Math.Max(current.Height, 150));
                Control host = manager.HostControl;
                if (host != null)
                    area.FloatingLocation = host.PointToScreen(new Point(host.Width / 3, host.Height / 3));
            }
            else
                area.Size = current;
            area.Panes.Add(this);
            manager.EndUpdate();
            OnChanged(PropertyIds.DockedState, false);
        }

        internal void OnChanged(PropertyIds id, bool layout)
        {
            NotifyPropChange(id);
            UltraDockManager manager = Manager;
            if (manager != null)
            {
                if (id == PropertyIds.Parent || id == PropertyIds.Panes || id == PropertyIds.ChildPaneStyle || id == PropertyIds.Location)
                    manager.ControlPanes.Raise(id);
                if (layout)
                    manager.InvalidateLayout();
                else
                    manager.RefreshCaptions();
            }
        }

        public virtual void Dispose()
        {
            if (parent != null)
                parent.Panes.Remove(this);
        }
    }

    /// <summary>A pane that shows one control.</summary>
    public class DockableControlPane : DockablePaneBase
    {
        private Control control;
        private bool closed, pinned = true, isMdiChild;
        private Icon mdiChildIcon;
        private UltraDockManager attached;
        internal PaneFrame frame;
        internal MdiChildForm mdiForm;

        public DockableControlPane()
        {
            frame = new PaneFrame(this);
            view = frame;
        }

        public override UltraDockManager Manager { get { return base.Manager ?? attached; } }

        public Control Control
        {
            get { return control; }
            set
            {
                if (control != null && control.Parent == frame)
                    frame.Controls.Remove(control);
                control = value;
                if (control != null)
                {
                    // A form can only be hosted as a child once it is no longer top level.
                    if (control is Form)
                        ((Form)control).TopLevel = false;
                    frame.Controls.Add(control);
                    frame.Controls.SetChildIndex(control, 0);
                }
                OnChanged(PropertyIds.Control, false);
            }
        }

        public override string Text
        {
            get { return base.Text.Length == 0 && control != null ? control.Text : base.Text; }
            set
            {
                base.Text = value;
                if (mdiForm != null)
                    mdiForm.Text = Text;
            }
        }

        public Icon MdiChildIcon
        {
            get { return mdiChildIcon; }
            set { mdiChildIcon = value; if (mdiForm != null && value != null) mdiForm.Icon = value; }
        }

        public override bool Closed { get { return closed; } }
        public override bool Pinned { get { return pinned; } }

        /// <summary>Shows the pane as an MDI child (in an MdiChildForm) instead of in its dock area.</summary>
        public bool IsMdiChild
        {
            get { return isMdiChild; }
            set
            {
                if (isMdiChild == value)
                    return;
                isMdiChild = value;
                if (value)
                {
                    attached = Manager;
                    Form host = attached == null ? null : attached.HostControl as Form;
                    mdiForm = new MdiChildForm(this);
                    mdiForm.Text = Text;
                    if (mdiChildIcon != null)
                        mdiForm.Icon = mdiChildIcon;
                    frame.Parent = null;
                    frame.Dock = DockStyle.Fill;
                    mdiForm.Controls.Add(frame);
                    frame.ShowCaption = false;
                    if (host != null && host.IsMdiContainer)
                        mdiForm.MdiParent = host;
                    if (!closed)
                        mdiForm.Show();
                }
                else
                {
                    MdiChildForm old = mdiForm;
                    mdiForm = null;
                    if (old != null && !old.IsDisposed)
                    {
                        old.Controls.Remove(frame);
                        old.Dispose();
                    }
                }
                OnChanged(PropertyIds.IsMdiChild, true);
            }
        }

        public override void Show()
        {
            if (!closed)
                return;
            closed = false;
            if (mdiForm != null && !mdiForm.IsDisposed)
                mdiForm.Show();
            OnChanged(PropertyIds.DockedState, true);
        }

        public override void Close()
        {
            if (closed)
                return;
            closed = true;
            if (mdiForm != null && !mdiForm.IsDisposed)
                mdiForm.Hide();
            OnChanged(PropertyIds.DockedState, true);
        }

        public override void Pin()
        {
            if (pinned)
                return;
            pinned = true;
            OnChanged(PropertyIds.Pinned, true);
        }

        public override void Unpin()
        {
            if (!pinned || (DockedState == DockedState.Floating && DockAreaPane != null))
                return;
            pinned = false;
            OnChanged(PropertyIds.Pinned, true);
        }

        public override void Dispose()
        {
            UltraDockManager manager = Manager;
            base.Dispose();
            if (manager != null)
                manager.ControlPanes.Remove(this);
            if (mdiForm != null && !mdiForm.IsDisposed)
                mdiForm.Dispose();
            mdiForm = null;
            if (!frame.IsDisposed)
                frame.Dispose();
        }
    }

    /// <summary>A group of panes shown split or as tabs.</summary>
    public class DockableGroupPane : DockablePaneBase
    {
        private ChildPaneStyle childPaneStyle = ChildPaneStyle.TabGroup;
        private int selectedTabIndex;

        public DockableGroupPane()
        {
            Panes = new DockablePanesCollection(this);
            DefaultPaneSettings = new PaneSettings();
        }

        public DockablePanesCollection Panes { get; private set; }
        public PaneSettings DefaultPaneSettings { get; private set; }

        public ChildPaneStyle ChildPaneStyle
        {
            get { return childPaneStyle; }
            set { childPaneStyle = value; OnChanged(PropertyIds.ChildPaneStyle, true); }
        }

        public int SelectedTabIndex
        {
            get { return selectedTabIndex; }
            set { selectedTabIndex = value; UltraDockManager m = Manager; if (m != null) m.InvalidateLayout(); }
        }

        internal void SelectedTabIndexSilent(int index)
        {
            selectedTabIndex = index;
        }
    }

    /// <summary>The root group of a dock area: docked at an edge of the host or floating.</summary>
    public class DockAreaPane : DockableGroupPane
    {
        private Point floatingLocation;
        internal UltraDockManager manager;

        internal DockAreaPane(UltraDockManager manager, DockedLocation location)
        {
            this.manager = manager;
            DockedLocation = location;
        }

        public override UltraDockManager Manager { get { return manager; } }
        public DockedLocation DockedLocation { get; private set; }

        public Point FloatingLocation
        {
            get { return view is Form && view.Visible ? view.Location : floatingLocation; }
            set { floatingLocation = value; if (view is Form) view.Location = value; }
        }

        /// <summary>The area that fills the rest of the host when the layout style is FillContainer.</summary>
        public bool IsFillPane
        {
            get { return manager != null && manager.FillArea == this; }
        }
    }

    public class DockablePanesCollection : IEnumerable<DockablePaneBase>
    {
        private readonly List<DockablePaneBase> panes = new List<DockablePaneBase>();
        private readonly DockableGroupPane owner;

        internal DockablePanesCollection(DockableGroupPane owner)
        {
            this.owner = owner;
        }

        public int Count { get { return panes.Count; } }
        public DockablePaneBase this[int index] { get { return panes[index]; } }

        internal int IndexOf(DockablePaneBase pane)
        {
            return panes.IndexOf(pane);
        }

        /// <summary>Adds (moves) a pane into this group; control panes join the manager's ControlPanes.</summary>
        public void Add(DockablePaneBase pane)
        {
            if (pane.parent != null)
                pane.parent.Panes.Remove(pane);
            panes.Add(pane);
            pane.parent = owner;
            UltraDockManager manager = owner.Manager;
            if (manager != null)
                foreach (DockableControlPane controlPane in pane.ControlPanes)
                    manager.ControlPanes.Add(controlPane);
            pane.OnChanged(PropertyIds.Parent, true);
            owner.OnChanged(PropertyIds.Panes, true);
        }

        /// <summary>Removes a pane; a group or area left empty is removed too.</summary>
        internal void Remove(DockablePaneBase pane)
        {
            UltraDockManager manager = owner.Manager;
            if (!panes.Remove(pane))
                return;
            pane.parent = null;
            if (pane.view != null && !(pane is DockableControlPane && ((DockableControlPane)pane).IsMdiChild))
                pane.view.Parent = null;
            if (manager != null)
                manager.ControlPanes.Raise(PropertyIds.Parent);
            if (panes.Count == 0)
            {
                if (owner is DockAreaPane && manager != null)
                    manager.DockAreas.Remove((DockAreaPane)owner);
                else if (owner.parent != null)
                    owner.parent.Panes.Remove(owner);
            }
            if (manager != null)
            {
                manager.ControlPanes.Raise(PropertyIds.Panes);
                manager.InvalidateLayout();
            }
        }

        public IEnumerator<DockablePaneBase> GetEnumerator()
        {
            return panes.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return panes.GetEnumerator();
        }
    }

    public class DockAreasCollection : IEnumerable<DockAreaPane>
    {
        private readonly List<DockAreaPane> areas = new List<DockAreaPane>();
        private readonly UltraDockManager manager;

        internal DockAreasCollection(UltraDockManager manager)
        {
            this.manager = manager;
        }

        public DockAreaPane Add(DockedLocation location)
        {
            DockAreaPane area = new DockAreaPane(manager, location);
            areas.Add(area);
            manager.InvalidateLayout();
            return area;
        }

        internal void Remove(DockAreaPane area)
        {
            if (!areas.Remove(area))
                return;
            manager.DisposeAreaView(area);
            area.manager = null;
            manager.ControlPanes.Raise(PropertyIds.Location);
            manager.InvalidateLayout();
        }

        public IEnumerator<DockAreaPane> GetEnumerator()
        {
            return areas.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return areas.GetEnumerator();
        }
    }

    /// <summary>Every control pane of the manager; raises SubObjectPropChanged on structural changes.</summary>
    public class ControlPanesCollection : SubObjectBase, IEnumerable<DockableControlPane>
    {
        private readonly List<DockableControlPane> panes = new List<DockableControlPane>();

        public int Count { get { return panes.Count; } }
        public DockableControlPane this[int index] { get { return panes[index]; } }

        public void Add(DockableControlPane pane)
        {
            if (panes.Contains(pane))
                return;
            panes.Add(pane);
            Raise(PropertyIds.Parent);
        }

        internal void Remove(DockableControlPane pane)
        {
            if (panes.Remove(pane))
                Raise(PropertyIds.Parent);
        }

        internal void Raise(PropertyIds id)
        {
            NotifyPropChange(id);
        }

        public IEnumerator<DockableControlPane> GetEnumerator()
        {
            return panes.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>The form that shows a control pane as an MDI child.</summary>
    public class MdiChildForm : Form
    {
        internal MdiChildForm(DockableControlPane pane)
        {
            Pane = pane;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
        }

        public DockableControlPane Pane { get; private set; }
    }

    /// <summary>Holder of a control pane: a caption (title, pin and close buttons, context menu) over the control.</summary>
    internal sealed class PaneFrame : System.Windows.Forms.Panel
    {
        private readonly DockableControlPane pane;
        private readonly System.Windows.Forms.Panel caption = new System.Windows.Forms.Panel();
        private readonly System.Windows.Forms.Label title = new System.Windows.Forms.Label();
        private readonly Button closeButton = new Button(), pinButton = new Button();
        private readonly ToolTip toolTip = new ToolTip();
        private bool showCaption = true;

        internal PaneFrame(DockableControlPane pane)
        {
            this.pane = pane;
            Dock = DockStyle.Fill;
            caption.Dock = DockStyle.Top;
            caption.Height = 20;
            caption.BackColor = SystemColors.ActiveCaption;
            title.Dock = DockStyle.Fill;
            title.ForeColor = SystemColors.ActiveCaptionText;
            title.TextAlign = ContentAlignment.MiddleLeft;
            title.AutoEllipsis = true;
            foreach (Button button in new[] { closeButton, pinButton })
            {
                button.Dock = DockStyle.Right;
                button.Width = 20;
                button.FlatStyle = FlatStyle.Flat;
                button.FlatAppearance.BorderSize = 0;
                button.TabStop = false;
                button.ForeColor = SystemColors.ActiveCaptionText;
                button.BackColor = SystemColors.ActiveCaption;
            }
            closeButton.Text = "\u00d7";
            closeButton.Click += delegate { pane.Close(); };
            pinButton.Click += delegate { if (pane.Pinned) pane.Unpin(); else pane.Pin(); };
            caption.Controls.Add(title);
            caption.Controls.Add(pinButton);
            caption.Controls.Add(closeButton);
            Controls.Add(caption);
            title.MouseUp += CaptionMouseUp;
            title.DoubleClick += delegate
            {
                UltraDockManager manager = pane.Manager;
                if (manager == null || manager.DefaultPaneSettings.DoubleClickAction == PaneDoubleClickAction.None)
                    return;
                if (pane.DockedState == DockedState.Floating)
                    pane.Dock(true);
                else if (pane.SettingsResolved.AllowFloating != DefaultableBoolean.False)
                    pane.Float(true);
            };
        }

        internal bool ShowCaption
        {
            get { return showCaption; }
            set { showCaption = value; UpdateCaption(); }
        }

        internal void UpdateCaption()
        {
            UltraDockManager manager = pane.Manager;
            caption.Visible = showCaption && !pane.IsMdiChild && pane.SettingsResolved.ShowCaption != DefaultableBoolean.False;
            title.Text = pane.Text;
            closeButton.Visible = manager == null || manager.ShowCloseButton;
            pinButton.Visible = (manager == null || manager.ShowPinButton) && pane.DockedState == DockedState.Docked;
            pinButton.Text = pane.Pinned ? "\u2013" : "|";
            toolTip.SetToolTip(closeButton, Resources.Customizer.Get("PaneButtonToolTipClose", "Close"));
            toolTip.SetToolTip(pinButton, Resources.Customizer.Get("PaneButtonToolTipPin", "Auto Hide"));
        }

        private void CaptionMouseUp(object sender, MouseEventArgs e)
        {
            UltraDockManager manager = pane.Manager;
            if (e.Button != MouseButtons.Right || manager == null || !manager.UseDefaultContextMenus)
                return;
            ContextMenuStrip menu = new ContextMenuStrip();
            bool floating = pane.DockedState == DockedState.Floating;
            ToolStripMenuItem floatItem = new ToolStripMenuItem(Resources.Customizer.Get("ContextMenuFloating", "Floating"));
            floatItem.Checked = floating;
            floatItem.Enabled = pane.SettingsResolved.AllowFloating != DefaultableBoolean.False;
            floatItem.Click += delegate { if (floating) pane.Dock(true); else pane.Float(true); };
            ToolStripMenuItem dockItem = new ToolStripMenuItem(Resources.Customizer.Get("ContextMenuDockable", "Dockable"));
            dockItem.Checked = !floating;
            dockItem.Click += delegate { if (floating) pane.Dock(true); };
            ToolStripMenuItem hideItem = new ToolStripMenuItem(Resources.Customizer.Get("ContextMenuHide", "Hide"));
            hideItem.Click += delegate { pane.Close(); };
            ToolStripMenuItem autoHide = new ToolStripMenuItem(Resources.Customizer.Get("ContextMenuAutoHide", "Auto Hide"));
            autoHide.Checked = !pane.Pinned;
            autoHide.Enabled = !floating;
            autoHide.Click += delegate { if (pane.Pinned) pane.Unpin(); else pane.Pin(); };
            menu.Items.AddRange(new ToolStripItem[] { floatItem, dockItem, autoHide, hideItem });
            menu.Closed += delegate { BeginInvokeSafe(menu.Dispose); };
            menu.Show(title, e.Location);
        }

        private void BeginInvokeSafe(Action action)
        {
            if (IsHandleCreated && !IsDisposed)
                BeginInvoke(action);
        }
    }

    /// <summary>Flyout that shows an unpinned pane next to its edge strip.</summary>
    public class AutoHideControl : Control
    {
        private UltraDockManager owner;

        public AutoHideControl()
        {
            Visible = false;
        }

        public UltraDockManager Owner
        {
            get { return owner; }
            set { owner = value; if (value != null) value.autoHide = this; }
        }
    }

    /// <summary>Edge strip listing the unpinned panes of the areas docked at that edge.</summary>
    public class UnpinnedTabArea : Control
    {
        private UltraDockManager owner;
        internal readonly ToolStrip Strip = new ToolStrip();

        public UnpinnedTabArea()
        {
            Strip.Dock = DockStyle.Fill;
            Strip.GripStyle = ToolStripGripStyle.Hidden;
            Strip.CanOverflow = false;
            Controls.Add(Strip);
            Size = new Size(0, 0);
        }

        public UltraDockManager Owner
        {
            get { return owner; }
            set { owner = value; if (value != null) value.RegisterUnpinnedArea(this); }
        }
    }

    /// <summary>Manages dockable panes in the host control.</summary>
    public class UltraDockManager : Component
    {
        private readonly Dictionary<DockStyle, UnpinnedTabArea> unpinnedAreas = new Dictionary<DockStyle, UnpinnedTabArea>();
        private readonly List<Control> hosts = new List<Control>();
        private Control hostControl;
        private int updateCount, layoutSuspend;
        private bool dirty, building, showCloseButton = true, showPinButton = true;
        private DockableControlPane flyoutPane;
        private DockAreaLayoutStyle layoutStyle;
        internal AutoHideControl autoHide;

        public UltraDockManager()
        {
            DockAreas = new DockAreasCollection(this);
            ControlPanes = new ControlPanesCollection();
            DefaultPaneSettings = new PaneSettings();
            DefaultGroupSettings = new GroupSettings();
            UseDefaultContextMenus = true;
        }

        public UltraDockManager(IContainer container) : this()
        {
            if (container != null)
                container.Add(this);
        }

        public DockAreasCollection DockAreas { get; private set; }
        public ControlPanesCollection ControlPanes { get; private set; }
        public PaneSettings DefaultPaneSettings { get; private set; }
        public GroupSettings DefaultGroupSettings { get; private set; }
        /// <summary>
        /// CompressUnpinnedTabs through UnpinnedTabStyle are stored only. The stub draws no menu
        /// button, applies no window or tab style and animates no flyout with them, unlike the
        /// library.
        /// </summary>
        public bool CompressUnpinnedTabs { get; set; }
        public DragWindowStyle DragWindowStyle { get; set; }
        public DefaultableBoolean ShowMenuButton { get; set; }
        public bool AnimationEnabled { get; set; }
        public AnimationSpeed AnimationSpeed { get; set; }
        public WindowStyle WindowStyle { get; set; }
        public Infragistics.Win.UltraWinTabs.TabStyle UnpinnedTabStyle { get; set; }
        public bool UseDefaultContextMenus { get; set; }
        public bool ShowCloseButton { get { return showCloseButton; } set { showCloseButton = value; RefreshCaptions(); } }
        public bool ShowPinButton { get { return showPinButton; } set { showPinButton = value; RefreshCaptions(); } }

        public DockAreaLayoutStyle LayoutStyle
        {
            get { return layoutStyle; }
            set { layoutStyle = value; InvalidateLayout(); }
        }

        public Control HostControl
        {
            get { return hostControl; }
            set { hostControl = value; InvalidateLayout(); }
        }

        public void BeginUpdate()
        {
            updateCount++;
        }

        public void EndUpdate()
        {
            if (updateCount > 0)
                updateCount--;
            if (dirty)
                InvalidateLayout();
        }

        public void SuspendLayout()
        {
            layoutSuspend++;
        }

        public void ResumeLayout()
        {
            if (layoutSuspend > 0)
                layoutSuspend--;
            if (dirty)
                InvalidateLayout();
        }

        /// <summary>The innermost docked area, when areas fill the container.</summary>
        internal DockAreaPane FillArea
        {
            get
            {
                if (layoutStyle != DockAreaLayoutStyle.FillContainer)
                    return null;
                return DockAreas.LastOrDefault(a => a.DockedLocation != DockedLocation.Floating && HasShownPanes(a));
            }
        }

        internal void RegisterUnpinnedArea(UnpinnedTabArea area)
        {
            unpinnedAreas[area.Dock] = area;
            InvalidateLayout();
        }

        internal void RefreshCaptions()
        {
            foreach (DockableControlPane pane in ControlPanes)
                pane.frame.UpdateCaption();
        }

        private bool Shown(DockableControlPane pane)
        {
            return !pane.Closed && pane.Pinned && !pane.IsMdiChild;
        }

        private bool HasShownPanes(DockablePaneBase pane)
        {
            return pane.ControlPanes.Any(Shown);
        }

        /// <summary>Rebuilds the docked, floating and unpinned views (deferred during updates).</summary>
        internal void InvalidateLayout()
        {
            dirty = true;
            if (updateCount > 0 || layoutSuspend > 0 || building || hostControl == null)
                return;
            building = true;
            try
            {
                dirty = false;
                Rebuild();
            }
            finally
            {
                building = false;
            }
        }

        internal void DisposeAreaView(DockAreaPane area)
        {
            Control old = area.view;
            area.view = null;
            if (old != null)
            {
                DetachFrames(old);
                hosts.Remove(old);
                old.Dispose();
            }
        }

        private static void DetachFrames(Control root)
        {
            foreach (Control child in root.Controls.Cast<Control>().ToArray())
            {
                if (child is PaneFrame)
                    child.Parent = null;
                else
                    DetachFrames(child);
            }
        }

        private void Rebuild()
        {
            foreach (DockAreaPane area in DockAreas)
                foreach (DockablePaneBase pane in Descendants(area))
                    pane.SaveSize();
            HideFlyout();
            hostControl.SuspendLayout();
            foreach (DockAreaPane area in DockAreas.ToList())
            {
                bool docked = area.DockedLocation != DockedLocation.Floating;
                if (docked && area.view != null && !area.view.IsDisposed)
                    area.SaveSize();
                Control oldView = area.view;
                Control content = HasShownPanes(area) ? BuildView(area) : null;
                if (docked)
                    BuildDockedHost(area, content);
                else
                    BuildFloatingHost(area, content);
                if (oldView != null && oldView != area.view)
                {
                    DetachFrames(oldView);
                    oldView.Dispose();
                }
            }
            foreach (DockableControlPane pane in ControlPanes)
                pane.frame.UpdateCaption();
            BuildUnpinnedTabs();
            ArrangeHost();
            hostControl.ResumeLayout(true);
        }

        private static IEnumerable<DockablePaneBase> Descendants(DockableGroupPane group)
        {
            foreach (DockablePaneBase pane in group.Panes)
            {
                yield return pane;
                if (pane is DockableGroupPane)
                    foreach (DockablePaneBase child in Descendants((DockableGroupPane)pane))
                        yield return child;
            }
        }

        /// <summary>The view of a pane: its frame, or a split or tab container of its shown children.</summary>
        private Control BuildView(DockablePaneBase pane)
        {
            DockableControlPane controlPane = pane as DockableControlPane;
            if (controlPane != null)
            {
                controlPane.frame.Dock = DockStyle.Fill;
                controlPane.frame.ShowCaption = true;
                return controlPane.frame;
            }
            DockableGroupPane group = (DockableGroupPane)pane;
            List<DockablePaneBase> shown = group.Panes.Where(HasShownPanes).ToList();
            if (shown.Count == 1)
                return BuildView(shown[0]);
            if (group.ChildPaneStyle == ChildPaneStyle.TabGroup)
            {
                TabControl tabs = new TabControl { Dock = DockStyle.Fill, Alignment = TabAlignment.Bottom };
                foreach (DockablePaneBase child in shown)
                {
                    TabPage page = new TabPage(child is DockableControlPane ? child.Text : string.Join(", ", child.ControlPanes.Where(Shown).Select(p => p.Text)));
                    Control view = BuildView(child);
                    view.Dock = DockStyle.Fill;
                    page.Controls.Add(view);
                    tabs.TabPages.Add(page);
                }
                int selected = shown.IndexOf(group.SelectedTabIndex >= 0 && group.SelectedTabIndex < group.Panes.Count ? group.Panes[group.SelectedTabIndex] : null);
                tabs.SelectedIndex = Math.Max(0, selected);
                tabs.SelectedIndexChanged += delegate
                {
                    if (tabs.SelectedIndex >= 0)
                        group.SelectedTabIndexSilent(group.Panes.IndexOf(shown[tabs.SelectedIndex]));
                };
                group.view = tabs;
                return tabs;
            }
            bool vertical = group.ChildPaneStyle == ChildPaneStyle.VerticalSplit;
            System.Windows.Forms.Panel container = new System.Windows.Forms.Panel { Dock = DockStyle.Fill };
            for (int i = shown.Count - 1; i >= 0; i--)
            {
                Control view = BuildView(shown[i]);
                if (i == shown.Count - 1)
                {
                    view.Dock = DockStyle.Fill;
                    container.Controls.Add(view);
                    continue;
                }
                Size size = shown[i].StoredSize;
                view.Dock = vertical ? DockStyle.Top : DockStyle.Left;
                if (vertical)
                    view.Height = Math.Max(size.Height, 30);
                else
                    view.Width = Math.Max(size.Width, 30);
                container.Controls.Add(new Splitter { Dock = view.Dock, Size = new Size(4, 4) });
                container.Controls.Add(view);
            }
            group.view = container;
            return container;
        }

        private void BuildDockedHost(DockAreaPane area, Control content)
        {
            System.Windows.Forms.Panel host = new System.Windows.Forms.Panel();
            DockStyle edge = EdgeOf(area.DockedLocation);
            Size size = area.StoredSize;
            host.Dock = area.IsFillPane ? DockStyle.Fill : edge;
            if (edge == DockStyle.Left || edge == DockStyle.Right)
                host.Width = Math.Max(size.Width, 60);
            else
                host.Height = Math.Max(size.Height, 60);
            if (content != null)
            {
                content.Dock = DockStyle.Fill;
                host.Controls.Add(content);
                if (!area.IsFillPane)
                    host.Controls.Add(new System.Windows.Forms.Panel { Dock = Opposite(edge), Size = new Size(4, 4), Name = "ResizeBar" });
            }
            host.Visible = content != null;
            if (content != null && !area.IsFillPane)
                AddResizeBar(host, edge);
            int index = area.view == null ? -1 : hosts.IndexOf(area.view);
            if (index >= 0)
                hosts[index] = host;
            else
                hosts.Add(host);
            area.view = host;
            hostControl.Controls.Add(host);
        }

        /// <summary>A bar at the inner edge of a docked area that resizes it when dragged.</summary>
        private static void AddResizeBar(System.Windows.Forms.Panel host, DockStyle edge)
        {
            Control bar = host.Controls["ResizeBar"];
            bar.Cursor = edge == DockStyle.Left || edge == DockStyle.Right ? Cursors.VSplit : Cursors.HSplit;
            Point start = Point.Empty;
            Size startSize = Size.Empty;
            bool dragging = false;
            bar.MouseDown += (s, e) => { dragging = true; start = Control.MousePosition; startSize = host.Size; };
            bar.MouseUp += (s, e) => dragging = false;
            bar.MouseMove += (s, e) =>
            {
                if (!dragging)
                    return;
                Point now = Control.MousePosition;
                int dx = now.X - start.X, dy = now.Y - start.Y;
                switch (edge)
                {
                    case DockStyle.Left: host.Width = Math.Max(30, startSize.Width + dx); break;
                    case DockStyle.Right: host.Width = Math.Max(30, startSize.Width - dx); break;
                    case DockStyle.Top: host.Height = Math.Max(30, startSize.Height + dy); break;
                    default: host.Height = Math.Max(30, startSize.Height - dy); break;
                }
            };
        }

        private void BuildFloatingHost(DockAreaPane area, Control content)
        {
            Form window = area.view as Form;
            if (window != null && !window.IsDisposed)
            {
                area.SaveSize();
                DetachFrames(window);
                foreach (Control child in window.Controls.Cast<Control>().ToArray())
                    child.Dispose();
            }
            else
            {
                window = new Form();
                window.FormBorderStyle = FormBorderStyle.SizableToolWindow;
                window.ShowInTaskbar = false;
                window.StartPosition = FormStartPosition.Manual;
                window.Location = area.FloatingLocation;
                window.Size = area.StoredSize;
                window.FormClosing += (s, e) =>
                {
                    if (e.CloseReason != CloseReason.UserClosing)
                        return;
                    e.Cancel = true;
                    area.Close();
                };
                area.view = window;
            }
            window.Text = string.Join(", ", area.ControlPanes.Where(Shown).Select(p => p.Text));
            if (content != null)
            {
                content.Dock = DockStyle.Fill;
                window.Controls.Add(content);
            }
            Form owner = hostControl as Form;
            if (content == null)
            {
                window.Hide();
                return;
            }
            if (owner != null && !owner.Visible)
            {
                EventHandler shown = null;
                shown = (s, e) => { owner.VisibleChanged -= shown; InvalidateLayout(); };
                owner.VisibleChanged += shown;
                return;
            }
            if (owner != null && window.Owner != owner)
                window.Owner = owner;
            if (!window.Visible)
                window.Show();
        }

        /// <summary>Puts a button per unpinned pane on the strip at its area's edge.</summary>
        private void BuildUnpinnedTabs()
        {
            foreach (DockStyle edge in new[] { DockStyle.Left, DockStyle.Right, DockStyle.Top, DockStyle.Bottom })
            {
                List<DockableControlPane> panes = DockAreas.Where(a => a.DockedLocation != DockedLocation.Floating && EdgeOf(a.DockedLocation) == edge)
                    .SelectMany(a => a.ControlPanes).Where(p => !p.Closed && !p.Pinned && !p.IsMdiChild).ToList();
                UnpinnedTabArea area;
                if (!unpinnedAreas.TryGetValue(edge, out area) || area.IsDisposed)
                {
                    if (panes.Count == 0)
                        continue;
                    area = new UnpinnedTabArea { Dock = edge };
                    hostControl.Controls.Add(area);
                    area.Owner = this;
                }
                bool vertical = edge == DockStyle.Left || edge == DockStyle.Right;
                area.Strip.Items.Clear();
                area.Strip.LayoutStyle = vertical ? ToolStripLayoutStyle.VerticalStackWithOverflow : ToolStripLayoutStyle.HorizontalStackWithOverflow;
                foreach (DockableControlPane pane in panes)
                {
                    DockableControlPane target = pane;
                    ToolStripButton button = new ToolStripButton(pane.Text);
                    button.TextDirection = vertical ? ToolStripTextDirection.Vertical90 : ToolStripTextDirection.Horizontal;
                    if (vertical)
                        SetTurnedCaption(button, area.Strip);
                    button.Click += delegate { ToggleFlyout(target, area); };
                    area.Strip.Items.Add(button);
                }
                int thickness = panes.Count == 0 ? 0 : 24;
                if (vertical)
                    area.Width = thickness;
                else
                    area.Height = thickness;
            }
        }

        /// <summary>Mono's ToolStrip draws no vertical text, so a side tab shows its caption as a turned image.</summary>
        private static void SetTurnedCaption(ToolStripButton button, ToolStrip strip)
        {
            Size size = TextRenderer.MeasureText(button.Text, strip.Font);
            Bitmap image = new Bitmap(size.Width + 8, size.Height);
            using (Graphics g = Graphics.FromImage(image))
            using (Brush brush = new SolidBrush(strip.ForeColor))
                g.DrawString(button.Text, strip.Font, brush, 4, 0);
            image.RotateFlip(RotateFlipType.Rotate90FlipNone);
            button.Image = image;
            button.ImageScaling = ToolStripItemImageScaling.None;
            button.DisplayStyle = ToolStripItemDisplayStyle.Image;
        }

        private void ToggleFlyout(DockableControlPane pane, UnpinnedTabArea area)
        {
            if (flyoutPane == pane)
            {
                HideFlyout();
                return;
            }
            HideFlyout();
            if (autoHide == null || autoHide.IsDisposed)
            {
                autoHide = new AutoHideControl();
                hostControl.Controls.Add(autoHide);
            }
            Size size = pane.StoredSize;
            Rectangle edge = area.Bounds;
            Rectangle client = hostControl.ClientRectangle;
            Rectangle bounds;
            switch (area.Dock)
            {
                case DockStyle.Left: bounds = new Rectangle(edge.Right, edge.Top, Math.Min(size.Width, client.Width / 2), edge.Height); break;
                case DockStyle.Right: bounds = new Rectangle(edge.Left - Math.Min(size.Width, client.Width / 2), edge.Top, Math.Min(size.Width, client.Width / 2), edge.Height); break;
                case DockStyle.Top: bounds = new Rectangle(edge.Left, edge.Bottom, edge.Width, Math.Min(size.Height, client.Height / 2)); break;
                default: bounds = new Rectangle(edge.Left, edge.Top - Math.Min(size.Height, client.Height / 2), edge.Width, Math.Min(size.Height, client.Height / 2)); break;
            }
            flyoutPane = pane;
            pane.frame.Dock = DockStyle.Fill;
            pane.frame.ShowCaption = true;
            autoHide.Controls.Add(pane.frame);
            autoHide.Bounds = bounds;
            autoHide.Visible = true;
            autoHide.BringToFront();
            pane.frame.UpdateCaption();
            autoHide.Leave -= FlyoutLeave;
            autoHide.Leave += FlyoutLeave;
        }

        private void FlyoutLeave(object sender, EventArgs e)
        {
            HideFlyout();
        }

        private void HideFlyout()
        {
            if (autoHide == null || autoHide.IsDisposed)
                return;
            if (flyoutPane != null && flyoutPane.frame.Parent == autoHide)
            {
                flyoutPane.SaveSize();
                flyoutPane.frame.Parent = null;
            }
            flyoutPane = null;
            autoHide.Visible = false;
        }

        /// <summary>Orders the host's children so toolbars are outermost, then unpinned strips, then
        /// docked areas (the newest innermost), then the fill control; the flyout stays on top.</summary>
        private void ArrangeHost()
        {
            List<Control> children = hostControl.Controls.Cast<Control>().ToList();
            Func<Control, int> rank = c =>
                c is AutoHideControl ? 0
                : c.Dock == DockStyle.Fill && !hosts.Contains(c) ? 1
                : hosts.Contains(c) ? (c.Dock == DockStyle.Fill ? 2 : 3)
                : c is UnpinnedTabArea ? 5
                : c is Infragistics.Win.UltraWinToolbars.UltraToolbarsDockArea ? 6 : 1;
            List<Control> ordered = children.OrderBy(rank).ThenBy(c => hosts.Contains(c) ? -hosts.IndexOf(c) : children.IndexOf(c)).ToList();
            for (int i = 0; i < ordered.Count; i++)
                if (hostControl.Controls.GetChildIndex(ordered[i]) != i)
                    hostControl.Controls.SetChildIndex(ordered[i], i);
        }

        private static DockStyle EdgeOf(DockedLocation location)
        {
            switch (location)
            {
                case DockedLocation.DockedLeft: return DockStyle.Left;
                case DockedLocation.DockedRight: return DockStyle.Right;
                case DockedLocation.DockedTop: return DockStyle.Top;
                default: return DockStyle.Bottom;
            }
        }

        private static DockStyle Opposite(DockStyle edge)
        {
            switch (edge)
            {
                case DockStyle.Left: return DockStyle.Right;
                case DockStyle.Right: return DockStyle.Left;
                case DockStyle.Top: return DockStyle.Bottom;
                default: return DockStyle.Top;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                foreach (DockAreaPane area in DockAreas.Where(a => a.view is Form).ToList())
                    DisposeAreaView(area);
            base.Dispose(disposing);
        }
    }
}
