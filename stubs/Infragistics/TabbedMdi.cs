// Stand-in for the Infragistics UltraWinTabbedMdi API: UltraTabbedMdiManager keeps a tab per MDI
// child form of its MdiParent, in tab groups laid out side by side (or stacked) inside the
// MdiClient. Each group paints its tab headers on the MdiClient and shows its selected form
// below them; hidden forms' tabs are kept in HiddenTabs. Written from the Zallara shell's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Infragistics.Win;

namespace Infragistics.Win.UltraWinTabbedMdi
{
    public enum RelativePosition { Before, After }
    public enum MdiClientBorderStyle { Default, Single }
    public enum ViewStyle { Standard, Excel, OutlookGroups, VisualStudio2005 }
    public enum MdiTabDragStyle { Default, None }

    public delegate void MdiTabGroupEventHandler(object sender, MdiTabGroupEventArgs e);

    public class MdiTabGroupEventArgs : EventArgs
    {
        public MdiTabGroupEventArgs(MdiTabGroup tabGroup)
        {
            TabGroup = tabGroup;
        }

        public MdiTabGroup TabGroup { get; private set; }
    }

    public class MdiTabGroupSettings
    {
        /// <summary>
        /// ShowTabListButton is stored but never read in this stub, so no tab list button is drawn,
        /// unlike the Infragistics tab group, which can show a button listing its tabs.
        /// </summary>
        public DefaultableBoolean ShowTabListButton { get; set; }
    }

    public class MdiTabSettings
    {
        public DefaultableBoolean AllowClose { get; set; }
        /// <summary>
        /// In this stub tabs cannot be dragged at all: setting AllowDrag to None only turns off the
        /// right-click move menu, whereas the Infragistics manager lets tabs be dragged between and
        /// out of groups.
        /// </summary>
        public MdiTabDragStyle AllowDrag { get; set; }
    }

    public class MdiTabsCollection : IEnumerable<MdiTab>
    {
        internal readonly List<MdiTab> List = new List<MdiTab>();

        public int Count { get { return List.Count; } }
        public MdiTab this[int index] { get { return List[index]; } }

