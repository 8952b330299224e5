/*
 * Wraps a control container tool so that a WinForms control can be hosted on the toolbars. When
 * built from a ToolStripControlHost, a tool is created with the host's name and given the host's
 * control. The Control property reads and writes straight through to that tool.
 */
#region Using Directives

using System.Windows.Forms;
using Infragistics.Win.UltraWinToolbars;

#endregion

namespace Zallara.Windows.Shell
{
    public sealed class ToolContainer : Tool, IToolContainer
    {
        #region Constructors

        internal ToolContainer(ControlContainerTool tool)
            : base(tool)
        {
        }

        internal ToolContainer(ToolStripControlHost toolStripItem)
            : base(new ControlContainerTool(toolStripItem.Name), toolStripItem)
        {
            this.Control = toolStripItem.Control;
        }

        #endregion

        #region Properties

        public Control Control
        {
            get
            {
                // The cast holds because both constructors pass a ControlContainerTool to the base
                // class.
                return ((ControlContainerTool)this.UltraTool).Control;
            }
            set
            {
                ((ControlContainerTool)this.UltraTool).Control = value;
            }
        }

        #endregion
    }
}
