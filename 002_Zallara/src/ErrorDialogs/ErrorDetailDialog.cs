/*
 * Shows a list of error strings one at a time in a read-only text box, starting at the last entry.
 * The previous and next buttons step an index through the list, and DisplayError refreshes both
 * the text and which buttons are enabled after every step.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;

namespace ErrorDialogs
{
	internal class ErrorDetailDialog : System.Windows.Forms.Form
	{
		private List<string> _errors;
		private int _index;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.Button _ok;
		private System.Windows.Forms.Button _next;
		private System.Windows.Forms.Button _previous;
		private System.Windows.Forms.TextBox _error;

		public ErrorDetailDialog( List<string> errors )
		{
			_errors = errors;
			// The dialog opens on the last entry. An empty list gives -1, which shows empty text
			// with both buttons disabled.
			_index = _errors.Count-1;
			// InitializeComponent creates the text box and buttons, so it must run before
			// DisplayError touches them.
			InitializeComponent();
			DisplayError();
		}

		private void DisplayError()
		{
			if( _index < 0 || _index > _errors.Count )
			{
				_error.Text="";
			}
			else
			{
				_error.Text = _errors[_index];
			}
			_previous.Enabled = HasPrevious;
			_next.Enabled = HasNext;
		}

		private bool HasPrevious
		{
			get
			{
				return _index > 0;
			}
		}

		private bool HasNext
		{
			get
			{
				return _index < _errors.Count-1;
			}
		}

		private void Previous( object sender, EventArgs e )
		{
			if( HasPrevious )
			{
				_index--;
				DisplayError();
				// On reaching the first entry, _previous has just been disabled, so focus moves to
				// _next.
				if( !HasPrevious )
				{
					_next.Focus();
				}
			}
		}

		private void Next( object sender, EventArgs e )
		{
			if( HasNext )
			{
				_index++;
				DisplayError();
				// Likewise, reaching the last entry moves focus to _previous.
				if( !HasNext )
				{
					_previous.Focus();
				}
			}
		}
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ErrorDetailDialog));
			this._ok = new System.Windows.Forms.Button();
			this._next = new System.Windows.Forms.Button();
			this._previous = new System.Windows.Forms.Button();
			this._error = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// _ok
			// 
			resources.ApplyResources(this._ok, "_ok");
			this._ok.DialogResult = System.Windows.Forms.DialogResult.OK;
			this._ok.Name = "_ok";
			this._ok.UseVisualStyleBackColor = true;
			// 
			// _next
			// 
			resources.ApplyResources(this._next, "_next");
			this._next.Name = "_next";
			this._next.UseVisualStyleBackColor = true;
			this._next.Click += new System.EventHandler(this.Next);
			// 
			// _previous
			// 
			resources.ApplyResources(this._previous, "_previous");
			this._previous.Name = "_previous";
			this._previous.UseVisualStyleBackColor = true;
			this._previous.Click += new System.EventHandler(this.Previous);
			// 
			// _error
			// 
			resources.ApplyResources(this._error, "_error");
			this._error.Name = "_error";
			this._error.ReadOnly = true;
			// 
			// ErrorDetailDialog
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this._error);
			this.Controls.Add(this._previous);
			this.Controls.Add(this._next);
			this.Controls.Add(this._ok);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ErrorDetail";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion
	}
}
