// Stand-in for the Infragistics UltraWinToolbars manager: UltraToolbarsManager, UltraToolbar and
// UltraToolbarsDockArea. Toolbars are real ToolStrips (MenuStrip for the main menu bar,
// StatusStrip for a bottom toolbar that fills its row) laid out in rows inside dock areas at the
// form's edges, or in a small tool window when floating. Written from the Zallara shell's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Infragistics.Shared;
using Infragistics.Win;

namespace Infragistics.Win
{
    /// <summary>The drawn part of an object; Invalidate repaints it.</summary>
    public class UIElement
    {
        private readonly Func<Control> control;

        internal UIElement(Func<Control> control)
        {
            this.control = control;
        }

        /// <summary>
        /// Only repaints the toolbar's current strip through the stored lookup, and does nothing
        /// while there is no strip. This element has none of the bounds or child elements of the
        /// Infragistics UIElement.
        /// </summary>
        public void Invalidate(bool invalidateChildren)
        {
            Control c = control();
            if (c != null && !c.IsDisposed)
                c.Invalidate(invalidateChildren);
        }
    }
}

namespace Infragistics.Win.UltraWinToolbars
{
    public enum DockedPosition { Top, Left, Right, Bottom, Floating }

    public enum ToolbarStyle { Default, Office2000, WindowsXP, Office2003, Office2007 }

    public enum MenuAnimationStyle { None, Random, Unfold, Slide, Fade, SystemDefault }

    public enum GrabHandleStyle { Default, Hidden }

    [Flags]
    public enum RuntimeCustomizationOptions
    {
        None = 0,
        AllowCustomizeDialog = 1,
        AllowLockToolbars = 8
    }

    /// <summary>Built-in strings of the toolbars (ids "LockToolbars", "Customize").</summary>
    public static class Resources
    {
        private static readonly ResourceCustomizer customizer = new ResourceCustomizer();

        public static ResourceCustomizer Customizer { get { return customizer; } }
    }

    /// <summary>Switches manager events on and off.</summary>
    public class ToolbarsEventManager
    {
        /// <summary>
        /// Only records which ids are switched off. The manager here never calls IsEnabled before
        /// raising PropertyChanged or the customize dialog events, whereas Infragistics suppresses
        /// events that have been disabled.
        /// </summary>
        private readonly HashSet<ToolbarEventIds> disabled = new HashSet<ToolbarEventIds>();

        public void SetEnabled(ToolbarEventIds id, bool enabled)
        {
            if (enabled)
                disabled.Remove(id);
            else
                disabled.Add(id);
        }

        public bool IsEnabled(ToolbarEventIds id)
        {
            return !disabled.Contains(id);
        }
    }

    public class ToolbarSettings
    {
        private readonly UltraToolbar owner;
        private DefaultableBoolean fillEntireRow;
        private GrabHandleStyle grabHandleStyle;
        private ToolDisplayStyle toolDisplayStyle;

        internal ToolbarSettings(UltraToolbar owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// This stub has no drag-and-drop docking. These flags are only kept for SettingsResolved,
        /// and of them only AllowHiding and AllowCustomize are read, by the toolbar list and the
        /// customize dialog. The Infragistics toolbar checks the dock and floating flags when a
        /// user drags a toolbar.
        /// </summary>
        public DefaultableBoolean AllowCustomize { get; set; }
        public DefaultableBoolean AllowDockBottom { get; set; }
        public DefaultableBoolean AllowDockLeft { get; set; }
        public DefaultableBoolean AllowDockRight { get; set; }
        public DefaultableBoolean AllowDockTop { get; set; }
        public DefaultableBoolean AllowFloating { get; set; }
        public DefaultableBoolean AllowHiding { get; set; }
        public DefaultableBoolean FillEntireRow { get { return fillEntireRow; } set { fillEntireRow = value; owner.Relayout(true); } }
        public GrabHandleStyle GrabHandleStyle { get { return grabHandleStyle; } set { grabHandleStyle = value; owner.Relayout(false); } }
        public ToolDisplayStyle ToolDisplayStyle { get { return toolDisplayStyle; } set { toolDisplayStyle = value; owner.Relayout(true); } }
    }

    public class ToolbarSettingsResolved
    {
        private readonly ToolbarSettings settings;

        internal ToolbarSettingsResolved(ToolbarSettings settings)
        {
            this.settings = settings;
        }

