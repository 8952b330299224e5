// Stand-in for the Infragistics UltraWinToolbars tool model: root tools registered on a toolbars
// manager, tool instances placed on toolbars and popup menus (sharing the root's SharedProps),
// the tool kinds the Zallara shell uses, and their collections. Each placed instance is shown
// as a real ToolStripItem built by the manager (see ToolbarsManager.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Infragistics.Shared;
using Infragistics.Win;

namespace Infragistics.Win.UltraWinToolbars
{
    /// <summary>
    /// Models toolbar tools as root tools held in a manager's RootToolsCollection, plus instances
    /// placed in a toolbar's or popup menu's ToolsCollection. Each instance finds its root by key
    /// and caches it until that root leaves the manager. Shared state (caption, checked state,
    /// combo value, text, hosted control) lives on the root, and per-placement overrides live in
    /// InstanceProps and the Customized properties. The Resolved getters merge these in the order
    /// customized, instance, shared, then the toolbar setting. Setters report through
    /// OnSharedChanged or OnInstanceChanged, which raise the property-change notification and, when
    /// a manager is reachable, ask it to refresh the strip items of the root's instances or of the
    /// one instance. A tool with no manager only raises the notification.
    /// </summary>
    public enum ToolDisplayStyle { Default, DefaultForToolType, ImageOnlyOnToolbars, TextOnlyAlways, TextOnlyInMenus, ImageAndText }

    public enum StateButtonMenuDisplayStyle { DisplayToolImage, Check }

    /// <summary>
    /// Holds only ToolClick, unlike Infragistics' ToolbarEventIds, which lists many event ids; here
    /// RaiseToolClick asks EventManager.IsEnabled about ToolClick alone, and no other event checks
    /// it.
    /// </summary>
    public enum ToolbarEventIds { ToolClick }

    public enum PropertyIds
    {
        Text, IsFirstInGroup, Caption, Visible, Enabled, Image, Checked, Value, DisplayStyle, Tools, Toolbars,
        UseLargeImagesOnMenu, UseLargeImagesOnToolbar, LockToolbars, Style, ShowToolTips, ShowShortcutsInToolTips,
        MenuAnimationStyle, FloatingToolbarFadeDelay
    }

    public delegate void ToolClickEventHandler(object sender, ToolClickEventArgs e);
    public delegate void ToolEventHandler(object sender, ToolEventArgs e);
    public delegate void BeforeToolDropdownEventHandler(object sender, BeforeToolDropdownEventArgs e);
    public delegate void BeforeDisplayCustomizeDialogEventHandler(object sender, BeforeDisplayCustomizeDialogEventArgs e);

    /// <summary>
    /// Carries no Tool property in this stub, unlike Infragistics, where e.Tool gives the tool that
    /// raised the event; here handlers get the tool only as the sender, which is the instance or
    /// the root that raises the event.
    /// </summary>
    public class ToolEventArgs : EventArgs
    {
    }

    public class ToolClickEventArgs : ToolEventArgs
    {
    }

    public class BeforeToolDropdownEventArgs : ToolEventArgs
    {
        public BeforeToolDropdownEventArgs(Control sourceControl)
        {
            SourceControl = sourceControl;
        }

        public Control SourceControl { get; private set; }
        public bool Cancel { get; set; }
    }

    public class BeforeDisplayCustomizeDialogEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    /// <summary>Where an item of a placed tool is shown.</summary>
    internal enum ItemPlace { Menu, MenuBar, Toolbar, StatusBar }

    /// <summary>Small-image holder of a tool.</summary>
    public class ToolAppearances
    {
        private readonly Action changed;
        private Appearance appearance;

        internal ToolAppearances(Action changed)
        {
            this.changed = changed;
            Appearance = new Appearance();
        }

        public Appearance Appearance
        {
            get { return appearance; }
            set
            {
                if (appearance != null)
                    appearance.Changed -= OnChanged;
                appearance = value ?? new Appearance();
                appearance.Changed += OnChanged;
                changed();
            }
        }

        private void OnChanged(object sender, EventArgs e)
        {
            changed();
        }
    }

    /// <summary>Properties shared by a root tool and all its placed instances.</summary>
    public class SharedProps
    {
        private readonly ToolBase owner;
        private string caption = string.Empty, category = string.Empty, toolTipText = string.Empty;
        private bool enabled = true, visible = true, spring, showInCustomizer = true;
        private Shortcut shortcut, customizedShortcut;
        private ToolDisplayStyle displayStyle;

        internal SharedProps(ToolBase owner)
        {
            this.owner = owner;
            AppearancesSmall = new ToolAppearances(() => Changed(PropertyIds.Image));
            AllowMultipleInstances = true;
        }

