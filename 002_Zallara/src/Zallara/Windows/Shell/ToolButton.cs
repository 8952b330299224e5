/*
 * Wraps an UltraWinToolbars tool as a shell tool button. When built from a ToolStripItem, it
 * creates a ButtonTool keyed by the item's Name and copies each later change of the item's text
 * into the tool's shared caption.
 */
namespace Zallara.Windows.Shell
{
    using Infragistics.Win.UltraWinToolbars;
    using System;
    using System.Windows.Forms;
    using Zallara.Windows.Shell.Utility;

    /// <summary>
    /// Encapsulates a tool button.
    /// </summary>
    public class ToolButton : Tool, IToolButton
    {
        /// <summary>
        /// No ToolStripItem is linked here, so no caption sync is subscribed.
        /// </summary>
        internal ToolButton(ToolBase tool)
            : this(tool, null)
        {
        }

        internal ToolButton(ToolStripItem toolStripItem)
            : this(new ButtonTool(toolStripItem.Name), toolStripItem)
        {
        }

        private ToolButton(ToolBase tool, ToolStripItem toolStripItem)
            : base(tool, toolStripItem)
        {
            // Keep the caption in sync with the text of the tool strip item.
            if (toolStripItem != null)
            {
                toolStripItem.TextChanged += new EventHandler(toolStripItem_TextChanged);
            }
        }

        private void toolStripItem_TextChanged(Object sender, EventArgs e)
        {
            this.UltraTool.SharedProps.Caption = this.ToolStripItem.Text;
        }
    }
}