        public bool AllowCustomizeResolved { get { return Defaultable.Resolve(settings.AllowCustomize, true); } }
        public bool AllowDockBottomResolved { get { return Defaultable.Resolve(settings.AllowDockBottom, true); } }
        public bool AllowDockLeftResolved { get { return Defaultable.Resolve(settings.AllowDockLeft, true); } }
        public bool AllowDockRightResolved { get { return Defaultable.Resolve(settings.AllowDockRight, true); } }
        public bool AllowDockTopResolved { get { return Defaultable.Resolve(settings.AllowDockTop, true); } }
        public bool AllowFloatingResolved { get { return Defaultable.Resolve(settings.AllowFloating, true); } }
        public bool AllowHidingResolved { get { return Defaultable.Resolve(settings.AllowHiding, true); } }
    }

    /// <summary>A toolbar; shown as a ToolStrip once added to a manager's Toolbars.</summary>
    public class UltraToolbar : KeyedSubObjectBase
    {
        private string text = string.Empty;
        private bool visible = true, isMainMenuBar, showInToolbarList = true;
        private DockedPosition dockedPosition = DockedPosition.Top;
        private int dockedRow, dockedColumn;
        private Point floatingLocation;
        private Size floatingSize = new Size(200, 60);
        internal UltraToolbarsManager manager;
        internal ToolStrip strip;
        internal Form floatForm;

        public UltraToolbar(string key) : base(key)
        {
            Tools = new ToolsCollection(this);
            Settings = new ToolbarSettings(this);
            SettingsResolved = new ToolbarSettingsResolved(Settings);
            UIElement = new UIElement(() => strip);
        }

        public ToolsCollection Tools { get; private set; }
        public ToolbarSettings Settings { get; private set; }
        public ToolbarSettingsResolved SettingsResolved { get; private set; }
        public UIElement UIElement { get; private set; }
        public UltraToolbarsManager ToolbarsManager { get { return manager; } }

        public string Text
        {
            get { return text; }
            set { text = value ?? string.Empty; if (strip != null) strip.Text = text; if (floatForm != null) floatForm.Text = text; }
        }

        public bool Visible { get { return visible; } set { if (visible != value) { visible = value; Relayout(false); } } }
        public bool IsMainMenuBar { get { return isMainMenuBar; } set { isMainMenuBar = value; Relayout(true); } }
        public bool ShowInToolbarList { get { return showInToolbarList; } set { showInToolbarList = value; } }
        public DockedPosition DockedPosition { get { return dockedPosition; } set { dockedPosition = value; Relayout(true); } }
        public int DockedRow { get { return dockedRow; } set { dockedRow = value; Relayout(false); } }
        public int DockedColumn { get { return dockedColumn; } set { dockedColumn = value; Relayout(false); } }

        public Point FloatingLocation
        {
            get { return floatForm != null && floatForm.Visible ? floatForm.Location : floatingLocation; }
            set { floatingLocation = value; if (floatForm != null) floatForm.Location = value; }
        }

        public Size FloatingSize
        {
            get { return floatForm != null && floatForm.Visible ? floatForm.ClientSize : floatingSize; }
            set { floatingSize = value; if (floatForm != null) floatForm.ClientSize = value; }
        }

        /// <summary>Height of the toolbar's strip.</summary>
        public int Height
        {
            get { return strip != null ? strip.Height : 0; }
        }

        internal bool IsStatusBar
        {
            get { return !isMainMenuBar && dockedPosition == DockedPosition.Bottom && Settings.FillEntireRow == DefaultableBoolean.True; }
        }

        public void Reposition(DockedPosition position, int row, int column)
        {
            dockedRow = row;
            dockedColumn = column;
            DockedPosition = position;
        }

        internal void Relayout(bool rebuild)
        {
            if (manager != null)
                manager.LayoutToolbar(this, rebuild);
        }
    }

    public class ToolbarsCollection : SubObjectBase, IEnumerable<UltraToolbar>
    {
        private readonly List<UltraToolbar> toolbars = new List<UltraToolbar>();
        private readonly UltraToolbarsManager manager;

        internal ToolbarsCollection(UltraToolbarsManager manager)
        {
            this.manager = manager;
        }

        public int Count { get { return toolbars.Count; } }
        public UltraToolbar this[int index] { get { return toolbars[index]; } }
        public UltraToolbar this[string key] { get { return toolbars.Find(t => t.Key == key); } }

        public bool Exists(string key)
        {
            return IndexOf(key) >= 0;
        }