        public ToolAppearances AppearancesSmall { get; private set; }
        public bool AllowMultipleInstances { get; set; }
        public string Category { get { return category; } set { category = value ?? string.Empty; } }
        public object Tag { get; set; }
        public bool ShowInCustomizer { get { return showInCustomizer; } set { showInCustomizer = value; } }
        public string Caption { get { return caption; } set { caption = value ?? string.Empty; Changed(PropertyIds.Caption); } }
        public string ToolTipText { get { return toolTipText; } set { toolTipText = value ?? string.Empty; Changed(PropertyIds.Caption); } }
        public bool Enabled { get { return enabled; } set { enabled = value; Changed(PropertyIds.Enabled); } }
        public bool Visible { get { return visible; } set { visible = value; Changed(PropertyIds.Visible); } }
        public bool Spring { get { return spring; } set { spring = value; Changed(PropertyIds.Visible); } }
        public Shortcut Shortcut { get { return shortcut; } set { shortcut = value; Changed(PropertyIds.Caption); } }
        public Shortcut CustomizedShortcut { get { return customizedShortcut; } set { customizedShortcut = value; Changed(PropertyIds.Caption); } }
        public ToolDisplayStyle DisplayStyle { get { return displayStyle; } set { displayStyle = value; Changed(PropertyIds.DisplayStyle); } }

        /// <summary>The root tool these properties belong to, or null if the owner is not a root tool.</summary>
        public ToolBase RootTool
        {
            get { return owner.IsRootTool ? owner : null; }
        }

        /// <summary>Placed instances of the root tool (the root itself excluded).</summary>
        public ToolBase[] ToolInstances
        {
            get
            {
                UltraToolbarsManager manager = owner.ToolbarsManager;
                return manager == null || !owner.IsRootTool ? new ToolBase[0] : manager.FindInstances(owner).ToArray();
            }
        }

        private void Changed(PropertyIds id)
        {
            owner.OnSharedChanged(id);
        }
    }

    /// <summary>Properties of one placed instance.</summary>
    public class InstanceProps
    {
        private readonly ToolBase owner;
        private string caption;
        private ToolDisplayStyle displayStyle;
        private bool isFirstInGroup;
        private DefaultableBoolean spring, visible;
        private int width = -1;

        internal InstanceProps(ToolBase owner)
        {
            this.owner = owner;
            AppearancesSmall = new ToolAppearances(() => owner.OnInstanceChanged(PropertyIds.Image));
        }

        public ToolAppearances AppearancesSmall { get; private set; }
        public string Caption { get { return caption; } set { caption = value; owner.OnInstanceChanged(PropertyIds.Caption); } }
        public ToolDisplayStyle DisplayStyle { get { return displayStyle; } set { displayStyle = value; owner.OnInstanceChanged(PropertyIds.DisplayStyle); } }
        public DefaultableBoolean Spring { get { return spring; } set { spring = value; owner.OnInstanceChanged(PropertyIds.Visible); } }
        public DefaultableBoolean Visible { get { return visible; } set { visible = value; owner.OnInstanceChanged(PropertyIds.Visible); } }
        public int Width { get { return width; } set { width = value; owner.OnInstanceChanged(PropertyIds.Visible); } }

        public bool IsFirstInGroup
        {
            get { return isFirstInGroup; }
            set
            {
                if (isFirstInGroup == value)
                    return;
                isFirstInGroup = value;
                owner.OnInstanceChanged(PropertyIds.IsFirstInGroup);
                if (owner.ParentCollection != null)
                    owner.ParentCollection.OnChanged();
            }
        }
    }

    /// <summary>Base of every tool. A tool in a manager's Tools is a root tool; one in a toolbar's or
    /// popup menu's Tools is an instance that shares the root tool's SharedProps (linked by key).</summary>
    public abstract class ToolBase : KeyedSubObjectBase
    {
        private readonly SharedProps sharedProps;
        private readonly InstanceProps instanceProps;
        private ToolBase root;
        private string customizedCaption;
        private ToolDisplayStyle customizedDisplayStyle;
        private Image customizedImage;
        private DefaultableBoolean customizedVisible;
        internal ToolsCollectionBase parentCollection;

        public event ToolClickEventHandler ToolClick;

        protected ToolBase(string key) : base(key)
        {
            sharedProps = new SharedProps(this);
            instanceProps = new InstanceProps(this);
        }

