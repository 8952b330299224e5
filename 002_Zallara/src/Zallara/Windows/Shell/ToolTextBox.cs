/*
 * Wraps a textbox tool and, when built from a ToolStripTextBox, keeps both texts in step. The
 * strip item's text is copied to the tool at construction and on every change, and the tool's Text
 * property changes are copied back. TextChanged is raised from the tool side, so it also fires for
 * text that came from the strip item. Subscribers are held in a private delegate field behind
 * explicit add and remove accessors.
 */
#region Using Directives

using System;
using System.Windows.Forms;
using Infragistics.Shared;
using Infragistics.Win.UltraWinToolbars;


#endregion

namespace Zallara.Windows.Shell
{
    public sealed class ToolTextBox : Tool, IToolTextBox
    {
        #region Constructors

        internal ToolTextBox(TextBoxTool tool)
            : this(tool, null)
        {
        }

        internal ToolTextBox(ToolStripTextBox toolStripItem)
            : this(new TextBoxTool(toolStripItem.Name), toolStripItem)
        {
        }

        private ToolTextBox(TextBoxTool tool, ToolStripTextBox toolStripItem)
            : base(tool, toolStripItem)
        {
            this.textBoxTool = tool;
            if (toolStripItem != null)
            {
                // Copies the text before subscribing, so the tool starts equal to the strip item.
                this.textBoxTool.Text = toolStripItem.Text;
                toolStripItem.TextChanged += new EventHandler(this.OnToolStripTextChanged);
            }
            // This is subscribed even without a strip item, so TextChanged is raised for adopted
            // tools as well.
            textBoxTool.SubObjectPropChanged += new SubObjectPropChangeEventHandler(OnTextToolSubObjectPropChanged);
        }

        #endregion

        TextBoxTool textBoxTool;

        #region Properties

        public string Text
        {
            get
            {
                return (this.UltraTool as TextBoxTool).Text;
            }
            set
            {
                (this.UltraTool as TextBoxTool).Text = value;
            }
        }
        EventHandler toolTextChanged;

        public event EventHandler TextChanged
        {
            add
            {
                this.toolTextChanged += value;
            }
            remove
            {
                this.toolTextChanged -= value;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Copying to the strip item fires OnToolStripTextChanged, which sets the same text again;
        /// the round trip ends because the text is unchanged.
        /// </summary>
        void OnTextToolSubObjectPropChanged(PropChangeInfo e)
        {
            if ((PropertyIds)e.PropId == PropertyIds.Text)
            {
                // ToolStripItem is null for a tool adopted without a strip item. In that case only
                // the event is raised.
                if (ToolStripItem != null)
                {
                    ToolStripItem.Text = textBoxTool.Text;
                }
                OnTextChanged(EventArgs.Empty);
            }
        }

        void OnToolStripTextChanged(object sender, EventArgs e)
        {
            this.textBoxTool.Text = this.ToolStripItem.Text;
        }

        void OnTextChanged(EventArgs e)
        {
            // The field is null when no handler is attached.
            if (this.toolTextChanged != null)
            {
                this.toolTextChanged(this, e);
            }
        }

        #endregion
    }
}