        public int IndexOf(string key)
        {
            return toolbars.FindIndex(t => t.Key == key);
        }

        public UltraToolbar AddToolbar(string key)
        {
            UltraToolbar toolbar = new UltraToolbar(key);
            Add(toolbar);
            return toolbar;
        }

        public int Add(UltraToolbar toolbar)
        {
            if (Exists(toolbar.Key))
                throw new ArgumentException("A toolbar with the key '" + toolbar.Key + "' already exists.");
            toolbars.Add(toolbar);
            toolbar.manager = manager;
            manager.LayoutToolbar(toolbar, true);
            NotifyPropChange(PropertyIds.Toolbars);
            return toolbars.Count - 1;
        }

        public void Remove(UltraToolbar toolbar)
        {
            if (!toolbars.Remove(toolbar))
                return;
            manager.DetachToolbar(toolbar);
            toolbar.manager = null;
            NotifyPropChange(PropertyIds.Toolbars);
        }

        public void RemoveAt(int index)
        {
            Remove(toolbars[index]);
        }

        public IEnumerator<UltraToolbar> GetEnumerator()
        {
            return toolbars.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return toolbars.GetEnumerator();
        }
    }

    /// <summary>Strip item tag: the placed tool it shows and where.</summary>
    internal sealed class ItemRef
    {
        internal ToolBase Tool;
        internal ItemPlace Place;
    }

    /// <summary>Manages root tools, toolbars and the strips that show them.</summary>
    public class UltraToolbarsManager : Component, ISupportInitialize
    {
        private readonly List<ToolStripItem> items = new List<ToolStripItem>();
        private readonly Dictionary<DockedPosition, UltraToolbarsDockArea> areas = new Dictionary<DockedPosition, UltraToolbarsDockArea>();
        private readonly Dictionary<Control, string> contextMenus = new Dictionary<Control, string>();
        private readonly HashSet<UltraToolbar> pending = new HashSet<UltraToolbar>();
        private ContextMenuStrip contextStrip, toolbarListMenu;
        private Control dockWithinContainer;
        private bool useLargeImagesOnMenu, useLargeImagesOnToolbar, lockToolbars, showToolTips = true, showShortcutsInToolTips;
        private MenuAnimationStyle menuAnimationStyle;
        private int floatingToolbarFadeDelay, updateCount;
        private ToolbarStyle style;

        public event Infragistics.Win.PropertyChangedEventHandler PropertyChanged;
        public event BeforeDisplayCustomizeDialogEventHandler BeforeDisplayCustomizeDialog;
        public event EventHandler AfterCustomizeDialogClosed;

        public UltraToolbarsManager()
        {
            Tools = new RootToolsCollection(this);
            Toolbars = new ToolbarsCollection(this);
            OptionSets = new OptionSetsCollection();
            EventManager = new ToolbarsEventManager();
            RuntimeCustomizationOptions = ~RuntimeCustomizationOptions.None;
        }

        public UltraToolbarsManager(IContainer container) : this()
        {
            if (container != null)
                container.Add(this);
        }

        public RootToolsCollection Tools { get; private set; }
        public ToolbarsCollection Toolbars { get; private set; }
        public OptionSetsCollection OptionSets { get; private set; }
        public ToolbarsEventManager EventManager { get; private set; }
        /// <summary>
        /// AlwaysShowMenusExpanded, ShowQuickCustomizeButton and ShowFullMenusDelay are plain
        /// stored values that nothing in this stub reads. In Infragistics they govern menu
        /// personalization and the quick customize button at the end of a toolbar.
        /// </summary>
        public DefaultableBoolean AlwaysShowMenusExpanded { get; set; }
        public RuntimeCustomizationOptions RuntimeCustomizationOptions { get; set; }
        public bool ShowQuickCustomizeButton { get; set; }
        public int DesignerFlags { get; set; }
        public int ShowFullMenusDelay { get; set; }

        /// <summary>The form (or container) whose edges hold the toolbars.</summary>
        public Control DockWithinContainer
        {
            get { return dockWithinContainer; }
            set
            {
                dockWithinContainer = value;
                foreach (UltraToolbar toolbar in Toolbars)
                    LayoutToolbar(toolbar, false);
            }
        }