        public SharedProps SharedProps { get { return RootResolved.sharedProps; } }
        public InstanceProps InstanceProps { get { return instanceProps; } }
        public ToolsCollectionBase ParentCollection { get { return parentCollection; } }
        public int Index { get { return parentCollection == null ? -1 : parentCollection.IndexOf(this); } }
        public bool IsRootTool { get { return parentCollection is RootToolsCollection; } }
        public bool OwnerIsNull { get { return parentCollection == null; } }
        public bool OwnerIsMenu { get { return OwningMenu != null; } }
        public bool OwnerIsToolbar { get { return OwningToolbar != null; } }
        public UltraToolbarsManager ToolbarsManager { get { return parentCollection == null ? null : parentCollection.ToolbarsManager; } }

        public PopupMenuTool OwningMenu
        {
            get { return parentCollection is ToolsCollection ? ((ToolsCollection)parentCollection).Owner as PopupMenuTool : null; }
        }

        public UltraToolbar OwningToolbar
        {
            get { return parentCollection is ToolsCollection ? ((ToolsCollection)parentCollection).Owner as UltraToolbar : null; }
        }

        public string CustomizedCaption { get { return customizedCaption; } set { customizedCaption = value; OnInstanceChanged(PropertyIds.Caption); } }
        public ToolDisplayStyle CustomizedDisplayStyle { get { return customizedDisplayStyle; } set { customizedDisplayStyle = value; OnInstanceChanged(PropertyIds.DisplayStyle); } }
        public Image CustomizedImage { get { return customizedImage; } set { customizedImage = value; OnInstanceChanged(PropertyIds.Image); } }
        public DefaultableBoolean CustomizedVisible { get { return customizedVisible; } set { customizedVisible = value; OnInstanceChanged(PropertyIds.Visible); } }

        public string CaptionResolved
        {
            get { return !string.IsNullOrEmpty(customizedCaption) ? customizedCaption : instanceProps.Caption ?? SharedProps.Caption; }
        }

        public string ToolTipTextResolved
        {
            get { return SharedProps.ToolTipText.Length > 0 ? SharedProps.ToolTipText : CaptionResolved.Replace("&", ""); }
        }

        public Shortcut ShortcutResolved
        {
            get { return SharedProps.CustomizedShortcut != Shortcut.None ? SharedProps.CustomizedShortcut : SharedProps.Shortcut; }
        }

        public bool IsFirstInGroupResolved { get { return instanceProps.IsFirstInGroup; } }

        public bool VisibleResolved
        {
            get
            {
                if (customizedVisible != DefaultableBoolean.Default)
                    return customizedVisible == DefaultableBoolean.True;
                return Defaultable.Resolve(instanceProps.Visible, SharedProps.Visible);
            }
        }

        public ToolDisplayStyle DisplayStyleResolved
        {
            get
            {
                if (customizedDisplayStyle != ToolDisplayStyle.Default)
                    return customizedDisplayStyle;
                if (instanceProps.DisplayStyle != ToolDisplayStyle.Default)
                    return instanceProps.DisplayStyle;
                if (SharedProps.DisplayStyle != ToolDisplayStyle.Default)
                    return SharedProps.DisplayStyle;
                UltraToolbar toolbar = OwningToolbar;
                if (toolbar != null && toolbar.Settings.ToolDisplayStyle != ToolDisplayStyle.Default)
                    return toolbar.Settings.ToolDisplayStyle;
                return ToolDisplayStyle.DefaultForToolType;
            }
        }

        /// <summary>Whether this placed instance shows its image where it sits.</summary>
        public bool InstanceDisplaysImage
        {
            get { return !OwnerIsNull && !IsRootTool && ImageResolved != null && ShowsImage(PlaceOf()); }
        }

        /// <summary>Whether this placed instance shows its caption where it sits.</summary>
        public bool InstanceDisplaysText
        {
            get { return !OwnerIsNull && !IsRootTool && ShowsText(PlaceOf()); }
        }

        internal Image ImageResolved
        {
            get
            {
                return customizedImage ?? instanceProps.AppearancesSmall.Appearance.Image as Image
                    ?? SharedProps.AppearancesSmall.Appearance.Image as Image;
            }
        }

        internal bool SpringResolved
        {
            get { return Defaultable.Resolve(instanceProps.Spring, SharedProps.Spring); }
        }

        /// <summary>The root tool of this instance (found by key in the manager), or the tool itself.</summary>
        internal ToolBase RootResolved
        {
            get
            {
                if (IsRootTool)
                    return this;
                UltraToolbarsManager manager = ToolbarsManager;
                if (root != null && root.IsRootTool && (manager == null || root.ToolbarsManager == manager))
                    return root;
                root = manager != null && manager.Tools.Exists(Key) ? manager.Tools[Key] : null;
                return root ?? this;
            }
        }

