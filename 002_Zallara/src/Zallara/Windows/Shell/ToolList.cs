/*
 * Turns a button tool into a placeholder that expands into a list of other tools. The root tool
 * keeps the list of names. After each instance of it on a menu or toolbar, every named tool that
 * exists in the toolbars manager is inserted, and the placeholder itself is hidden. Instances that
 * are not the root find the root's ToolList through the ShellForm hosting the manager and defer to
 * it. addedTools records each inserted tool so RemoveItems can take them out: when the list is
 * replaced and before the customize dialog opens. The list is rebuilt when the dialog closes.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using Infragistics.Win.UltraWinToolbars;
using Infragistics.Shared;

#endregion

namespace Zallara.Windows.Shell
{
    public sealed class ToolList : Tool, IToolList
    {
        #region Constructors

        internal ToolList(string name)
            : this(new ButtonTool(name))
        {
        }

        internal ToolList(ButtonTool tool)
            : base(tool)
        {
            // SharedProps are shared with the root, so a hidden non-root instance means the root's
            // list has already been set. The root then inserts its tools after this new instance
            // too.
            if (!this.UltraTool.IsRootTool && this.UltraTool.SharedProps.RootTool != null && !this.UltraTool.SharedProps.Visible)
            {
                ShellForm shellFormToolbar = this.UltraTool.ToolbarsManager.DockWithinContainer as ShellForm;
                ToolList toolGroupRoot = shellFormToolbar.Tools[this.Name] as ToolList;
                toolGroupRoot.Init(this.UltraTool);
            }
            this.UltraTool.SubObjectPropChanged += new SubObjectPropChangeEventHandler(OnSubObjectPropChanged);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Only the root's list is read through ToolNames; other instances defer to the root.
        /// </summary>
        private ICollection<string> toolNamesList = new List<string>();

        public ICollection<string> ToolNames
        {
            get
            {
                if (this.UltraTool.IsRootTool)
                {
                    return toolNamesList;
                }
                else
                {
                    // A non-root instance looks up the root's ToolList by this tool's name on the
                    // ShellForm.
                    ShellForm shellFormToolbar = this.UltraTool.ToolbarsManager.DockWithinContainer as ShellForm;
                    return (shellFormToolbar.Tools[this.Name] as ToolList).ToolNames;
                }
            }
            set
            {
                if (this.UltraTool.IsRootTool)
                {
                    // Takes out the tools inserted for the old list before the new list replaces
                    // it. InitializeToollist then inserts the new tools after every instance.
                    RemoveItems();
                    this.toolNamesList = value;
                    InitializeToollist();
                    // Hiding the shared props hides every instance of the placeholder. The
                    // constructor also relies on this flag to spot later instances.
                    if (this.UltraTool.SharedProps.Visible)
                    {
                        this.UltraTool.SharedProps.Visible = false;
                    }
                    // Later assignments skip this, so each customize-dialog handler is attached
                    // once and runs once per dialog.
                    if (!toolManagerEventsInitialized)
                    {
                        toolManagerEventsInitialized = true;
                        // Hook up to the ToolbarsManager customize dialog events once
                        this.UltraTool.ToolbarsManager.BeforeDisplayCustomizeDialog +=
                            new BeforeDisplayCustomizeDialogEventHandler(ToolbarsManager_BeforeDisplayCustomizeDialog);
                        this.UltraTool.ToolbarsManager.AfterCustomizeDialogClosed +=
                            new EventHandler(ToolbarsManager_AfterCustomizeDialogClosed);
                    }
                }
                else
                {
                    ShellForm shellFormToolbar = this.UltraTool.ToolbarsManager.DockWithinContainer as ShellForm;
                    (shellFormToolbar.Tools[this.Name] as ToolList).ToolNames = value;
                }
            }
        }
        bool toolManagerEventsInitialized = false;

        void OnSubObjectPropChanged(PropChangeInfo e)
        {
            // if the IsFirstInGroup changed, then go through and update our base item. 
            PropChangeInfo.PropChange propChange = e.FindPropId(PropertyIds.IsFirstInGroup);
            // Copies the placeholder's group start onto the tool right after this instance. This
            // happens only if at least one named tool exists, since otherwise nothing was inserted
            // there. The break ensures the copy happens at most once.
            if (propChange != null)
            {
                foreach (string toolName in this.ToolNames)
                {
                    if (this.UltraTool.ToolbarsManager.Tools.Exists(toolName))
                    {
                        this.UltraTool.ParentCollection[this.UltraTool.Index + 1].InstanceProps.IsFirstInGroup = this.UltraTool.IsFirstInGroupResolved;
                        break;
                    }
                }
            }
        }

        void ToolbarsManager_AfterCustomizeDialogClosed(object sender, EventArgs e)
        {
            // Hides the placeholder and reinserts the tools after every instance, including
            // instances the user added or moved in the dialog.
            this.Visible = false;
            InitializeToollist();
        }

        void ToolbarsManager_BeforeDisplayCustomizeDialog(object sender, BeforeDisplayCustomizeDialogEventArgs e)
        {
            // Takes the inserted tools out and shows the placeholder, so that only the placeholder
            // is on the menus and toolbars while the dialog is open.
            RemoveItems();
            this.Visible = true;
        }

        /// <summary>
        /// Counts the names that exist in the manager. Example: names [A,B,C] with B missing gives
        /// 2.
        /// </summary>
        internal int ToolCount
        {
            get
            {
                int i = 0;
                foreach (string toolName in this.toolNamesList)
                {
                    if (this.UltraTool.ToolbarsManager.Tools.Exists(toolName))
                    {
                        i++;
                    }
                }
                return i;
            }
        }

        #endregion

        #region Methods
        List<ToolBase> addedTools = new List<ToolBase>();

        /// <summary>
        /// Each tool is removed from the menu or toolbar that owns it. A tool owned by neither
        /// stays where it is, but the record is cleared anyway.
        /// </summary>
        private void RemoveItems()
        {
            foreach (ToolBase addedTool in this.addedTools)
            {
                if (addedTool.OwnerIsMenu)
                {
                    addedTool.OwningMenu.Tools.Remove(addedTool);
                }
                else if (addedTool.OwnerIsToolbar)
                {
                    addedTool.OwningToolbar.Tools.Remove(addedTool);
                }
            }
            this.addedTools.Clear();
        }

        private void InitializeToollist()
        {
            // With an empty list, nothing is inserted and no group starts change.
            if (this.toolNamesList.Count > 0)
            {
                // When a tool group root is initialized, reset the first in groups
                foreach (ToolBase toolBase in this.UltraTool.SharedProps.ToolInstances)
                {
                    Init(toolBase);
                }
                foreach (string toolName in this.toolNamesList)
                {
                    if (this.UltraTool.ToolbarsManager.Tools.Exists(toolName))
                    {
                        // Runs only once, on the first existing name. If no name exists, nothing
                        // was inserted after the instances, and the tool at Index + 1 would be
                        // unrelated.
                        foreach (ToolBase toolBase in this.UltraTool.SharedProps.ToolInstances)
                        {
                            toolBase.ParentCollection[toolBase.Index + 1].InstanceProps.IsFirstInGroup = toolBase.IsFirstInGroupResolved;
                        }
                        break;
                    }
                }
            }
        }

        private void Init(ToolBase instance)
        {
            if (this.toolNamesList.Count > 0)
            {
                ToolsCollection toolsCollection;
                // Insertion happens only in a root menu's tools or a toolbar's tools. An instance
                // anywhere else gets nothing.
                if (instance.OwnerIsMenu && instance.OwningMenu.IsRootTool)
                {
                    toolsCollection = instance.OwningMenu.Tools;
                }
                else if (instance.OwnerIsToolbar)
                {
                    toolsCollection = instance.OwningToolbar.Tools;
                }
                else
                {
                    return;
                }
                // Example: an instance at index 3 with names [A,X,B], where X does not exist. A
                // goes to 4 and B to 5, keeping the list order with no gap for X.
                int insertIndex = instance.Index + 1;
                foreach (string toolName in this.toolNamesList)
                {
                    if (instance.ToolbarsManager.Tools.Exists(toolName))
                    {
                        this.addedTools.Add(toolsCollection.InsertTool(insertIndex++, toolName));
                    }
                }
            }
        }

        #endregion
    }
}
