/*
 * Wraps a toolbars state button so it can stand in for a checkable menu item. When a WinForms
 * ToolStripMenuItem is given, the button's checked state and caption follow it. Both public
 * constructors go through the private one: one adopts an existing StateButtonTool, the other
 * builds a button named after the menu item. The private constructor copies the check state and
 * subscribes to the item's change events. Group maps onto the button's option set key, and
 * EnsureOptionSet registers that key with the toolbars manager so the grouped buttons share one
 * option set.
 */
using System;
using System.Windows.Forms;
using Infragistics.Win.UltraWinToolbars;

namespace Zallara.Windows.Shell
{
    public sealed class ToolCheck : Tool, IToolCheck
    {
        private StateButtonTool stateButtonTool;
        private ToolStripMenuItem menuItem;

        internal ToolCheck(StateButtonTool tool)
            : this(tool, null)
        {
            // Only the adopted-tool path checks the group here. A button newly built from a menu
            // item is on no toolbars manager yet, so EnsureOptionSet would find nothing to
            // register.
            this.EnsureOptionSet();
        }

        internal ToolCheck(ToolStripMenuItem toolStripItem)
            : this(new StateButtonTool(toolStripItem.Name), toolStripItem)
        {
        }

        private ToolCheck(StateButtonTool tool, ToolStripMenuItem toolStripItem)
            : base(tool, toolStripItem)
        {
            this.stateButtonTool = tool;
            this.menuItem = toolStripItem;
            if (this.menuItem != null)
            {
                // Copies the starting state so the button matches the menu item before any
                // CheckedChanged event fires.
                this.stateButtonTool.Checked = this.menuItem.Checked;
                this.menuItem.CheckedChanged += new EventHandler(this.OnMenuItemCheckedChanged);
                this.menuItem.TextChanged += new EventHandler(this.OnMenuItemTextChanged);
            }
        }

        public bool Checked
        {
            get
            {
                return this.stateButtonTool.Checked;
            }
            set
            {
                this.stateButtonTool.Checked = value;
            }
        }

        public string Group
        {
            get
            {
                return this.stateButtonTool.OptionSetKey;
            }
            set
            {
                // Assigning the key alone does not create the option set. EnsureOptionSet adds it
                // to the manager when it is missing. An empty key leaves the button in no group.
                this.stateButtonTool.OptionSetKey = value;
                this.EnsureOptionSet();
            }
        }

        private void OnMenuItemTextChanged(object sender, EventArgs e)
        {
            this.stateButtonTool.SharedProps.Caption = this.menuItem.Text;
        }

        private void OnMenuItemCheckedChanged(object sender, EventArgs e)
        {
            if (this.stateButtonTool.ToolbarsManager != null)
            {
                // ToolClick events are switched off while the check state is copied and switched
                // on again afterwards, so mirroring the menu item is not raised as a click on the
                // button.
                this.stateButtonTool.ToolbarsManager.EventManager.SetEnabled(ToolbarEventIds.ToolClick, false);
            }
            this.stateButtonTool.Checked = this.menuItem.Checked;
            if (this.stateButtonTool.ToolbarsManager != null)
            {
                this.stateButtonTool.ToolbarsManager.EventManager.SetEnabled(ToolbarEventIds.ToolClick, true);
            }
        }

        private void EnsureOptionSet()
        {
            // An empty key means the button belongs to no group and nothing has to be registered;
            // nor can anything be registered before the tool is on a toolbars manager.
            if (this.stateButtonTool.OptionSetKey.Length > 0 && this.stateButtonTool.ToolbarsManager != null)
            {
                // The set is added only when missing, so every button given the same key joins one
                // shared option set.
                if (!this.stateButtonTool.ToolbarsManager.OptionSets.Exists(this.stateButtonTool.OptionSetKey))
                {
                    this.stateButtonTool.ToolbarsManager.OptionSets.Add(false, this.stateButtonTool.OptionSetKey);
                }
                // Clearing the key and assigning it again re-applies it now that the option set is
                // sure to exist on the manager.
                string key = this.stateButtonTool.OptionSetKey;
                this.stateButtonTool.OptionSetKey = "";
                this.stateButtonTool.OptionSetKey = key;
            }
        }
    }
}