        internal ItemPlace PlaceOf()
        {
            UltraToolbar toolbar = OwningToolbar;
            if (toolbar == null)
                return ItemPlace.Menu;
            return toolbar.IsMainMenuBar ? ItemPlace.MenuBar : toolbar.IsStatusBar ? ItemPlace.StatusBar : ItemPlace.Toolbar;
        }

        internal bool ShowsImage(ItemPlace place)
        {
            ToolDisplayStyle style = DisplayStyleResolved;
            if (place == ItemPlace.Menu)
                return style != ToolDisplayStyle.TextOnlyAlways;
            return style != ToolDisplayStyle.TextOnlyAlways && style != ToolDisplayStyle.TextOnlyInMenus;
        }

        internal bool ShowsText(ItemPlace place)
        {
            ToolDisplayStyle style = DisplayStyleResolved;
            if (place == ItemPlace.Menu || ImageResolved == null)
                return true;
            switch (style)
            {
                case ToolDisplayStyle.ImageAndText:
                case ToolDisplayStyle.TextOnlyAlways:
                case ToolDisplayStyle.TextOnlyInMenus:
                    return true;
                case ToolDisplayStyle.DefaultForToolType:
                    return place == ItemPlace.MenuBar || place == ItemPlace.StatusBar;
                default:
                    return false;
            }
        }

        internal ToolBase CreateInstance()
        {
            ToolBase instance = (ToolBase)Activator.CreateInstance(GetType(), Key);
            instance.root = this;
            return instance;
        }

        internal void OnSharedChanged(PropertyIds id)
        {
            ToolBase rootTool = RootResolved;
            rootTool.NotifyPropChange(id);
            UltraToolbarsManager manager = rootTool.ToolbarsManager;
            if (manager != null)
                manager.RefreshItems(rootTool, true);
        }

        internal void OnInstanceChanged(PropertyIds id)
        {
            NotifyPropChange(id);
            UltraToolbarsManager manager = ToolbarsManager;
            if (manager != null)
                manager.RefreshItems(this, false);
        }

        protected virtual void OnToolClick(ToolClickEventArgs e)
        {
            if (ToolClick != null)
                ToolClick(this, e);
        }

        /// <summary>Raises ToolClick on this instance and on its root tool.</summary>
        internal void RaiseToolClick()
        {
            UltraToolbarsManager manager = ToolbarsManager;
            if (manager != null && !manager.EventManager.IsEnabled(ToolbarEventIds.ToolClick))
                return;
            ToolClickEventArgs e = new ToolClickEventArgs();
            ToolBase rootTool = RootResolved;
            if (rootTool != this)
                OnToolClick(e);
            rootTool.OnToolClick(e);
        }

        /// <summary>Creates the strip item showing this instance in the given place.</summary>
        internal virtual ToolStripItem CreateItem(ItemPlace place)
        {
            ToolStripItem item = place == ItemPlace.Menu || place == ItemPlace.MenuBar
                ? (ToolStripItem)new ToolStripMenuItem() : new ToolStripButton();
            item.Click += delegate { OnItemClick(); };
            return item;
        }

        internal virtual void OnItemClick()
        {
            RaiseToolClick();
        }

        /// <summary>Applies the resolved properties to a strip item of this instance.</summary>
        internal virtual void UpdateItem(ToolStripItem item, ItemPlace place)
        {
            SharedProps shared = SharedProps;
            UltraToolbarsManager manager = ToolbarsManager;
            bool textItem = item is ToolStripControlHost;
            if (!textItem)
            {
                item.Text = CaptionResolved;
                Image image = ImageResolved;
                bool showImage = image != null && ShowsImage(place);
                item.Image = showImage ? image : null;
                item.DisplayStyle = showImage && ShowsText(place) ? ToolStripItemDisplayStyle.ImageAndText
                    : showImage ? ToolStripItemDisplayStyle.Image : ToolStripItemDisplayStyle.Text;
                if (shared.AppearancesSmall.Appearance.TextHAlign == HAlign.Left)
                    item.TextAlign = ContentAlignment.MiddleLeft;
            }
            item.Enabled = shared.Enabled;
            item.Available = VisibleResolved;
            item.AutoToolTip = false;
            string tip = null;
            if (manager == null || manager.ShowToolTips)
            {
                tip = ToolTipTextResolved;
                if ((manager == null || manager.ShowShortcutsInToolTips) && ShortcutResolved != Shortcut.None)
                    tip += " (" + TypeDescriptorKeys(ShortcutResolved) + ")";
            }
            item.ToolTipText = tip;
            ToolStripMenuItem menuItem = item as ToolStripMenuItem;
            if (menuItem != null && !(this is PopupMenuTool))
            {
                try
                {
                    menuItem.ShortcutKeys = (Keys)ShortcutResolved;
                }
                catch (Exception ex) when (ex is ArgumentException || ex is System.ComponentModel.InvalidEnumArgumentException)
                {
                    menuItem.ShortcutKeys = Keys.None;
                }
            }
            ToolStripStatusLabel statusLabel = item as ToolStripStatusLabel;
            if (statusLabel != null)
                statusLabel.Spring = SpringResolved;
            if (instanceProps.Width > 0 && textItem)
                item.Width = instanceProps.Width;
        }