        public bool ShowToolTips { get { return showToolTips; } set { SetProperty(ref showToolTips, value, PropertyIds.ShowToolTips, true); } }
        public bool ShowShortcutsInToolTips { get { return showShortcutsInToolTips; } set { SetProperty(ref showShortcutsInToolTips, value, PropertyIds.ShowShortcutsInToolTips, true); } }
        public bool UseLargeImagesOnMenu { get { return useLargeImagesOnMenu; } set { SetProperty(ref useLargeImagesOnMenu, value, PropertyIds.UseLargeImagesOnMenu, true); } }
        public bool UseLargeImagesOnToolbar { get { return useLargeImagesOnToolbar; } set { SetProperty(ref useLargeImagesOnToolbar, value, PropertyIds.UseLargeImagesOnToolbar, true); } }
        public bool LockToolbars { get { return lockToolbars; } set { SetProperty(ref lockToolbars, value, PropertyIds.LockToolbars, false); } }

        /// <summary>
        /// Only stored and announced through PropertyChanged. No strip is relaid out or redrawn, so
        /// the toolbars keep the look of the platform's ToolStrip renderer, unlike Infragistics,
        /// where the style changes how toolbars and menus are drawn.
        /// </summary>
        public ToolbarStyle Style
        {
            get { return style; }
            set
            {
                style = value;
                OnPropertyChanged(PropertyIds.Style);
            }
        }

        /// <summary>
        /// Like Style, this and FloatingToolbarFadeDelay are stored and announced but have no
        /// effect here. Menus open without the chosen animation, and floating tool windows never
        /// fade.
        /// </summary>
        public MenuAnimationStyle MenuAnimationStyle
        {
            get { return menuAnimationStyle; }
            set { menuAnimationStyle = value; OnPropertyChanged(PropertyIds.MenuAnimationStyle); }
        }

        public int FloatingToolbarFadeDelay
        {
            get { return floatingToolbarFadeDelay; }
            set { floatingToolbarFadeDelay = value; OnPropertyChanged(PropertyIds.FloatingToolbarFadeDelay); }
        }

        private void SetProperty(ref bool field, bool value, PropertyIds id, bool rebuild)
        {
            if (field == value)
                return;
            field = value;
            foreach (UltraToolbar toolbar in Toolbars)
                LayoutToolbar(toolbar, rebuild);
            OnPropertyChanged(id);
        }

        private void OnPropertyChanged(PropertyIds id)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new Infragistics.Win.PropertyChangedEventArgs(new PropChangeInfo(id)));
        }

        public void BeginUpdate()
        {
            updateCount++;
        }

        public void EndUpdate()
        {
            if (updateCount > 0 && --updateCount == 0)
            {
                UltraToolbar[] toolbars = pending.ToArray();
                pending.Clear();
                foreach (UltraToolbar toolbar in toolbars)
                    if (toolbar.manager == this)
                        LayoutToolbar(toolbar, true);
            }
        }

        void ISupportInitialize.BeginInit()
        {
            BeginUpdate();
        }

        void ISupportInitialize.EndInit()
        {
            EndUpdate();
        }

        /// <summary>Shows the root popup menu with this key when the control is right-clicked.</summary>
        public void SetContextMenuUltra(Control control, string popupMenuKey)
        {
            if (contextStrip == null)
            {
                contextStrip = new ContextMenuStrip();
                contextStrip.Opening += ContextStripOpening;
            }
            contextMenus[control] = popupMenuKey;
            control.ContextMenuStrip = contextStrip;
        }

        private void ContextStripOpening(object sender, CancelEventArgs e)
        {
            string key;
            Control source = contextStrip.SourceControl;
            PopupMenuTool popup = source != null && contextMenus.TryGetValue(source, out key) ? Tools[key] as PopupMenuTool : null;
            if (popup == null || !popup.RaiseBeforeDropdown(source))
            {
                e.Cancel = true;
                return;
            }
            contextStrip.ImageScalingSize = ImageSize(true);
            FillItems(contextStrip.Items, popup.Tools, ItemPlace.Menu, 0);
            e.Cancel = contextStrip.Items.Count == 0;
        }

        /// <summary>Placed instances of a root tool on the toolbars and in the root popup menus.</summary>
        internal List<ToolBase> FindInstances(ToolBase rootTool)
        {
            List<ToolBase> found = new List<ToolBase>();
            IEnumerable<ToolsCollection> lists = Toolbars.Select(t => t.Tools)
                .Concat(Tools.OfType<PopupMenuTool>().Select(p => p.Tools)).Distinct();
            foreach (ToolsCollection list in lists)
                foreach (ToolBase tool in list)
                    if (tool.Key == rootTool.Key && tool.RootResolved == rootTool)
                        found.Add(tool);
            return found;
        }

