/*
 * Wraps a popup menu tool as a parent for child tools. The popup's tool collection is exposed
 * through a ToolbarToolCollection wrapper created once in the constructor. When built from a
 * ToolStripDropDownItem, the new popup takes the item's name, and its caption follows the item's
 * text through OnCaptionChanged.
 */
#region Using Directives

using System;
using System.Windows.Forms;
using Infragistics.Win.UltraWinToolbars;

#endregion

namespace Zallara.Windows.Shell
{
    public sealed class ToolParent : Tool, IToolParent
    {
        private ToolbarToolCollection tools;

        #region Constructors

        internal ToolParent(PopupMenuTool tool)
            : this(tool, null)
        {
        }

        internal ToolParent(ToolStripDropDownItem toolStripItem)
            : this(new PopupMenuTool(toolStripItem.Name), toolStripItem)
        {
        }

        private ToolParent(ToolBase tool, ToolStripDropDownItem toolStripItem)
            : base(tool, toolStripItem)
        {
            // The cast needs a PopupMenuTool, which both public constructors supply.
            this.tools = new ToolbarToolCollection(((PopupMenuTool)this.UltraTool).Tools);
            if (toolStripItem != null)
            {
                toolStripItem.TextChanged += new EventHandler(this.OnCaptionChanged);
            }
        }

        #endregion

        #region Properties

        public IToolbarToolCollection Tools
        {
            get
            {
                return this.tools;
            }
        }

        #endregion

        #region Methods

        private void OnCaptionChanged(object sender, EventArgs e)
        {
            // Only text changes after construction are copied; the caption is not set from the
            // strip item at construction.
            this.UltraTool.SharedProps.Caption = this.ToolStripItem.Text;
        }

        #endregion
    }
}