        private static string TypeDescriptorKeys(Shortcut shortcut)
        {
            return new KeysConverter().ConvertToString((Keys)shortcut);
        }
    }

    public class ButtonTool : ToolBase
    {
        public ButtonTool(string key) : base(key)
        {
        }

        /// <summary>A button whose root is hidden is a list's placeholder (the shell places the list's
        /// tools after it): not drawn, even where its instance is set visible.</summary>
        internal override void UpdateItem(ToolStripItem item, ItemPlace place)
        {
            base.UpdateItem(item, place);
            if (!SharedProps.Visible)
                item.Available = false;
        }
    }

    public class LabelTool : ToolBase
    {
        public LabelTool(string key) : base(key)
        {
        }

        internal override ToolStripItem CreateItem(ItemPlace place)
        {
            ToolStripItem item = place == ItemPlace.StatusBar ? new ToolStripStatusLabel() : new ToolStripLabel();
            item.Click += delegate { OnItemClick(); };
            return item;
        }
    }

    public class StateButtonTool : ToolBase
    {
        private bool isChecked;
        private string optionSetKey;

        public StateButtonTool(string key) : this(key, "")
        {
        }

        public StateButtonTool(string key, string optionSetKey) : base(key)
        {
            this.optionSetKey = optionSetKey ?? "";
        }

        public StateButtonMenuDisplayStyle MenuDisplayStyle { get; set; }

        private StateButtonTool Root
        {
            get { return RootResolved as StateButtonTool ?? this; }
        }

        /// <summary>Checked state (kept on the root tool); checking one tool of an option set unchecks the others.</summary>
        public bool Checked
        {
            get { return Root.isChecked; }
            set
            {
                StateButtonTool rootTool = Root;
                if (rootTool.isChecked == value)
                    return;
                rootTool.isChecked = value;
                UltraToolbarsManager manager = rootTool.ToolbarsManager;
                if (value && manager != null && rootTool.optionSetKey.Length > 0)
                {
                    foreach (ToolBase other in manager.Tools)
                    {
                        StateButtonTool button = other as StateButtonTool;
                        if (button != null && button != rootTool && button.optionSetKey == rootTool.optionSetKey)
                            button.Checked = false;
                    }
                }
                rootTool.OnSharedChanged(PropertyIds.Checked);
            }
        }

        public string OptionSetKey
        {
            get { return Root.optionSetKey; }
            set { Root.optionSetKey = value ?? ""; }
        }

        public OptionSet OptionSet
        {
            get
            {
                UltraToolbarsManager manager = ToolbarsManager;
                return manager == null || OptionSetKey.Length == 0 || !manager.OptionSets.Exists(OptionSetKey) ? null : manager.OptionSets[OptionSetKey];
            }
        }

        internal override void OnItemClick()
        {
            OptionSet set = OptionSet;
            if (!(Checked && set != null && !set.AllowAllUp))
                Checked = !Checked;
            RaiseToolClick();
        }

        internal override void UpdateItem(ToolStripItem item, ItemPlace place)
        {
            base.UpdateItem(item, place);
            if (item is ToolStripMenuItem)
                ((ToolStripMenuItem)item).Checked = Checked;
            else if (item is ToolStripButton)
                ((ToolStripButton)item).Checked = Checked;
        }
    }

    public class PopupMenuTool : ToolBase
    {
        private readonly ToolsCollection tools;

        public event BeforeToolDropdownEventHandler BeforeToolDropdown;

        public PopupMenuTool(string key) : base(key)
        {
            tools = new ToolsCollection(this);
        }

        public bool AllowTearaway { get; set; }

        /// <summary>The child tools; every instance of a popup shows its root popup's tools.</summary>
        public ToolsCollection Tools
        {
            get
            {
                PopupMenuTool rootTool = RootResolved as PopupMenuTool;
                return rootTool != null ? rootTool.tools : tools;
            }
        }