        internal Size ImageSize(bool menu)
        {
            bool large = menu ? useLargeImagesOnMenu : useLargeImagesOnToolbar;
            return large ? new Size(32, 32) : new Size(16, 16);
        }

        /// <summary>Re-applies the properties of a tool (all instances of a root tool when shared) to its items.</summary>
        internal void RefreshItems(ToolBase tool, bool shared)
        {
            foreach (ToolStripItem item in items.ToArray())
            {
                ItemRef itemRef = (ItemRef)item.Tag;
                if (itemRef.Tool == tool || (shared && itemRef.Tool.RootResolved == tool))
                    itemRef.Tool.UpdateItem(item, itemRef.Place);
            }
        }

        /// <summary>A toolbar's or popup menu's tool list changed: rebuild what shows it.</summary>
        internal void OnToolsChanged(ToolsCollection tools)
        {
            UltraToolbar toolbar = tools.Owner as UltraToolbar;
            if (toolbar != null)
            {
                LayoutToolbar(toolbar, true);
                return;
            }
            foreach (ToolStripItem item in items.ToArray())
            {
                ItemRef itemRef = (ItemRef)item.Tag;
                PopupMenuTool popup = itemRef.Tool as PopupMenuTool;
                ToolStripDropDownItem dropDown = item as ToolStripDropDownItem;
                if (popup != null && dropDown != null && popup.Tools == tools && items.Contains(item))
                    FillItems(dropDown.DropDownItems, tools, ItemPlace.Menu, 1);
            }
        }

        /// <summary>Replaces the items of a strip or drop-down with new items for the tools.</summary>
        internal void FillItems(ToolStripItemCollection target, ToolsCollection tools, ItemPlace place, int depth)
        {
            ReleaseItems(target);
            bool previous = false;
            foreach (ToolBase tool in tools)
            {
                if (tool.IsFirstInGroupResolved && previous)
                    target.Add(new ToolStripSeparator());
                ToolStripItem item = tool.CreateItem(place);
                item.Tag = new ItemRef { Tool = tool, Place = place };
                items.Add(item);
                tool.UpdateItem(item, place);
                target.Add(item);
                previous = true;
                ToolStripDropDownItem dropDown = item as ToolStripDropDownItem;
                if (dropDown != null && tool is PopupMenuTool && depth < 8)
                {
                    dropDown.DropDown.ImageScalingSize = ImageSize(true);
                    FillItems(dropDown.DropDownItems, ((PopupMenuTool)tool).Tools, ItemPlace.Menu, depth + 1);
                }
            }
        }

        /// <summary>Removes the items (not disposing hosted controls) and forgets them.</summary>
        private void ReleaseItems(ToolStripItemCollection target)
        {
            foreach (ToolStripItem item in target.Cast<ToolStripItem>().ToArray())
            {
                ToolStripDropDownItem dropDown = item as ToolStripDropDownItem;
                if (dropDown != null && dropDown.HasDropDownItems)
                    ReleaseItems(dropDown.DropDownItems);
                items.Remove(item);
                target.Remove(item);
                // Own edit fields are disposed now: Mono's finalizer of one crashes at exit.
                if (item is ToolStripComboBox || item is ToolStripTextBox)
                    item.Dispose();
            }
        }

        internal void RegisterArea(UltraToolbarsDockArea area)
        {
            areas[area.Position] = area;
            foreach (UltraToolbar toolbar in Toolbars)
                if (toolbar.DockedPosition == area.Position)
                    LayoutToolbar(toolbar, false);
        }

        private UltraToolbarsDockArea GetArea(DockedPosition position)
        {
            UltraToolbarsDockArea area;
            if (!areas.TryGetValue(position, out area) || area.IsDisposed)
            {
                if (dockWithinContainer == null)
                    return null;
                area = new UltraToolbarsDockArea(position);
                dockWithinContainer.Controls.Add(area);
                area.ToolbarsManager = this;
            }
            return area;
        }

        internal void DetachToolbar(UltraToolbar toolbar)
        {
            if (toolbar.strip != null)
            {
                ReleaseItems(toolbar.strip.Items);
                toolbar.strip.Parent = null;
                toolbar.strip.Dispose();
                toolbar.strip = null;
            }
            if (toolbar.floatForm != null)
            {
                toolbar.floatForm.Dispose();
                toolbar.floatForm = null;
            }
        }

