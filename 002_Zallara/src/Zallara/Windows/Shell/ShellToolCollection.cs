/*
 * Wraps an UltraToolbarsManager's root tool collection as shell tools, and lets callers add tools
 * by kind, load them from XML, or pull them in from other toolbar managers and ToolStrip menus.
 * Each typed Add method builds an Infragistics tool, puts it in the manager's collection and then
 * looks its wrapper up by name, relying on the base class to resync its wrapper list when that
 * collection changes. LoadXml calls Clear before loading, and Clear removes only tools whose clear
 * action is Destroy, which LoadXml sets on each tool it creates, so a reload replaces loaded tools
 * and keeps tools added in code. ToolStrip items are added parent first, while tools moved from
 * another manager are moved children first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using Infragistics.Win.UltraWinToolbars;
using System.Drawing;
using System.IO;
using Zallara.Windows.Shell.Utility;


namespace Zallara.Windows.Shell
{
    /// <summary>
    /// Represents a collection of tool objects for the Windows Shell application.
    /// </summary>
    public sealed class ShellToolCollection : ToolCollection, IShellToolCollection
    {
        #region Private Member Variables
        /// <summary>
        /// The manager's root Tools collection, the same one the base class watches for changes;
        /// new tools are added through its ToolbarsManager.
        /// </summary>
        private ToolsCollectionBase ultraTools;
        /// <summary>
        /// Holds the element last assigned through Xml, or the empty "tools" element the getter
        /// creates on first read.
        /// </summary>
        private XmlElement xml;
        #endregion
        #region Constructor/Destructor
        /// <summary>
        /// initializes a ShellToolCollection
        /// </summary>
        /// <param name="toolbarManager">ToolbarManager.</param>
        internal ShellToolCollection(UltraToolbarsManager toolbarManager)
            :base(toolbarManager.Tools, toolbarManager.Tools)
        {
            // The base constructor has already hooked change events on this collection; the
            // explicit sync builds wrappers for tools the manager held before that hook existed.
            ultraTools = toolbarManager.Tools;
            SyncWithToolbar();
        }
		#endregion //Constructor

		#region Public Methods

        #region Add Tools

        /// <summary>
        /// Adds a collection of UltraTools or ToolStripItems.
        /// </summary>
        /// <param name="tools">Tools Collection</param>
        public void AddTools(ICollection tools)
        {
            // An Infragistics collection is moved tool by tool out of its own manager's root
            // collection; a collection of any other type than these two is ignored.
            ToolsCollectionBase sourceUltraTools = tools as ToolsCollectionBase;
            if (sourceUltraTools != null)
            {
                AddUltraTools(sourceUltraTools, sourceUltraTools.ToolbarsManager.Tools);
                return;
            }

            ToolStripItemCollection toolStripItems = tools as ToolStripItemCollection;
            if (toolStripItems != null)
            {
                this.AddToolStripItems(toolStripItems);
                return;
            }
        }

        /// <summary>
        /// Adds the specified tool to the end of the tool collection.
        /// </summary>
        /// <param name="name">Tool name.</param>
        /// <param name="category">Tool category.</param>
        /// <param name="title">Tool title.</param>
		public ITool AddTool(string name, string category, string title)
        {
            // The name lookup searches wrappers by key, so an existing tool is returned unchanged
            // and its title and category are not updated.
            ITool item = this[name];

            if (item == null)
            {
                LabelTool tool = new LabelTool(name);
                tool.SharedProps.Caption = title;
                tool.SharedProps.Category = category;
                ultraTools.ToolbarsManager.Tools.Add(tool);
                // Adding to the manager raises the change event that makes the base class create
                // the wrapper, and this second lookup relies on that to find the new LabelTool's
                // wrapper.
                item = this[name];
            }

            return item;
        }

        /// <summary>
        /// Adds the specified button tool to the end of the tool collection.
        /// </summary>
        /// <param name="name">Tool name.</param>
        /// <param name="category">Tool category.</param>
        /// <param name="title">Tool title.</param>
        /// <param name="image">Tool image.</param>
        public IToolButton AddToolButton(string name, string category, string title, Image image)
        {
            // Same find-or-create pattern as AddTool; the image is set on the small appearance
            // only.
            ToolButton item = this[name] as ToolButton;

            if (item == null)
            {
                ButtonTool tool = new ButtonTool(name);
                tool.SharedProps.Caption = title;
                tool.SharedProps.Category = category;
                tool.SharedProps.AppearancesSmall.Appearance.Image = image;
                ultraTools.ToolbarsManager.Tools.Add(tool);
                item = this[name] as ToolButton;
            }

            return item;
        }

        /// <summary>
        /// Adds the specified check tool to the end of the tool collection.
        /// </summary>
        /// <param name="name">Tool name.</param>
        /// <param name="category">Tool category.</param>
        /// <param name="title">Tool title.</param>
        /// <param name="group">Tool option set key.</param>
        /// <param name="check">if true, the tool is checked. Otherwise false.</param>
        public IToolCheck AddToolCheck(string name, string category, string title, string group, bool check)
        {
            ToolCheck item = this[name] as ToolCheck;

            if (item == null)
            {
                StateButtonTool tool = new StateButtonTool(name);
                tool.SharedProps.Caption = title;
                tool.SharedProps.Category = category;
                // The check style shows the state button with a check mark in menus, and tools
                // given the same group share one OptionSetKey.
                tool.MenuDisplayStyle = StateButtonMenuDisplayStyle.Check;
                tool.OptionSetKey = group;
                tool.Checked = check;
                ultraTools.ToolbarsManager.Tools.Add(tool);
                item = this[name] as ToolCheck;
            }

            return item;
        }

        /// <summary>
        /// Adds the specified combo tool to the end of the tool collection.
        /// </summary>
        /// <param name="name">Tool name.</param>
        /// <param name="category">Tool category.</param>
        /// <param name="title">Tool title.</param>
        /// <param name="listEntries">List entries to show in the combobox.</param>
        public IToolComboBox AddToolComboBox(string name, string category, string title, bool editable, params string[] listEntries)
        {
            ToolComboBox item = this[name] as ToolComboBox;

            if (item == null)
            {
                ComboBoxTool tool = new ComboBoxTool(name);
                tool.SharedProps.Caption = title;
                tool.SharedProps.Category = category;
                // Editable true maps to DropDown, which lets the user type; false maps to
                // DropDownList, which limits the value to the listed entries.
                tool.DropDownStyle = editable ? Infragistics.Win.DropDownStyle.DropDown : Infragistics.Win.DropDownStyle.DropDownList;
                tool.AutoComplete = true;
                // Each entry is both the stored value and the displayed text, so "Red" becomes an
                // item whose value and text are both "Red".
                foreach (string entry in listEntries)
                    tool.ValueList.ValueListItems.Add(entry, entry);
                ultraTools.ToolbarsManager.Tools.Add(tool);
                item = this[name] as ToolComboBox;
            }

            return item;

        }

        /// <summary>
        /// Adds the specified textbox tool to the end of the tool collection.
        /// </summary>
        /// <param name="name">Tool name.</param>
        /// <param name="category">Tool category.</param>
        /// <param name="title">Tool title.</param>
        /// <param name="text">Text of the textbox.</param>
        public IToolTextBox AddToolTextBox(string name, string category, string title, string text)
        {
            ToolTextBox item = this[name] as ToolTextBox;

            if (item == null)
            {
                TextBoxTool tool = new TextBoxTool(name);
                tool.SharedProps.Caption = title;
                tool.SharedProps.Category = category;
                tool.Text = text;
                ultraTools.ToolbarsManager.Tools.Add(tool);
                item = this[name] as ToolTextBox;
            }

            return item;
        }


        /// <summary>
        /// Adds the specified parent tool to the end of the tool collection.
        /// </summary>
        /// <param name="name">Tool name.</param>
        /// <param name="category">Tool category.</param>
        /// <param name="title">Tool title.</param>
        /// <param name="image">Tool image.</param>
        /// <param name="childTools">List of child tools.</param>
        public IToolParent AddToolParent(string name, string category, string title,
                                            Image image,  params string[] childTools)
        {
            ToolParent item = this[name] as ToolParent;
            
            if (item == null)
            {
                PopupMenuTool tool = new PopupMenuTool(name);
                tool.AllowTearaway = false;
                tool.SharedProps.Caption = title;
                tool.SharedProps.Category = category;
                tool.SharedProps.AppearancesSmall.Appearance.Image = image;
                ultraTools.ToolbarsManager.Tools.Add(tool);
                // Add children to parent
                if (childTools != null)
                {
                    // Children are attached by key after the parent is in the root collection, and
                    // only names already defined there are attached; for children {"Open",
                    // "Missing"} with only "Open" defined, the menu gets one item.
                    foreach (string childName in childTools)
                    {
                        if (ultraTools.ToolbarsManager.Tools.Exists(childName))
                        {
                            tool.Tools.AddTool(childName);
                        }
                    }
                }
                item = this[name] as ToolParent;
            }

            return item;
        }


        /// <summary>
        /// Adds the specified container tool to the end of the tool collection.
        /// </summary>
        /// <param name="name">Tool name.</param>
        /// <param name="category">Tool category.</param>
        /// <param name="title">Tool title.</param>
        /// <param name="control">Container control.</param>
        public IToolContainer AddToolContainer(string name, string category, string title, Control control)
        {
            ToolContainer item = this[name] as ToolContainer;
            if (item == null)
            {
                ControlContainerTool tool = new ControlContainerTool(name);
                tool.SharedProps.Caption = title;
                tool.SharedProps.Category = category;
                // A container hosts a single control, so the tool may not be placed more than
                // once.
                tool.SharedProps.AllowMultipleInstances = false;

                // Force an update of the control being hosted
                control.Visible = false;
                tool.Control = control;

                ultraTools.ToolbarsManager.Tools.Add(tool);
                item = this[name] as ToolContainer;
            }

            return item;
        }

        /// <summary>
        /// Adds the specified list tool to the end of the tool collection.
        /// </summary>
        /// <param name="name">Tool name.</param>
        /// <param name="category">Tool category.</param>
        /// <param name="title">Tool title.</param>
        /// <param name="image">Tool image.</param>
        /// <param name="listTools">List of tools.</param>
        public IToolList AddToolList(string name, string category, string title, Image image, params string[] listTools)
        {
            // Unlike the other Add methods this one builds the wrapper itself and registers it
            // through the base Add, which stores the wrapper and then its UltraTool; title,
            // category, image and tool names are applied only after that.
            ToolList item = this[name] as ToolList;

            if (item == null)
            {
                item = new ToolList(name);
                this.Add(item);
                item.Title = title;
                item.Category = category;
                item.Image = image;
                item.ToolNames = listTools;
            }

            return item;
        }

        #endregion
        public override void Clear()
        {
            // Walks from the end because each removal can resync and shrink the wrapper list,
            // which would shift the indexes of tools not yet visited.
            for (int i = Count - 1; i >= 0; i--)
            {
                Tool tool = (Tool)this[i];
                // Only tools marked Destroy, as LoadXml marks every tool it creates, are removed;
                // tools added through code stay.
                if (tool.ClearAction == Tool.ToolClearAction.Destroy)
                {
                    Remove(tool);
                }
            }
        }

        #endregion

        internal XmlElement Xml
        {
            get
            {
                // Creates a document whose root is an empty "tools" element, so callers get an
                // element to read or append to even before anything was loaded.
                if (xml == null)
                {
                    XmlDocument doc = new System.Xml.XmlDocument();
                    doc.AppendChild(doc.CreateElement("tools"));
                    xml = doc.DocumentElement;
                }
                return xml;
            }
            set
            {
                // The element is stored before loading; a null element or one not named "tools"
                // still clears the loaded tools and then loads nothing.
                xml = value;
                LoadXml(value);
            }
        }
        #region Private Methods

        #region private void LoadXml(XmlElement value)
        private void LoadXml(XmlElement element)
        {
            // Clearing first removes tools created by a previous load, so their names are
            // recreated rather than skipped by the existence check below.
            Clear();

            // "tools" element has "tool" children.
            if (element != null && element.Name == "tools")
            {
                // Only direct "tool" children are read; an attribute missing from an element comes
                // back from GetAttribute as an empty string.
                foreach (XmlElement toolElement in element.SelectNodes("tool"))
                {
                    // Get tool attributes and store in strings
                    string type = toolElement.GetAttribute("type");
                    string name = toolElement.GetAttribute("name");
                    string category = toolElement.GetAttribute("category");
                    string title = toolElement.GetAttribute("title");
                    string tooltip = toolElement.GetAttribute("tooltip");
                    string handler = toolElement.GetAttribute("handler");
                    string group = toolElement.GetAttribute("group");
                    // Parse.ToBoolean gets false as its default for the "checked" attribute.
                    bool check = Parse.ToBoolean(toolElement.GetAttribute("checked"), false);

                    // Get the image
                    Image image = null;
                    try
                    {
                        // A missing image attribute decodes to an empty byte array, which
                        // Image.FromStream rejects with ArgumentException, and bad base64 raises
                        // FormatException; both are traced at error level and leave the tool
                        // without an image.
                        image = Image.FromStream(new MemoryStream(Convert.FromBase64String(toolElement.GetAttribute("image")), false));
                    }
                    catch (FormatException fe)
                    {
                        if (Tracing.TraceSwitch.TraceError)
                            Tracing.TraceCall(System.Diagnostics.TraceLevel.Error, fe.Message);
                    }
                    catch (ArgumentException ae)
                    {
                        if (Tracing.TraceSwitch.TraceError)
                            Tracing.TraceCall(System.Diagnostics.TraceLevel.Error, ae.Message);
                    }

                    // Create tool
                    if (!ultraTools.ToolbarsManager.Tools.Exists(name))
                    {
                        // Entries whose name the manager already holds are skipped entirely, so an
                        // entry never replaces or updates an existing tool.
                        ITool tool = null;
                        // if tool is of type "tool"
                        if (string.Compare(type, typeof(Tool).Name, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            // Type names are compared without case against the wrapper class
                            // names, so "tool" and "Tool" both give a plain ButtonTool here.
                            ultraTools.ToolbarsManager.Tools.Add(new ButtonTool(name));
                            tool = this[name];
                        }
                        // type is of type "toolparent"
                        else if (string.Equals(type, typeof(ToolParent).Name, StringComparison.OrdinalIgnoreCase))
                        {
                            ultraTools.ToolbarsManager.Tools.Add(new PopupMenuTool(name));
                            tool = this[name];
                        }
                        // type is of type "toolcheck"
                        else if (string.Equals(type, typeof(ToolCheck).Name, StringComparison.OrdinalIgnoreCase))
                        {
                            // A check entry becomes a StateButtonTool whose wrapper takes handler,
                            // group and checked state from the attributes.
                            ultraTools.ToolbarsManager.Tools.Add(new StateButtonTool(name));
                            tool = this[name];
                            ToolCheck tCheck = tool as ToolCheck;
                            if (tCheck != null)
                            {
                                tCheck.Handler = handler;
                                tCheck.Group = group;
                                tCheck.Checked = check;
                            }
                        }
                        // type is of type "toolbutton"
                        else
                        {
                            // Every other type value, including a missing or empty one, gives a
                            // ButtonTool whose wrapper receives the handler.
                            ultraTools.ToolbarsManager.Tools.Add(new ButtonTool(name));
                            tool = this[name];
                            ToolButton tButton = tool as ToolButton;
                            if (tButton != null)
                            {
                                tButton.Handler = handler;
                            }
                        }
                        // if created, set additional props.
                        if(tool != null)
                        {                        
                            // These properties are set for all kinds; the handler is assigned
                            // again here, so the plain tool and parent kinds also get one.
                            tool.Category = category;
                            tool.Title = title;
                            tool.Tooltip = tooltip;
                            tool.Image = image;
                            tool.Handler = handler;
                            Tool t = tool as Tool;
                            // The wrapper made the image-less tool text-only; an image shows as for AddToolButton.
                            if (image != null) t.UltraTool.SharedProps.DisplayStyle = ToolDisplayStyle.Default;
                            // Marks the tool so that the next Clear, including the one at the
                            // start of the next load, removes it.
                            t.ClearAction = Tool.ToolClearAction.Destroy;
                        }
                    }
                }
            }
        }

        #endregion
        #region internal void AddToolStripItems(ToolStripItemCollection value)
        internal void AddToolStripItems(ToolStripItemCollection value)
        {
            // Each item is added before its drop-down items, and the recursion flattens nested
            // menus of any depth into this one collection.
            foreach (ToolStripItem item in value)
            {
                AddToolStripItem(item);
                ToolStripDropDownItem dd = item as ToolStripDropDownItem;
                if (dd != null && dd.HasDropDownItems)
                {
                    AddToolStripItems(dd.DropDownItems);
                }
            }
        }
        #endregion
        #region internal void AddToolStripItem(ToolStripItem item)
        internal void AddToolStripItem(ToolStripItem item)
        {
            // Items whose name is already present are skipped; a new item is wrapped, added, and
            // only then made visible.
            if (!Contains(item.Name))
            {
                Tool tool = Tool.CreateInstance(item);
                this.Add(tool);
                tool.Visible = true;
            }
        }
        #endregion

        #region private void AddUltraTools(...)
        private void AddUltraTools(ToolsCollectionBase tools, RootToolsCollection sourceRootTools)
        {
            // Keys are copied first because moving a tool removes it from the source collection,
            // which would disturb iteration over it.
            string[] toolNames = new string[tools.Count];
            int i;
            for (i = 0; i < tools.Count; ++i)
                toolNames[i] = tools[i].Key;
            foreach (string name in toolNames)
            {
                // A key may already be gone when a recursive call for an earlier popup moved it,
                // so each name is checked again.
                if (tools.Exists(name))
                {
                    PopupMenuTool popup = tools[name] as PopupMenuTool;
                    // A popup's children are moved before the popup itself.
                    if (popup != null && popup.Tools.Count > 0)
                        AddUltraTools(popup.Tools, sourceRootTools);
                    if (!ultraTools.ToolbarsManager.Tools.Exists(name))
                    {
                        ToolBase tool = sourceRootTools[name];
                        StateButtonTool bt = tool as StateButtonTool;
                        // For a state button the option-set key is saved, and if this manager
                        // lacks that set it is created with the same key and AllowAllUp setting.
                        string optionset = string.Empty;
                        if (bt != null)
                        {
                            optionset = bt.OptionSetKey;
                            if ((optionset.Length > 0) && !ultraTools.ToolbarsManager.OptionSets.Exists(optionset))
                            {
                                ultraTools.ToolbarsManager.OptionSets.Add(bt.OptionSet.AllowAllUp, bt.OptionSet.Key);
                            }
                        }
                        // The tool leaves its source root collection before joining this one, and
                        // the saved key is written back in between, so the button belongs to the
                        // matching option set in this manager.
                        sourceRootTools.Remove(tool);
                        if (bt != null)
                            bt.OptionSetKey = optionset;
                        ultraTools.ToolbarsManager.Tools.Add(tool);
                    }
                }
            }
        }
        #endregion


        /// <summary>
        /// Removes the tools of the specified items from the tool collection.
        /// </summary>
        /// <param name="items">Tool strip items.</param>
        internal void RemoveToolStripItems(ToolStripItemCollection items)
        {
            // Mirrors AddToolStripItems: each item's tool is removed, then its drop-down items
            // recursively.
            foreach (ToolStripItem item in items)
            {
                RemoveToolStripItem(item);
                ToolStripDropDownItem dd = item as ToolStripDropDownItem;
                if (dd != null && dd.HasDropDownItems)
                {
                    RemoveToolStripItems(dd.DropDownItems);
                }
            }
        }

        internal void RemoveToolStripItem(ToolStripItem item)
        {
            // Matches by reference to the ToolStripItem the wrapper was created from, not by name.
            foreach (Tool tool in this)
            {
                if (tool.ToolStripItem == item) 
                {
                    this.Remove(tool);
                    // Stops at the first match, so the loop does not go on enumerating the wrapper
                    // list after the removal may have resynced it.
                    break;
                }
            }
        }
        #endregion
    }
}