        /// <summary>Raises BeforeToolDropdown on this tool and on its root tool.</summary>
        internal bool RaiseBeforeDropdown(Control source)
        {
            BeforeToolDropdownEventArgs e = new BeforeToolDropdownEventArgs(source);
            PopupMenuTool rootTool = RootResolved as PopupMenuTool;
            if (BeforeToolDropdown != null)
                BeforeToolDropdown(this, e);
            if (rootTool != null && rootTool != this && rootTool.BeforeToolDropdown != null)
                rootTool.BeforeToolDropdown(rootTool, e);
            return !e.Cancel;
        }

        internal override ToolStripItem CreateItem(ItemPlace place)
        {
            ToolStripDropDownItem item = place == ItemPlace.Menu || place == ItemPlace.MenuBar
                ? (ToolStripDropDownItem)new ToolStripMenuItem() : new ToolStripDropDownButton();
            item.DropDownOpening += delegate
            {
                // The result of RaiseBeforeDropdown is ignored, so setting Cancel still lets the
                // menu open and be filled here, unlike Infragistics, where a cancelled
                // BeforeToolDropdown keeps the dropdown closed.
                RaiseBeforeDropdown(null);
                UltraToolbarsManager manager = ToolbarsManager;
                if (manager != null)
                    manager.FillItems(item.DropDownItems, Tools, ItemPlace.Menu, 0);
            };
            return item;
        }

        internal override void OnItemClick()
        {
        }
    }

    public class ComboBoxTool : ToolBase
    {
        private readonly ValueList valueList = new ValueList();
        private object value;
        private string text = string.Empty;

        public event ToolEventHandler ToolValueChanged;
        public event BeforeToolDropdownEventHandler BeforeToolDropdown;

        public ComboBoxTool(string key) : base(key)
        {
            DropDownStyle = DropDownStyle.DropDown;
            valueList.ValueListItems.Changed += delegate { OnSharedChanged(PropertyIds.Value); };
        }

        private ComboBoxTool Root
        {
            get { return RootResolved as ComboBoxTool ?? this; }
        }

        public DropDownStyle DropDownStyle { get; set; }
        public bool AutoComplete { get; set; }

        public ValueList ValueList { get { return Root.valueList; } }

        public object Value
        {
            get { return Root.value; }
            set
            {
                ComboBoxTool rootTool = Root;
                int index = rootTool.valueList.ValueListItems.IndexOfValue(value);
                rootTool.SetValue(value, index >= 0 ? rootTool.valueList.ValueListItems[index].DisplayText
                    : value == null ? string.Empty : value.ToString(), this);
            }
        }

        public string Text
        {
            get { return Root.text; }
            set
            {
                ComboBoxTool rootTool = Root;
                value = value ?? string.Empty;
                foreach (ValueListItem item in rootTool.valueList.ValueListItems)
                {
                    if (item.DisplayText == value)
                    {
                        rootTool.SetValue(item.DataValue, value, this);
                        return;
                    }
                }
                rootTool.SetValue(value, value, this);
            }
        }

        public int SelectedIndex
        {
            get { return Root.valueList.ValueListItems.IndexOfValue(Root.value); }
            set
            {
                ValueListItemsCollection items = Root.valueList.ValueListItems;
                Value = value >= 0 && value < items.Count ? items[value].DataValue : null;
            }
        }

        private void SetValue(object newValue, string newText, ToolBase source)
        {
            if (Equals(value, newValue) && text == newText)
                return;
            value = newValue;
            text = newText;
            ToolEventArgs e = new ToolEventArgs();
            if (source != this && ((ComboBoxTool)source).ToolValueChanged != null)
                ((ComboBoxTool)source).ToolValueChanged(source, e);
            if (ToolValueChanged != null)
                ToolValueChanged(this, e);
            OnSharedChanged(PropertyIds.Value);
        }

        internal override ToolStripItem CreateItem(ItemPlace place)
        {
            ToolStripComboBox item = new ToolStripComboBox();
            item.SelectedIndexChanged += delegate
            {
                if (item.SelectedIndex >= 0)
                    SelectedIndex = item.SelectedIndex;
            };
            item.TextUpdate += delegate { Text = item.Text; };
            item.DropDown += delegate
            {
                // Cancel is never read after the handlers run, so the list still drops down here,
                // unlike Infragistics, where cancelling BeforeToolDropdown stops the dropdown;
                // SourceControl is always null in this stub.
                BeforeToolDropdownEventArgs e = new BeforeToolDropdownEventArgs(null);
                if (BeforeToolDropdown != null)
                    BeforeToolDropdown(this, e);
                if (Root != this && Root.BeforeToolDropdown != null)
                    Root.BeforeToolDropdown(Root, e);
            };
            return item;
        }

