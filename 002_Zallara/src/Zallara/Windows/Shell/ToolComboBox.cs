/*
 * Wraps a toolbars combo box tool and, when built from a ToolStripComboBox, mirrors that strip
 * item's drop-down style, auto-complete, items and text. SyncItems does the mirroring: it aligns
 * the tool's value list with the strip item's items by position, then copies the strip text. It
 * runs before every read of Items, SelectedItem or SelectedItemIndex, before the drop-down opens,
 * and whenever the strip text changes. In the other direction, a value change in the tool is
 * copied back to the strip item's text. A tool adopted without a strip item skips all of this
 * syncing.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Infragistics.Win;
using Infragistics.Win.UltraWinToolbars;

namespace Zallara.Windows.Shell
{
    public sealed class ToolComboBox : Tool, IToolComboBox
    {
        private ComboBoxTool comboBoxTool;
        private ToolStripComboBox toolStripComboBox;

        internal ToolComboBox(ComboBoxTool tool)
            : this(tool, null)
        {
        }

        internal ToolComboBox(ToolStripComboBox toolStripItem)
            : this(new ComboBoxTool(toolStripItem.Name), toolStripItem)
        {
            // This runs after the private constructor, so it overrides the AutoComplete = true set
            // there for DropDown style. A strip box whose AutoCompleteMode is None ends with
            // auto-complete off either way.
            this.comboBoxTool.AutoComplete = toolStripItem.AutoCompleteMode != AutoCompleteMode.None;
        }

        private ToolComboBox(ComboBoxTool tool, ToolStripComboBox toolStripItem)
            : base(tool, toolStripItem)
        {
            this.comboBoxTool = tool;
            this.toolStripComboBox = toolStripItem;
            if (this.toolStripComboBox != null)
            {
                // Only DropDownList keeps its style. Every other strip style, Simple included,
                // becomes DropDown.
                ComboBoxStyle style = toolStripItem.DropDownStyle;
                if (style == ComboBoxStyle.DropDownList)
                {
                    this.comboBoxTool.DropDownStyle = DropDownStyle.DropDownList;
                }
                else
                {
                    this.comboBoxTool.DropDownStyle = DropDownStyle.DropDown;
                    this.comboBoxTool.AutoComplete = true;
                }
                this.SyncItems();
                this.toolStripComboBox.TextChanged += new EventHandler(this.OnToolStripTextChanged);
                this.comboBoxTool.ToolValueChanged += new ToolEventHandler(this.OnToolValueChanged);
                this.comboBoxTool.BeforeToolDropdown += new BeforeToolDropdownEventHandler(this.OnBeforeToolDropdown);
            }
        }

        public IList<string> Items
        {
            get
            {
                this.SyncItems();
                List<string> items = new List<string>(this.comboBoxTool.ValueList.ValueListItems.Count);
                foreach (ValueListItem item in this.comboBoxTool.ValueList.ValueListItems)
                {
                    items.Add(item.DisplayText);
                }
                return items.AsReadOnly();
            }
            set
            {
                // When a strip item is attached, the next SyncItems call realigns this list to the
                // strip item's items. Values set here that differ from them do not last.
                this.comboBoxTool.ValueList.ResetValueListItems();
                foreach (string item in value)
                {
                    this.comboBoxTool.ValueList.ValueListItems.Add(item, item);
                }
            }
        }

        public string SelectedItem
        {
            get
            {
                this.SyncItems();
                // Returns an empty string, not null, when the value is unset or is not a string.
                if (!(this.comboBoxTool.Value is string))
                {
                    return "";
                }
                return (string)this.comboBoxTool.Value;
            }
            set
            {
                this.comboBoxTool.Value = value;
            }
        }

        public int SelectedItemIndex
        {
            get
            {
                this.SyncItems();
                return this.comboBoxTool.SelectedIndex;
            }
            set
            {
                this.comboBoxTool.SelectedIndex = value;
            }
        }

        private void OnBeforeToolDropdown(object sender, BeforeToolDropdownEventArgs e)
        {
            this.SyncItems();
        }

        private void OnToolStripTextChanged(object sender, EventArgs e)
        {
            this.SyncItems();
        }

        private void OnToolValueChanged(object sender, ToolEventArgs e)
        {
            // Setting the strip text raises its TextChanged, which runs SyncItems and writes the
            // same text back to the tool.
            base.ToolStripItem.Text = this.comboBoxTool.Text;
        }

        private void SyncItems()
        {
            if (this.toolStripComboBox != null)
            {
                // Walks the strip items by position. It appends when the tool list is shorter and
                // inserts the strip item where the values differ. Example: strip [A,B,C] and tool
                // [A,C]. At index 1, B differs from C, so B is inserted, giving [A,B,C]. At index
                // 2, C matches.
                for (int index = 0; index < this.toolStripComboBox.Items.Count; index++)
                {
                    object item = this.toolStripComboBox.Items[index];
                    if (index >= this.comboBoxTool.ValueList.ValueListItems.Count)
                    {
                        this.comboBoxTool.ValueList.ValueListItems.Add(item);
                    }
                    else if (!Equals(this.comboBoxTool.ValueList.ValueListItems[index].DataValue, item))
                    {
                        this.comboBoxTool.ValueList.ValueListItems.Insert(index, item, null);
                    }
                }
                // Trims any tail the strip no longer has. Example: tool [A,B,C,D] and strip [A,B].
                // RemoveAt(2) runs twice, leaving [A,B].
                while (this.comboBoxTool.ValueList.ValueListItems.Count > this.toolStripComboBox.Items.Count)
                {
                    this.comboBoxTool.ValueList.ValueListItems.RemoveAt(this.toolStripComboBox.Items.Count);
                }
                // The text is copied only after the list matches the strip item's items.
                this.comboBoxTool.Text = base.ToolStripItem.Text;
            }
        }
    }
}