        /// <summary>Creates, fills and places the strip of a toolbar.</summary>
        internal void LayoutToolbar(UltraToolbar toolbar, bool rebuild)
        {
            if (updateCount > 0 && rebuild)
            {
                pending.Add(toolbar);
                return;
            }
            Type kind = toolbar.IsMainMenuBar ? typeof(MenuStrip) : toolbar.IsStatusBar ? typeof(StatusStrip) : typeof(ToolStrip);
            ToolStrip strip = toolbar.strip;
            if (strip == null || strip.GetType() != kind)
            {
                DetachToolbar(toolbar);
                strip = (ToolStrip)Activator.CreateInstance(kind);
                strip.Tag = toolbar;
                strip.AutoSize = false;
                // No tips on the menu bar (as MenuStrip): under Mono a tip over an open menu takes the click.
                strip.ShowItemToolTips = kind != typeof(MenuStrip);
                strip.Text = toolbar.Text;
                strip.MouseUp += StripMouseUp;
                toolbar.strip = strip;
                rebuild = true;
            }
            ItemPlace place = toolbar.IsMainMenuBar ? ItemPlace.MenuBar : toolbar.IsStatusBar ? ItemPlace.StatusBar : ItemPlace.Toolbar;
            strip.ImageScalingSize = ImageSize(place == ItemPlace.MenuBar);
            strip.GripStyle = lockToolbars || toolbar.IsMainMenuBar || place == ItemPlace.StatusBar
                || toolbar.Settings.GrabHandleStyle == GrabHandleStyle.Hidden ? ToolStripGripStyle.Hidden : ToolStripGripStyle.Visible;
            if (rebuild)
                FillItems(strip.Items, toolbar.Tools, place, 0);
            Form form = dockWithinContainer as Form;
            if (toolbar.IsMainMenuBar && form != null)
                form.MainMenuStrip = (MenuStrip)strip;

            UltraToolbarsDockArea oldArea = strip.Parent as UltraToolbarsDockArea;
            if (toolbar.DockedPosition == DockedPosition.Floating && !toolbar.IsMainMenuBar)
            {
                PlaceFloating(toolbar, strip);
            }
            else
            {
                if (toolbar.floatForm != null)
                {
                    toolbar.floatForm.Controls.Remove(strip);
                    toolbar.floatForm.Dispose();
                    toolbar.floatForm = null;
                }
                UltraToolbarsDockArea area = GetArea(toolbar.IsMainMenuBar ? DockedPosition.Top : toolbar.DockedPosition);
                if (area != null && strip.Parent != area)
                    area.Controls.Add(strip);
                strip.Visible = toolbar.Visible;
                if (area != null)
                    area.ArrangeStrips();
            }
            if (oldArea != null && oldArea != strip.Parent)
                oldArea.ArrangeStrips();
        }

        private void PlaceFloating(UltraToolbar toolbar, ToolStrip strip)
        {
            Form owner = dockWithinContainer as Form;
            if (toolbar.floatForm == null || toolbar.floatForm.IsDisposed)
            {
                Form floatForm = new Form();
                floatForm.FormBorderStyle = FormBorderStyle.SizableToolWindow;
                floatForm.ShowInTaskbar = false;
                floatForm.StartPosition = FormStartPosition.Manual;
                floatForm.Text = toolbar.Text;
                floatForm.Location = toolbar.FloatingLocation;
                floatForm.ClientSize = toolbar.FloatingSize;
                floatForm.FormClosing += (s, e) =>
                {
                    if (e.CloseReason == CloseReason.UserClosing)
                    {
                        e.Cancel = true;
                        toolbar.Visible = false;
                    }
                };
                toolbar.floatForm = floatForm;
            }
            Form window = toolbar.floatForm;
            strip.Dock = DockStyle.Fill;
            strip.LayoutStyle = ToolStripLayoutStyle.Flow;
            if (strip.Parent != window)
                window.Controls.Add(strip);
            strip.Visible = true;
            if (!toolbar.Visible)
            {
                window.Hide();
                return;
            }
            if (owner != null && !owner.Visible)
            {
                EventHandler shown = null;
                shown = (s, e) =>
                {
                    owner.VisibleChanged -= shown;
                    if (toolbar.floatForm == window && toolbar.Visible)
                        LayoutToolbar(toolbar, false);
                };
                owner.VisibleChanged += shown;
                return;
            }
            if (owner != null && window.Owner != owner)
                window.Owner = owner;
            window.Show();
        }