        internal override void UpdateItem(ToolStripItem item, ItemPlace place)
        {
            base.UpdateItem(item, place);
            ToolStripComboBox combo = (ToolStripComboBox)item;
            combo.DropDownStyle = DropDownStyle == DropDownStyle.DropDownList ? ComboBoxStyle.DropDownList : ComboBoxStyle.DropDown;
            if (AutoComplete && combo.DropDownStyle == ComboBoxStyle.DropDown)
            {
                combo.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
                combo.AutoCompleteSource = AutoCompleteSource.ListItems;
            }
            combo.BeginUpdate();
            combo.Items.Clear();
            foreach (ValueListItem entry in ValueList.ValueListItems)
                combo.Items.Add(entry.DisplayText);
            combo.EndUpdate();
            int index = SelectedIndex;
            if (index >= 0)
                combo.SelectedIndex = index;
            else if (combo.DropDownStyle == ComboBoxStyle.DropDown && combo.Text != Text)
                combo.Text = Text;
        }
    }

    public class TextBoxTool : ToolBase
    {
        private string text = string.Empty;

        public TextBoxTool(string key) : base(key)
        {
        }

        /// <summary>Text (kept on the root tool); a change raises SubObjectPropChanged with PropertyIds.Text.</summary>
        public string Text
        {
            get { return (RootResolved as TextBoxTool ?? this).text; }
            set
            {
                TextBoxTool rootTool = RootResolved as TextBoxTool ?? this;
                value = value ?? string.Empty;
                if (rootTool.text == value)
                    return;
                rootTool.text = value;
                if (rootTool != this)
                    NotifyPropChange(PropertyIds.Text);
                rootTool.OnSharedChanged(PropertyIds.Text);
            }
        }

        internal override ToolStripItem CreateItem(ItemPlace place)
        {
            // Mono sizes a text box to its text; a fixed width like a real toolbar's edit field.
            ToolStripTextBox item = new ToolStripTextBox { AutoSize = false, Width = 100 };
            item.TextBox.SizeChanged += delegate { item.TextBox.MinimumSize = new Size(item.Width, 0); };
            item.TextChanged += delegate { Text = item.Text; };
            return item;
        }

        internal override void UpdateItem(ToolStripItem item, ItemPlace place)
        {
            base.UpdateItem(item, place);
            if (item.Text != Text)
                item.Text = Text;
        }
    }

    public class ControlContainerTool : ToolBase
    {
        private Control control;

        public ControlContainerTool(string key) : base(key)
        {
        }

        /// <summary>The hosted control (kept on the root tool); only one placement can show it.</summary>
        public Control Control
        {
            get { return (RootResolved as ControlContainerTool ?? this).control; }
            set { (RootResolved as ControlContainerTool ?? this).control = value; OnSharedChanged(PropertyIds.Value); }
        }

        internal override ToolStripItem CreateItem(ItemPlace place)
        {
            Control hosted = Control;
            if (hosted == null || hosted.IsDisposed)
                return new ToolStripLabel();
            ToolStripControlHost host = new ToolStripControlHost(hosted);
            host.AutoSize = false;
            host.Size = hosted.Size;
            return host;
        }

        /// <summary>The hosted control shows while its item does.</summary>
        internal override void UpdateItem(ToolStripItem item, ItemPlace place)
        {
            base.UpdateItem(item, place);
            ToolStripControlHost host = item as ToolStripControlHost;
            if (host != null)
                host.Control.Visible = item.Available;
        }
    }

    /// <summary>A named option set: state buttons sharing its key are mutually exclusive.</summary>
    public class OptionSet : KeyedSubObjectBase
    {
        internal OptionSet(bool allowAllUp, string key) : base(key)
        {
            AllowAllUp = allowAllUp;
        }

        public bool AllowAllUp { get; set; }
    }

    public class OptionSetsCollection : IEnumerable<OptionSet>
    {
        private readonly List<OptionSet> sets = new List<OptionSet>();

        public OptionSet Add(bool allowAllUp, string key)
        {
            OptionSet set = new OptionSet(allowAllUp, key);
            sets.Add(set);
            return set;
        }

        public bool Exists(string key)
        {
            return sets.Exists(s => s.Key == key);
        }

        public OptionSet this[string key]
        {
            get { return sets.Find(s => s.Key == key); }
        }

        public IEnumerator<OptionSet> GetEnumerator()
        {
            return sets.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return sets.GetEnumerator();
        }
    }

