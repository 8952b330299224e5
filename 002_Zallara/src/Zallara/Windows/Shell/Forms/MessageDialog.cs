/*
 * Builds a message-box-like form with an icon, a button set, a message that grows the form to fit,
 * and an optional "do not show again" check box. All seven buttons exist in the layout. The
 * Buttons setter hides unused ones, moves the rest into other buttons' slots and narrows the form.
 * The static Error, Info and Query helpers instead call MessageBox.Show inside a WaitCursor scope.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Zallara.Windows.Shell.Utility;

namespace Zallara.Windows.Shell.Forms
{
	public class MessageDialog : System.Windows.Forms.Form
	{
		private bool _donotshowagainVisible;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.CheckBox _dontShowAgain;
		private System.Windows.Forms.Button _ok;
		private System.Windows.Forms.Button _cancel;
		private System.Windows.Forms.Button _yes;
		private System.Windows.Forms.Button _no;
		private System.Windows.Forms.Button _abort;
		private System.Windows.Forms.Button _retry;
		private System.Windows.Forms.Button _ignore;
		private System.Windows.Forms.Label _message;
		private System.Windows.Forms.PictureBox _icon;
		private System.Windows.Forms.ImageList _images;

		public MessageDialog( string caption, MessageBoxButtons buttons, MessageBoxIcon icon, string message )
		{
			this.InitializeComponent();
			// Takes the transparent colour from the top-left pixel of the first image, so it needs
			// the image stream that InitializeComponent loads.
			this._images.TransparentColor = ((Bitmap)this._images.Images[0]).GetPixel( 0, 0 );
			Icon = icon;
			Buttons = buttons;
			Message	= message;
			this.Text = caption;
			// The field is false at construction, so the check box stays hidden until
			// DoNotShowAgainVisible is set.
			_dontShowAgain.Visible = _donotshowagainVisible;
			return;
		}

		public static void Error( string caption, Exception exception )
		{
			using( new WaitCursor( null, false ) )
			{
				MessageBox.Show(	exception.Message,
									caption,
									MessageBoxButtons.OK,
									MessageBoxIcon.Error );
			}
		}

		/// <summary>
		/// message is a composite format string filled from parameters with the current culture, so
		/// literal braces must be doubled.
		/// </summary>
		public static void Error( string caption, string message, params object[] parameters )
		{
			using( new WaitCursor( null, false ) )
			{
				MessageBox.Show(	string.Format( System.Globalization.CultureInfo.CurrentCulture, message, parameters ),
									caption,
									MessageBoxButtons.OK,
									MessageBoxIcon.Error );
			}
		}

		public static void Info( string caption, string message, params object[] parameters )
		{
			using( new WaitCursor( null, false ) )
			{
				MessageBox.Show(	string.Format( System.Globalization.CultureInfo.CurrentCulture, message, parameters ),
									caption,
									MessageBoxButtons.OK,
									MessageBoxIcon.Information );
			}
		}

		/// <summary>
		/// Returns whichever button the user chose. The icon is always the question mark.
		/// </summary>
		public static DialogResult Query( string caption, MessageBoxButtons buttons, string message, params object[] parameters )
		{
			DialogResult	result;

			using( new WaitCursor( null, false ) )
			{
				result = MessageBox.Show(	string.Format( System.Globalization.CultureInfo.CurrentCulture, message, parameters ),
											caption,
											buttons,
											MessageBoxIcon.Question );
			}
			return result;
		}

		/// <summary>
		/// Lets the label size itself to the text, then grows the form by the same amount. For
		/// example, a 200x40 label becoming 260x55 widens the form by 60 and heightens it by 15.
		/// </summary>
		private string Message
		{
			set
			{
				Size	controlSize;

				controlSize		= this._message.Size;
				this._message.AutoSize = true;
				this._message.Text	= value;

				Width	+= this._message.Width - controlSize.Width;
				Height	+= this._message.Height - controlSize.Height;
			}
		}

		/// <summary>
		/// Hides Form.Icon and maps Error, Question, Exclamation and Information to image list
		/// entries 0 to 3. Any other value hides the picture box.
		/// </summary>
		private new MessageBoxIcon Icon
		{
			set
			{
				switch( value )
				{
				case MessageBoxIcon.Error:
					this._icon.Image = _images.Images[0];
					break;
				case MessageBoxIcon.Question:
					this._icon.Image = _images.Images[1];
					break;
				case MessageBoxIcon.Exclamation:
					this._icon.Image = _images.Images[2];
					break;
				case MessageBoxIcon.Information:
					this._icon.Image = _images.Images[3];
					break;
				default:
					this._icon.Hide();
					break;
				}
			}
		}

		/// <summary>
		/// Hides unused buttons and sets the accept and cancel buttons. The form is then narrowed
		/// by the distance from _ignore's left edge to the leftmost kept slot. For example, with
		/// Width 400, _cancel.Left 250 and _ignore.Left 10, the OK case gives an offset of 240,
		/// leaving a width of 160.
		/// </summary>
		private MessageBoxButtons Buttons
		{
			set
			{
				int	widthOffset = 0;
				
				switch( value )
				{
				case MessageBoxButtons.AbortRetryIgnore:
					widthOffset		= this._yes.Left - this._ignore.Left;
					this._yes.Hide();
					this._no.Hide();
					this._cancel.Hide();
					this._ok.Hide();

					// Slots are read from buttons just hidden; hiding does not change their
					// Location.
					this._abort.Location	= this._yes.Location;
					this._retry.Location	= this._ok.Location;
					this._ignore.Location	= this._cancel.Location;

					AcceptButton			= this._retry;
					CancelButton			= this._ignore;
					this._ignore.Focus();
					break;
				case MessageBoxButtons.OK:
					widthOffset				= _cancel.Left - this._ignore.Left;
					this._abort.Hide();
					this._retry.Hide();
					this._ignore.Hide();
					this._yes.Hide();
					this._no.Hide();
					this._cancel.Hide();

					this._ok.Location		= this._cancel.Location;

					AcceptButton			= this._ok;
					// Both accept and cancel map to _ok, so Escape also closes with OK.
					CancelButton			= _ok;
					_ok.Focus();
					break;
				case MessageBoxButtons.OKCancel:
					widthOffset				= this._ok.Left - this._ignore.Left;
					this._abort.Hide();
					this._retry.Hide();
					this._ignore.Hide();
					this._yes.Hide();
					this._no.Hide();

					AcceptButton			= this._ok;
					CancelButton			= this._cancel;
					this._cancel.Focus();
					break;
				case MessageBoxButtons.RetryCancel:
					widthOffset				= this._ok.Left - this._ignore.Left;
					this._abort.Hide();
					this._ignore.Hide();
					this._yes.Hide();
					this._no.Hide();
					this._ok.Hide();

					this._retry.Location	= this._ok.Location;

					AcceptButton			= this._retry;
					CancelButton			= this._cancel;
					this._cancel.Focus();
					break;
				case MessageBoxButtons.YesNo:
					widthOffset				= this._ok.Left - this._ignore.Left;
					this._abort.Hide();
					this._retry.Hide();
					this._ignore.Hide();
					this._cancel.Hide();
					this._ok.Hide();

					this._yes.Location		= this._ok.Location;
					this._no.Location		= this._cancel.Location;

					AcceptButton			= this._yes;
					CancelButton			= this._no;
					this._no.Focus();
					break;
				case MessageBoxButtons.YesNoCancel:
					widthOffset				= this._yes.Left - this._ignore.Left;
					this._abort.Hide();
					this._retry.Hide();
					this._ignore.Hide();
					this._ok.Hide();

					this._no.Location		= this._ok.Location;
					AcceptButton			= this._yes;
					CancelButton			= this._cancel;
					this._cancel.Focus();
					break;
				// Any other value keeps every button visible and leaves widthOffset at 0, so the
				// size does not change.
				default:
					break;
				}
				// The narrowed width becomes the minimum width, while the existing minimum height
				// is kept.
				MinimumSize	= new Size( Width - widthOffset, MinimumSize.Height );
				Width -= widthOffset;
			}
		}

		public bool DoNotShowAgainVisible
		{
			get
			{
				return this._donotshowagainVisible;
			}
			set
			{
				this._donotshowagainVisible = value;
				_dontShowAgain.Visible		= value;
			}
		}

		/// <summary>
		/// Reads and writes the check box directly, with no separate copy.
		/// </summary>
		public bool DoNotShowAgain
		{
			get
			{
				return this._dontShowAgain.Checked;
			}
			set
			{
				this._dontShowAgain.Checked = value;
			}
		}
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager( typeof(MessageDialog) );
			this._dontShowAgain = new System.Windows.Forms.CheckBox();
			this._ok = new System.Windows.Forms.Button();
			this._cancel = new System.Windows.Forms.Button();
			this._yes = new System.Windows.Forms.Button();
			this._no = new System.Windows.Forms.Button();
			this._abort = new System.Windows.Forms.Button();
			this._retry = new System.Windows.Forms.Button();
			this._ignore = new System.Windows.Forms.Button();
			this._message = new System.Windows.Forms.Label();
			this._icon = new System.Windows.Forms.PictureBox();
			this._images = new System.Windows.Forms.ImageList(this.components);
			((System.ComponentModel.ISupportInitialize)(this._icon)).BeginInit();
			this.SuspendLayout();
			// 
			// _dontShowAgain
			// 
			resources.ApplyResources(this._dontShowAgain, "_dontShowAgain");
			this._dontShowAgain.Name = "_dontShowAgain";
			this._dontShowAgain.UseVisualStyleBackColor = true;
			// 
			// _ok
			// 
			resources.ApplyResources(this._ok, "_ok");
			this._ok.DialogResult = System.Windows.Forms.DialogResult.OK;
			this._ok.Name = "_ok";
			this._ok.UseVisualStyleBackColor = true;
			// 
			// _cancel
			// 
			resources.ApplyResources(this._cancel, "_cancel");
			this._cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this._cancel.Name = "_cancel";
			this._cancel.UseVisualStyleBackColor = true;
			// 
			// _yes
			// 
			resources.ApplyResources(this._yes, "_yes");
			this._yes.DialogResult = System.Windows.Forms.DialogResult.Yes;
			this._yes.Name = "_yes";
			this._yes.UseVisualStyleBackColor = true;
			// 
			// _no
			// 
			resources.ApplyResources(this._no, "_no");
			this._no.DialogResult = System.Windows.Forms.DialogResult.No;
			this._no.Name = "_no";
			this._no.UseVisualStyleBackColor = true;
			// 
			// _abort
			// 
			resources.ApplyResources(this._abort, "_abort");
			this._abort.DialogResult = System.Windows.Forms.DialogResult.Abort;
			this._abort.Name = "_abort";
			this._abort.UseVisualStyleBackColor = true;
			// 
			// _retry
			// 
			resources.ApplyResources(this._retry, "_retry");
			this._retry.DialogResult = System.Windows.Forms.DialogResult.Retry;
			this._retry.Name = "_retry";
			this._retry.UseVisualStyleBackColor = true;
			// 
			// _ignore
			// 
			resources.ApplyResources(this._ignore, "_ignore");
			this._ignore.DialogResult = System.Windows.Forms.DialogResult.Ignore;
			this._ignore.Name = "_ignore";
			this._ignore.UseVisualStyleBackColor = true;
			// 
			// _message
			// 
			resources.ApplyResources(this._message, "_message");
			this._message.Name = "_message";
			// 
			// _icon
			// 
			resources.ApplyResources(this._icon, "_icon");
			this._icon.Name = "_icon";
			this._icon.TabStop = false;
			// 
			// _images
			// 
			this._images.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("_images.ImageStream")));
			this._images.TransparentColor = System.Drawing.Color.Transparent;
			this._images.Images.SetKeyName(0, "");
			this._images.Images.SetKeyName(1, "");
			this._images.Images.SetKeyName(2, "");
			this._images.Images.SetKeyName(3, "");
			// 
			// MessageDialog
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this._icon);
			this.Controls.Add(this._message);
			this.Controls.Add(this._ignore);
			this.Controls.Add(this._retry);
			this.Controls.Add(this._abort);
			this.Controls.Add(this._no);
			this.Controls.Add(this._yes);
			this.Controls.Add(this._cancel);
			this.Controls.Add(this._ok);
			this.Controls.Add(this._dontShowAgain);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "MessageDialog";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			((System.ComponentModel.ISupportInitialize)(this._icon)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion
	}
}