        private void StripMouseUp(object sender, MouseEventArgs e)
        {
            ToolStrip strip = (ToolStrip)sender;
            if (e.Button == MouseButtons.Right && strip.GetItemAt(e.Location) == null)
                ShowToolbarList(strip, e.Location);
        }

        /// <summary>The right-click menu of the toolbar areas: show/hide toolbars, lock, customize.</summary>
        internal void ShowToolbarList(Control control, Point location)
        {
            if (toolbarListMenu == null)
                toolbarListMenu = new ContextMenuStrip();
            toolbarListMenu.Items.Clear();
            foreach (UltraToolbar toolbar in Toolbars)
            {
                if (!toolbar.ShowInToolbarList || !toolbar.SettingsResolved.AllowHidingResolved)
                    continue;
                UltraToolbar target = toolbar;
                ToolStripMenuItem item = new ToolStripMenuItem(toolbar.Text.Length > 0 ? toolbar.Text : toolbar.Key);
                item.Checked = toolbar.Visible;
                item.Click += delegate { target.Visible = !target.Visible; };
                toolbarListMenu.Items.Add(item);
            }
            if ((RuntimeCustomizationOptions & RuntimeCustomizationOptions.AllowLockToolbars) != 0 || lockToolbars)
            {
                if (toolbarListMenu.Items.Count > 0)
                    toolbarListMenu.Items.Add(new ToolStripSeparator());
                ToolStripMenuItem lockItem = new ToolStripMenuItem(Resources.Customizer.Get("LockToolbars", "Lock the Toolbars"));
                lockItem.Checked = lockToolbars;
                lockItem.Click += delegate { LockToolbars = !LockToolbars; };
                toolbarListMenu.Items.Add(lockItem);
            }
            if ((RuntimeCustomizationOptions & RuntimeCustomizationOptions.AllowCustomizeDialog) != 0)
            {
                ToolStripMenuItem customize = new ToolStripMenuItem(Resources.Customizer.Get("Customize", "Customize..."));
                customize.Click += delegate { ShowCustomizeDialog(); };
                toolbarListMenu.Items.Add(customize);
            }
            if (toolbarListMenu.Items.Count > 0)
                toolbarListMenu.Show(control, location);
        }

        /// <summary>A small dialog listing the toolbars to show or hide.</summary>
        private void ShowCustomizeDialog()
        {
            BeforeDisplayCustomizeDialogEventArgs args = new BeforeDisplayCustomizeDialogEventArgs();
            if (BeforeDisplayCustomizeDialog != null)
                BeforeDisplayCustomizeDialog(this, args);
            if (args.Cancel)
                return;
            using (Form dialog = new Form())
            {
                dialog.Text = Resources.Customizer.Get("Customize", "Customize").Replace("&", "").TrimEnd('.');
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MinimizeBox = dialog.MaximizeBox = false;
                dialog.ShowInTaskbar = false;
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.ClientSize = new Size(260, 240);
                CheckedListBox list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true };
                List<UltraToolbar> shown = Toolbars.Where(t => t.SettingsResolved.AllowHidingResolved && t.SettingsResolved.AllowCustomizeResolved).ToList();
                foreach (UltraToolbar toolbar in shown)
                    list.Items.Add(toolbar.Text.Length > 0 ? toolbar.Text : toolbar.Key, toolbar.Visible);
                Button close = new Button { Text = "OK", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };
                dialog.Controls.Add(list);
                dialog.Controls.Add(close);
                dialog.AcceptButton = close;
                if (dialog.ShowDialog(dockWithinContainer as IWin32Window) == DialogResult.OK)
                    for (int i = 0; i < shown.Count; i++)
                        shown[i].Visible = list.GetItemChecked(i);
            }
            if (AfterCustomizeDialogClosed != null)
                AfterCustomizeDialogClosed(this, EventArgs.Empty);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (UltraToolbar toolbar in Toolbars)
                    DetachToolbar(toolbar);
                foreach (ControlContainerTool tool in Tools.OfType<ControlContainerTool>())
                    if (tool.Control != null)
                        tool.Control.Dispose();
                if (contextStrip != null)
                    contextStrip.Dispose();
                if (toolbarListMenu != null)
                    toolbarListMenu.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>An edge of the form holding docked toolbars in rows (DockedRow) ordered by DockedColumn.</summary>
    public class UltraToolbarsDockArea : Control
    {
        private UltraToolbarsManager manager;
        private bool arranging;

