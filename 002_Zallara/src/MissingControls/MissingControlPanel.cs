/*
 * Shows a placeholder label naming a control type. The label's resource text is used as a format
 * template and the type name fills its placeholder.
 */
using System.ComponentModel;
using System.Windows.Forms;

namespace MissingControls
{
	internal class MissingControlPanel : System.Windows.Forms.UserControl
	{
		private string _missingControlType;
		private System.Windows.Forms.Label _label;

		public MissingControlPanel( string missingControlType )
		{
			// Must run first, because the label text loaded here is the format string used below.
			InitializeComponent();

			_missingControlType	= missingControlType;
			_label.Text = string.Format( 
									  System.Globalization.CultureInfo.CurrentCulture, 
									  _label.Text, 
									  missingControlType );
		}

		public string MissingControlType
		{
			get
			{
				return _missingControlType;
			}
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MissingControlPanel));
			this._label = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// _label
			// 
			resources.ApplyResources(this._label, "_label");
			this._label.Name = "_label";
			// 
			// MissingControlPanel
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
			this.Controls.Add(this._label);
			this.Name = "Missing";
			this.ResumeLayout(false);
		}
		#endregion
	}
}