        public IEnumerator<MdiTab> GetEnumerator()
        {
            return List.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class MdiTabGroupsCollection : IEnumerable<MdiTabGroup>
    {
        internal readonly List<MdiTabGroup> List = new List<MdiTabGroup>();

        public int Count { get { return List.Count; } }
        public MdiTabGroup this[int index] { get { return List[index]; } }

        public IEnumerator<MdiTabGroup> GetEnumerator()
        {
            return List.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>The tab of one MDI child form.</summary>
    public class MdiTab
    {
        private readonly UltraTabbedMdiManager manager;

        internal MdiTab(UltraTabbedMdiManager manager, Form form)
        {
            this.manager = manager;
            Form = form;
        }

        public Form Form { get; private set; }
        public object Tag { get; set; }
        public MdiTabGroup TabGroup { get; internal set; }
        internal Rectangle HeaderBounds;

        public int Index
        {
            get { return TabGroup != null ? TabGroup.Tabs.List.IndexOf(this) : manager.HiddenTabs.List.IndexOf(this); }
        }

        public void Close()
        {
            Form.Close();
        }

        public void MoveToGroup(MdiTabGroup group)
        {
            MoveToGroup(group, group.Tabs.Count);
        }

        public void MoveToGroup(MdiTabGroup group, int index)
        {
            manager.Move(this, group, index);
        }

        public MdiTabGroup MoveToNewGroup()
        {
            return MoveToNewGroup(manager.TabGroups.Count > 0 ? manager.TabGroups[manager.TabGroups.Count - 1] : null, RelativePosition.After);
        }

        public MdiTabGroup MoveToNewGroup(MdiTabGroup relativeGroup, RelativePosition position)
        {
            int index = relativeGroup == null ? manager.TabGroups.Count : manager.TabGroups.List.IndexOf(relativeGroup);
            if (index < 0)
                index = manager.TabGroups.Count;
            else if (relativeGroup != null && position == RelativePosition.After)
                index++;
            MdiTabGroup group = manager.CreateGroup(index);
            manager.Move(this, group, 0);
            return group;
        }
    }

    /// <summary>A group of tabs showing its selected tab's form.</summary>
    public class MdiTabGroup
    {
        private MdiTab selectedTab;

        internal MdiTabGroup(UltraTabbedMdiManager manager)
        {
            Manager = manager;
            Tabs = new MdiTabsCollection();
            TabGroups = new MdiTabGroupsCollection();
        }

        public UltraTabbedMdiManager Manager { get; private set; }
        /// <summary>
        /// In this stub Parent is always null and TabGroups is never filled, so every group sits
        /// directly in the manager's TabGroups and HasTabGroups is always false; the Infragistics
        /// class can nest groups and returns the containing group here.
        /// </summary>
        public MdiTabGroup Parent { get { return null; } }
        public MdiTabsCollection Tabs { get; private set; }
        public MdiTabGroupsCollection TabGroups { get; private set; }
        public bool HasTabs { get { return Tabs.Count > 0; } }
        public bool HasTabGroups { get { return TabGroups.Count > 0; } }
        public object Tag { get; set; }
        public Orientation TabGroupOrientation { get { return Manager.Orientation; } }
        internal Rectangle Bounds, HeaderBounds;

        /// <summary>Width (groups side by side) or height (stacked groups) of the group; 0 shares equally.</summary>
        public int Extent { get; set; }

        public MdiTab SelectedTab
        {
            get { return selectedTab != null && Tabs.List.Contains(selectedTab) ? selectedTab : Tabs.List.FirstOrDefault(); }
            set
            {
                selectedTab = value;
                Manager.LayoutTabs();
                if (value != null && value.Form.Visible && !value.Form.IsDisposed)
                    value.Form.Activate();
            }
        }

        internal void SetSelected(MdiTab tab)
        {
            selectedTab = tab;
        }
    }

    /// <summary>Shows the MDI children of MdiParent as tabs in tab groups.</summary>
    public class UltraTabbedMdiManager : Component
    {
        private const int HeaderHeight = 22;
        private readonly Dictionary<Form, MdiTab> tabs = new Dictionary<Form, MdiTab>();
        private Form mdiParent;
        private MdiClient client;
        private Orientation orientation = Orientation.Vertical;
        private int updateCount;
        private bool arranging;

        public event MdiTabGroupEventHandler InitializeTabGroup;

        public UltraTabbedMdiManager()
        {
            TabGroups = new MdiTabGroupsCollection();
            HiddenTabs = new MdiTabsCollection();
            TabGroupSettings = new MdiTabGroupSettings();
            TabSettings = new MdiTabSettings();
        }

        public UltraTabbedMdiManager(IContainer container) : this()
        {
            if (container != null)
                container.Add(this);
        }

        public MdiTabGroupsCollection TabGroups { get; private set; }
        public MdiTabsCollection HiddenTabs { get; private set; }
        public MdiTabGroupSettings TabGroupSettings { get; private set; }
        public MdiTabSettings TabSettings { get; private set; }
        /// <summary>
        /// BorderStyle, SplitterBorderStyle and ViewStyle are only stored in this stub and nothing
        /// reads them, so they change no drawing, while the Infragistics manager paints the MDI
        /// area, splitters and tabs according to them.
        /// </summary>
        public MdiClientBorderStyle BorderStyle { get; set; }
        public UIElementBorderStyle SplitterBorderStyle { get; set; }
        public ViewStyle ViewStyle { get; set; }

        /// <summary>Groups side by side (Vertical) or stacked one above the other (Horizontal).</summary>
        public Orientation Orientation
        {
            get { return orientation; }
            set { orientation = value; LayoutTabs(); }
        }

        public Form MdiParent
        {
            get { return mdiParent; }
            set
            {
                if (mdiParent != null)
                    mdiParent.MdiChildActivate -= ParentMdiChildActivate;
                mdiParent = value;
                if (value != null)
                    value.MdiChildActivate += ParentMdiChildActivate;
                AttachClient();
            }
        }

        public void BeginUpdate()
        {
            updateCount++;
        }

        public void EndUpdate()
        {
            if (updateCount > 0 && --updateCount == 0)
                LayoutTabs();
        }

        public MdiTab TabFromForm(Form form)
        {
            AttachClient();
            MdiTab tab;
            return form != null && tabs.TryGetValue(form, out tab) ? tab : null;
        }

        private void AttachClient()
        {
            MdiClient found = mdiParent == null ? null : mdiParent.Controls.OfType<MdiClient>().FirstOrDefault();
            if (found == client)
                return;
            if (client != null)
            {
                client.ControlAdded -= ClientControlAdded;
                client.ControlRemoved -= ClientControlRemoved;
                client.Paint -= ClientPaint;
                client.MouseDown -= ClientMouseDown;
                client.Resize -= ClientResize;
            }
            client = found;
            if (client == null)
                return;
            client.ControlAdded += ClientControlAdded;
            client.ControlRemoved += ClientControlRemoved;
            client.Paint += ClientPaint;
            client.MouseDown += ClientMouseDown;
            client.Resize += ClientResize;
            foreach (Form child in client.Controls.OfType<Form>())
                AddForm(child);
        }

        private void ClientControlAdded(object sender, ControlEventArgs e)
        {
            Form form = e.Control as Form;
            if (form != null)
                AddForm(form);
        }

        private void ClientControlRemoved(object sender, ControlEventArgs e)
        {
            Form form = e.Control as Form;
            MdiTab tab;
            if (form == null || !tabs.TryGetValue(form, out tab))
                return;
            tabs.Remove(form);
            form.VisibleChanged -= FormVisibleChanged;
            form.TextChanged -= FormTextChanged;
            Detach(tab);
            HiddenTabs.List.Remove(tab);
            LayoutTabs();
        }

        private void AddForm(Form form)
        {
            if (tabs.ContainsKey(form))
                return;
            MdiTab tab = new MdiTab(this, form);
            tabs[form] = tab;
            form.VisibleChanged += FormVisibleChanged;
            form.TextChanged += FormTextChanged;
            if (form.Visible)
                ShowTab(tab);
            else
                HiddenTabs.List.Add(tab);
        }

        private void FormTextChanged(object sender, EventArgs e)
        {
            if (client != null)
                client.Invalidate();
        }

        private void FormVisibleChanged(object sender, EventArgs e)
        {
            MdiTab tab;
            Form form = (Form)sender;
            if (!tabs.TryGetValue(form, out tab))
                return;
            if (form.Visible && tab.TabGroup == null)
            {
                HiddenTabs.List.Remove(tab);
                ShowTab(tab);
            }
            else if (form.Visible)
                LayoutTabs();
            else if (!form.Visible && tab.TabGroup != null && !arranging)
            {
                Detach(tab);
                HiddenTabs.List.Add(tab);
                LayoutTabs();
            }
        }

        /// <summary>Puts a newly shown tab in the active group (a new group when there is none).</summary>
        private void ShowTab(MdiTab tab)
        {
            MdiTab active = mdiParent != null && mdiParent.ActiveMdiChild != null ? TabFromFormNoAttach(mdiParent.ActiveMdiChild) : null;
            MdiTabGroup group = active != null && active.TabGroup != null ? active.TabGroup
                : TabGroups.Count > 0 ? TabGroups[0] : CreateGroup(0);
            Move(tab, group, group.Tabs.Count);
        }

        private MdiTab TabFromFormNoAttach(Form form)
        {
            MdiTab tab;
            return tabs.TryGetValue(form, out tab) ? tab : null;
        }

        internal MdiTabGroup CreateGroup(int index)
        {
            MdiTabGroup group = new MdiTabGroup(this);
            TabGroups.List.Insert(Math.Max(0, Math.Min(index, TabGroups.Count)), group);
            if (InitializeTabGroup != null)
                InitializeTabGroup(this, new MdiTabGroupEventArgs(group));
            return group;
        }

        /// <summary>Moves a tab into a group at an index; groups left empty are removed.</summary>
        internal void Move(MdiTab tab, MdiTabGroup group, int index)
        {
            if (!tab.Form.Visible && !tab.Form.IsDisposed)
            {
                arranging = true;
                try
                {
                    tab.Form.Show();
                }
                finally
                {
                    arranging = false;
                }
            }
            HiddenTabs.List.Remove(tab);
            if (tab.TabGroup == group && group.Tabs.List.IndexOf(tab) < index)
                index--;
            Detach(tab);
            group.Tabs.List.Insert(Math.Max(0, Math.Min(index, group.Tabs.Count)), tab);
            tab.TabGroup = group;
            group.SetSelected(tab);
            LayoutTabs();
        }

        private void Detach(MdiTab tab)
        {
            MdiTabGroup group = tab.TabGroup;
            if (group == null)
                return;
            group.Tabs.List.Remove(tab);
            tab.TabGroup = null;
            if (group.Tabs.Count == 0)
                TabGroups.List.Remove(group);
        }

        private void ParentMdiChildActivate(object sender, EventArgs e)
        {
            Form active = mdiParent.ActiveMdiChild;
            MdiTab tab = active == null ? null : TabFromFormNoAttach(active);
            if (tab != null && tab.TabGroup != null && tab.TabGroup.SelectedTab != tab)
            {
                tab.TabGroup.SetSelected(tab);
                LayoutTabs();
            }
        }

        private void ClientResize(object sender, EventArgs e)
        {
            LayoutTabs();
        }

        /// <summary>Splits the client area among the groups and places each group's forms under its headers.</summary>
        internal void LayoutTabs()
        {
            if (client == null || updateCount > 0 || arranging)
                return;
            arranging = true;
            try
            {
                Rectangle area = client.ClientRectangle;
                bool sideBySide = orientation == Orientation.Vertical;
                int total = sideBySide ? area.Width : area.Height;
                int count = TabGroups.Count, offset = 0;
                for (int i = 0; i < count; i++)
                {
                    MdiTabGroup group = TabGroups[i];
                    int remaining = total - offset;
                    int length = i == count - 1 ? remaining : group.Extent > 0 ? Math.Min(group.Extent, remaining) : remaining / (count - i);
                    group.Bounds = sideBySide ? new Rectangle(offset, 0, length, area.Height) : new Rectangle(0, offset, area.Width, length);
                    if (i < count - 1 && group.Extent <= 0)
                        group.Extent = length;
                    offset += length;
                    group.HeaderBounds = new Rectangle(group.Bounds.X, group.Bounds.Y, group.Bounds.Width, HeaderHeight);
                    // The 3-pixel gap left between groups is not a working splitter in this stub:
                    // no mouse handling resizes groups, so Extent changes only from code or the
                    // first layout, unlike the Infragistics manager, whose splitter bars the user
                    // can drag.
                    Rectangle content = Rectangle.FromLTRB(group.Bounds.Left, group.Bounds.Top + HeaderHeight, group.Bounds.Right - (i < count - 1 && sideBySide ? 3 : 0), group.Bounds.Bottom - (i < count - 1 && !sideBySide ? 3 : 0));
                    MdiTab selected = group.SelectedTab;
                    foreach (MdiTab tab in group.Tabs.List)
                    {
                        Form form = tab.Form;
                        if (form.IsDisposed)
                            continue;
                        if (form.WindowState != FormWindowState.Normal)
                            form.WindowState = FormWindowState.Normal;
                        form.Bounds = content;
                    }
                    if (selected != null && !selected.Form.IsDisposed)
                        selected.Form.BringToFront();
                }
            }
            finally
            {
                arranging = false;
            }
            client.Invalidate();
        }

        private void ClientPaint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Font font = client.Font;
            foreach (MdiTabGroup group in TabGroups.List)
            {
                g.FillRectangle(SystemBrushes.Control, group.HeaderBounds);
                int x = group.HeaderBounds.Left + 2;
                MdiTab selected = group.SelectedTab;
                foreach (MdiTab tab in group.Tabs.List)
                {
                    string text = tab.Form.Text;
                    int width = Math.Min(200, TextRenderer.MeasureText(text, font).Width + (AllowClose ? 26 : 12));
                    tab.HeaderBounds = new Rectangle(x, group.HeaderBounds.Top + 2, width, HeaderHeight - 2);
                    g.FillRectangle(tab == selected ? SystemBrushes.Window : SystemBrushes.ControlLight, tab.HeaderBounds);
                    g.DrawRectangle(SystemPens.ControlDark, tab.HeaderBounds);
                    TextRenderer.DrawText(g, text, font, new Rectangle(x + 4, tab.HeaderBounds.Top, width - (AllowClose ? 20 : 6), tab.HeaderBounds.Height),
                        SystemColors.ControlText, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.Left);
                    if (AllowClose && tab == selected)
                        TextRenderer.DrawText(g, "\u00d7", font, CloseBounds(tab), SystemColors.ControlText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    x += width + 1;
                }
            }
        }

        private bool AllowClose
        {
            get { return TabSettings.AllowClose != DefaultableBoolean.False; }
        }

        private static Rectangle CloseBounds(MdiTab tab)
        {
            return new Rectangle(tab.HeaderBounds.Right - 18, tab.HeaderBounds.Top, 16, tab.HeaderBounds.Height);
        }

        private void ClientMouseDown(object sender, MouseEventArgs e)
        {
            foreach (MdiTabGroup group in TabGroups)
            {
                foreach (MdiTab tab in group.Tabs)
                {
                    if (!tab.HeaderBounds.Contains(e.Location))
                        continue;
                    if (e.Button == MouseButtons.Left)
                    {
                        if (AllowClose && tab == group.SelectedTab && CloseBounds(tab).Contains(e.Location))
                            tab.Close();
                        else
                            group.SelectedTab = tab;
                    }
                    else if (e.Button == MouseButtons.Right && TabSettings.AllowDrag != MdiTabDragStyle.None)
                        ShowTabMenu(tab, e.Location);
                    return;
                }
            }
        }

        /// <summary>Tab context menu: move the tab to a new group or to the next/previous group.</summary>
        private void ShowTabMenu(MdiTab tab, Point location)
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            int index = TabGroups.List.IndexOf(tab.TabGroup);
            if (tab.TabGroup.Tabs.Count > 1)
                menu.Items.Add("New Tab Group", null, delegate { tab.MoveToNewGroup(tab.TabGroup, RelativePosition.After); });
            if (index < TabGroups.Count - 1)
                menu.Items.Add("Move to Next Tab Group", null, delegate { tab.MoveToGroup(TabGroups[index + 1]); });
            if (index > 0)
                menu.Items.Add("Move to Previous Tab Group", null, delegate { tab.MoveToGroup(TabGroups[index - 1]); });
            if (menu.Items.Count == 0)
            {
                menu.Dispose();
                return;
            }
            menu.Closed += delegate { client.BeginInvoke((Action)menu.Dispose); };
            menu.Show(client, location);
        }
    }
}