        public UltraToolbarsDockArea(DockedPosition position)
        {
            Position = position;
            switch (position)
            {
                case DockedPosition.Left: Dock = DockStyle.Left; break;
                case DockedPosition.Right: Dock = DockStyle.Right; break;
                case DockedPosition.Bottom: Dock = DockStyle.Bottom; break;
                default: Dock = DockStyle.Top; break;
            }
            Size = new Size(0, 0);
        }

        internal DockedPosition Position { get; private set; }

        public UltraToolbarsManager ToolbarsManager
        {
            get { return manager; }
            set
            {
                manager = value;
                if (value != null)
                    value.RegisterArea(this);
            }
        }

        private bool Horizontal
        {
            get { return Position == DockedPosition.Top || Position == DockedPosition.Bottom; }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            ArrangeStrips();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Right && manager != null)
                manager.ShowToolbarList(this, e.Location);
        }

        /// <summary>Lays the visible strips out in rows and sizes the area to fit them.</summary>
        internal void ArrangeStrips()
        {
            if (arranging)
                return;
            arranging = true;
            try
            {
                List<ToolStrip> strips = Controls.OfType<ToolStrip>().Where(s => s.Tag is UltraToolbar && ((UltraToolbar)s.Tag).Visible).ToList();
                // A toolbar that fills its row has that row to itself, after the others of its row.
                var rows = strips.GroupBy(s => Tuple.Create(Row(s), ((UltraToolbar)s.Tag).Settings.FillEntireRow == DefaultableBoolean.True || ((UltraToolbar)s.Tag).IsMainMenuBar)).OrderBy(g => g.Key);
                int offset = 0;
                foreach (var row in rows)
                {
                    int along = 0, thickness = 0;
                    foreach (ToolStrip strip in row.OrderBy(s => ((UltraToolbar)s.Tag).DockedColumn))
                    {
                        UltraToolbar toolbar = (UltraToolbar)strip.Tag;
                        strip.Dock = DockStyle.None;
                        strip.LayoutStyle = Horizontal ? (strip is StatusStrip ? ToolStripLayoutStyle.Table : ToolStripLayoutStyle.HorizontalStackWithOverflow)
                            : ToolStripLayoutStyle.VerticalStackWithOverflow;
                        Size preferred = PreferredSize(strip);
                        bool fill = row.Key.Item2;
                        along = Math.Max(along, Math.Max(0, toolbar.DockedColumn));
                        int extent = Horizontal ? ClientSize.Width : ClientSize.Height;
                        int length = fill ? Math.Max(extent - along, 0) : (Horizontal ? preferred.Width : preferred.Height);
                        int depth = Horizontal ? preferred.Height : preferred.Width;
                        strip.Bounds = Horizontal ? new Rectangle(along, offset, length, depth) : new Rectangle(offset, along, depth, length);
                        along += length;
                        thickness = Math.Max(thickness, depth);
                    }
                    offset += thickness;
                }
                if (Horizontal && Height != offset)
                    Height = offset;
                else if (!Horizontal && Width != offset)
                    Width = offset;
            }
            finally
            {
                arranging = false;
            }
        }

        /// <summary>Size of a strip from its items (the strip's own preferred size is unreliable when not auto-sized).</summary>
        private Size PreferredSize(ToolStrip strip)
        {
            int length = strip.Padding.Horizontal + (strip.GripStyle == ToolStripGripStyle.Visible ? 8 : 0) + 4, depth = 16;
            foreach (ToolStripItem item in strip.Items)
            {
                if (!item.Available)
                    continue;
                // As the strip's own layout measures it (a hosted control is sized to its contents).
                Size size = item.GetPreferredSize(Size.Empty);
                length += (Horizontal ? size.Width : size.Height) + item.Margin.Horizontal;
                depth = Math.Max(depth, (Horizontal ? size.Height : size.Width) + item.Margin.Vertical);
            }
            depth += strip.Padding.Vertical + 2;
            return Horizontal ? new Size(length, depth) : new Size(depth, length);
        }

        private static int Row(ToolStrip strip)
        {
            UltraToolbar toolbar = (UltraToolbar)strip.Tag;
            return toolbar.IsMainMenuBar ? int.MinValue : toolbar.DockedRow;
        }
    }
}