    /// <summary>Ordered, keyed list of tools; raises SubObjectPropChanged (PropertyIds.Tools) on every change.</summary>
    public abstract class ToolsCollectionBase : SubObjectBase, IEnumerable<ToolBase>
    {
        private readonly List<ToolBase> tools = new List<ToolBase>();

        public int Count { get { return tools.Count; } }
        public ToolBase this[int index] { get { return tools[index]; } }

        public ToolBase this[string key]
        {
            get
            {
                int index = IndexOf(key);
                return index < 0 ? null : tools[index];
            }
        }

        public abstract UltraToolbarsManager ToolbarsManager { get; }

        public bool Exists(string key)
        {
            return IndexOf(key) >= 0;
        }

        public int IndexOf(string key)
        {
            return tools.FindIndex(t => t.Key == key);
        }

        internal int IndexOf(ToolBase tool)
        {
            return tools.IndexOf(tool);
        }

        public void Add(ToolBase tool)
        {
            Insert(tools.Count, tool);
        }

        public void AddRange(ToolBase[] range)
        {
            foreach (ToolBase tool in range)
                Add(tool);
        }

        internal virtual void Insert(int index, ToolBase tool)
        {
            if (tool.parentCollection != null)
                tool.parentCollection.Remove(tool);
            tools.Insert(Math.Max(0, Math.Min(index, tools.Count)), tool);
            tool.parentCollection = this;
            OnChanged();
        }

        public virtual void Remove(ToolBase tool)
        {
            if (tools.Remove(tool))
            {
                tool.parentCollection = null;
                OnChanged();
            }
        }

        public void RemoveAt(int index)
        {
            Remove(tools[index]);
        }

        internal virtual void OnChanged()
        {
            NotifyPropChange(PropertyIds.Tools);
        }

        public IEnumerator<ToolBase> GetEnumerator()
        {
            return tools.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return tools.GetEnumerator();
        }
    }

    /// <summary>The root tools of a toolbars manager (unique keys).</summary>
    public class RootToolsCollection : ToolsCollectionBase
    {
        private readonly UltraToolbarsManager manager;

        internal RootToolsCollection(UltraToolbarsManager manager)
        {
            this.manager = manager;
        }

        public override UltraToolbarsManager ToolbarsManager { get { return manager; } }

        internal override void Insert(int index, ToolBase tool)
        {
            if (Exists(tool.Key))
                throw new ArgumentException("A tool with the key '" + tool.Key + "' already exists.");
            base.Insert(index, tool);
            manager.RefreshItems(tool, true);
        }

        /// <summary>Removing a root tool also removes its placed instances.</summary>
        public override void Remove(ToolBase tool)
        {
            if (IndexOf(tool) < 0)
                return;
            foreach (ToolBase instance in manager.FindInstances(tool))
                if (instance.parentCollection != null)
                    instance.parentCollection.Remove(instance);
            base.Remove(tool);
        }
    }

    /// <summary>The tools placed on a toolbar or popup menu (Owner is the UltraToolbar or PopupMenuTool).</summary>
    public class ToolsCollection : ToolsCollectionBase
    {
        internal ToolsCollection(object owner)
        {
            Owner = owner;
        }

        public object Owner { get; private set; }

        public override UltraToolbarsManager ToolbarsManager
        {
            get
            {
                UltraToolbar toolbar = Owner as UltraToolbar;
                return toolbar != null ? toolbar.ToolbarsManager : ((ToolBase)Owner).ToolbarsManager;
            }
        }

        /// <summary>Places a new instance of the root tool with this key at the end.</summary>
        public ToolBase AddTool(string key)
        {
            return InsertTool(Count, key);
        }

        /// <summary>Places a new instance of the root tool with this key at the index.</summary>
        public ToolBase InsertTool(int index, string key)
        {
            UltraToolbarsManager manager = ToolbarsManager;
            if (manager == null || !manager.Tools.Exists(key))
                throw new ArgumentException("No root tool has the key '" + key + "'.");
            ToolBase instance = manager.Tools[key].CreateInstance();
            Insert(index, instance);
            return instance;
        }

        /// <summary>A root tool added here is placed as a new instance; the root stays in the manager.</summary>
        internal override void Insert(int index, ToolBase tool)
        {
            base.Insert(index, tool.IsRootTool ? tool.CreateInstance() : tool);
        }

        internal override void OnChanged()
        {
            base.OnChanged();
            UltraToolbarsManager manager = ToolbarsManager;
            if (manager != null)
                manager.OnToolsChanged(this);
        }
    }
}
