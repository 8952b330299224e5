using System.Drawing;
using System.Windows.Forms;
using Infragistics.Shared;
using Infragistics.Win;
using Infragistics.Win.UltraWinToolbars;

namespace Zallara.Windows.Shell
{
	/// <summary>
	/// Models a toolbar.
	/// </summary>
	public sealed class Toolbar : IToolbar
	{
		private Infragistics.Win.UltraWinToolbars.UltraToolbar toolbar;
		private ToolbarToolCollection tools;
		/// <summary>
		/// The tag is kept in this wrapper, not on the UltraToolbar, so another wrapper created for
		/// the same toolbar does not see it.
		/// </summary>
		private object tag;

		internal Toolbar(Infragistics.Win.UltraWinToolbars.UltraToolbar toolbar)
		{
			this.toolbar = toolbar;
			// The collection wraps this toolbar's own Tools, so changes made through it act on
			// this toolbar.
			this.tools = new ToolbarToolCollection(this.toolbar.Tools);
		}

		//
		// Toolbar
		//

		/// <summary>
		/// Gets or sets a boolean value that indicates whether the end user can customize the toolbar at run time.
		/// </summary>
		public bool AllowCustomize
		{
			get
			{
				// When attached to a manager, the resolved value includes manager-wide defaults.
				// When detached, only an explicit False means disallowed, so Default reads as
				// allowed. The other Allow getters follow the same rule.
				if (this.toolbar.ToolbarsManager != null)
					return this.toolbar.SettingsResolved.AllowCustomizeResolved;
				return (this.toolbar.Settings.AllowCustomize != DefaultableBoolean.False);
			}
			set
			{
				// Always writes an explicit True or False, never Default, so the manager-wide
				// setting stops applying to this toolbar. The other Allow setters behave the same
				// way.
				this.toolbar.Settings.AllowCustomize = value ? DefaultableBoolean.True : DefaultableBoolean.False;
			}
		}

		/// <summary>
		/// Gets or sets a boolean value that determines if the end user can dock the toolbar against the bottom of the owning form.
		/// </summary>
		public bool AllowDockStyleBottom
		{
			get
			{
				if (this.toolbar.ToolbarsManager != null)
					return this.toolbar.SettingsResolved.AllowDockBottomResolved;
				return (this.toolbar.Settings.AllowDockBottom != DefaultableBoolean.False);
			}
			set
			{
				this.toolbar.Settings.AllowDockBottom = value ? DefaultableBoolean.True : DefaultableBoolean.False;
			}
		}

		/// <summary>
		/// Gets or sets a boolean value that determines if the end user can dock the toolbar against the left of the owning form.
		/// </summary>
		public bool AllowDockStyleLeft
		{
			get
			{
				if (this.toolbar.ToolbarsManager != null)
					return this.toolbar.SettingsResolved.AllowDockLeftResolved;
				return (this.toolbar.Settings.AllowDockLeft != DefaultableBoolean.False);
			}
			set
			{
				this.toolbar.Settings.AllowDockLeft = value ? DefaultableBoolean.True : DefaultableBoolean.False;
			}
		}

		/// <summary>
		/// Gets or sets a boolean value that determines if the end user can dock the toolbar against the right of the owning form.
		/// </summary>
		public bool AllowDockStyleRight
		{
			get
			{
				if (this.toolbar.ToolbarsManager != null)
					return this.toolbar.SettingsResolved.AllowDockRightResolved;
				return (this.toolbar.Settings.AllowDockRight != DefaultableBoolean.False);
			}
			set
			{
				this.toolbar.Settings.AllowDockRight = value ? DefaultableBoolean.True : DefaultableBoolean.False;
			}
		}

		/// <summary>
		/// Gets or sets a boolean value that determines if the end user can dock the toolbar against the top of the owning form.
		/// </summary>
		public bool AllowDockStyleTop
		{
			get
			{
				if (this.toolbar.ToolbarsManager != null)
					return this.toolbar.SettingsResolved.AllowDockTopResolved;
				return (this.toolbar.Settings.AllowDockTop != DefaultableBoolean.False);
			}
			set
			{
				this.toolbar.Settings.AllowDockTop = value ? DefaultableBoolean.True : DefaultableBoolean.False;
			}
		}

		/// <summary>
		/// Gets or sets a boolean value that determines if the toolbar can be floated.
		/// </summary>
		public bool AllowDockStyleNone
		{
			get
			{
				if (this.toolbar.ToolbarsManager != null)
					return this.toolbar.SettingsResolved.AllowFloatingResolved;
				return (this.toolbar.Settings.AllowFloating != DefaultableBoolean.False);
			}
			set
			{
				this.toolbar.Settings.AllowFloating = value ? DefaultableBoolean.True : DefaultableBoolean.False;
			}
		}

		/// <summary>
		/// Returns the current dock.
		/// </summary>
		public DockStyle DockStyle
		{
			get
			{
				switch (this.toolbar.DockedPosition)
				{
					case Infragistics.Win.UltraWinToolbars.DockedPosition.Left:
						return DockStyle.Left;
					case Infragistics.Win.UltraWinToolbars.DockedPosition.Right:
						return DockStyle.Right;
					case Infragistics.Win.UltraWinToolbars.DockedPosition.Top:
						return DockStyle.Top;
					case Infragistics.Win.UltraWinToolbars.DockedPosition.Bottom:
						return DockStyle.Bottom;
					// Floating and any other unlisted position report None.
					default:
						return DockStyle.None;
				}
			}
		}

		/// <summary>
		/// Gets the line number of the docked position of the toolbar.
		/// </summary>
		public int DockLine
		{
			get
			{
				return this.toolbar.DockedRow;
			}
		}

		/// <summary>
		/// Gets the column number of the docked position of the toolbar.
		/// </summary>
		public int DockOffset
		{
			get
			{
				return this.toolbar.DockedColumn;
			}
		}

		/// <summary>
		/// Gets or sets the location of the toolbar in floating mode.
		/// </summary>
		public Point FloatingLocation
		{
			get
			{
				return this.toolbar.FloatingLocation;
			}
			set
			{
				this.toolbar.FloatingLocation = value;
			}
		}

		/// <summary>
		/// Gets or sets the size of the toolbar while floating.
		/// </summary>
		public Size FloatingSize
		{
			get
			{
				return this.toolbar.FloatingSize;
			}
			set
			{
				this.toolbar.FloatingSize = value;
			}
		}

		/// <summary>
		/// Gets the name the toolbar.
		/// </summary>
		public string Name
		{
			get
			{
				return this.toolbar.Key;
			}
		}

		/// <summary>
		/// User defined data attached to the toolbar.
		/// </summary>
		public object Tag
		{
			get
			{
				return this.tag;
			}
			set
			{
				this.tag = value;
			}
		}

		/// <summary>
		/// Gets or sets the caption of the toolbar.
		/// </summary>
		public string Title
		{
			get
			{
				return this.toolbar.Text;
			}
			set
			{
				this.toolbar.Text = value;
			}
		}

		/// <summary>
		/// Gets the tools collection.
		/// </summary>
		public IToolbarToolCollection Tools
		{
			get
			{
				return this.tools;
			}
		}

		/// <summary>
		/// Gets the visibility of the toolbar.
		/// </summary>
		public bool Visible
		{
			get
			{
				return this.toolbar.Visible;
			}
		}

		/// <summary>
		/// Gets or sets whether tools in toolbar fill the toolbar.
		/// </summary>
		public bool Fill
		{
			// True only for an explicit True in this toolbar's own settings; the resolved value is
			// not consulted.
			get
			{
				// Docked position only
				return this.toolbar.Settings.FillEntireRow == DefaultableBoolean.True;
			}
			// False writes Default rather than False, which clears the override instead of
			// forbidding the fill.
			set
			{
				// Docked position only
				this.toolbar.Settings.FillEntireRow = value ? DefaultableBoolean.True : DefaultableBoolean.Default;
			}
		}
		
		/// <summary>
		/// Docks the toolbar to the specified side.
		/// </summary>
		/// <param name="dockStyle">The edge of the form to dock to.</param>
		public void Dock(DockStyle dockStyle)
		{
			// DockStyle.Fill has no case here, so it leaves the position unchanged.
			switch (dockStyle)
			{
				case DockStyle.Left:
					this.toolbar.DockedPosition = Infragistics.Win.UltraWinToolbars.DockedPosition.Left;
					break;
				case DockStyle.Right:
					this.toolbar.DockedPosition = Infragistics.Win.UltraWinToolbars.DockedPosition.Right;
					break;
				case DockStyle.Top:
					this.toolbar.DockedPosition = Infragistics.Win.UltraWinToolbars.DockedPosition.Top;
					break;
				case DockStyle.Bottom:
					this.toolbar.DockedPosition = Infragistics.Win.UltraWinToolbars.DockedPosition.Bottom;
					break;
				case DockStyle.None:
					this.toolbar.DockedPosition = Infragistics.Win.UltraWinToolbars.DockedPosition.Floating;
					break;
			}
		}

		/// <summary>
		/// Docks the toolbar to the specified side and position.
		/// </summary>
		/// <param name="dockStyle">The edge of the form to dock to.</param>
		/// <param name="dockLine">The line of the docked position of the toolbar.</param>
		/// <param name="dockOffset">The column of the docked position of the toolbar.</param>
		public void Dock(DockStyle dockStyle, int dockLine, int dockOffset)
		{
			// Same mapping as Dock(DockStyle), but also places the toolbar at the given row and
			// column. None floats the toolbar, and DockStyle.Fill does nothing.
			switch (dockStyle)
			{
				case DockStyle.Left:
					this.toolbar.Reposition(Infragistics.Win.UltraWinToolbars.DockedPosition.Left, dockLine, dockOffset);
					break;
				case DockStyle.Right:
					this.toolbar.Reposition(Infragistics.Win.UltraWinToolbars.DockedPosition.Right, dockLine, dockOffset);
					break;
				case DockStyle.Top:
					this.toolbar.Reposition(Infragistics.Win.UltraWinToolbars.DockedPosition.Top, dockLine, dockOffset);
					break;
				case DockStyle.Bottom:
					this.toolbar.Reposition(Infragistics.Win.UltraWinToolbars.DockedPosition.Bottom, dockLine, dockOffset);
					break;
				case DockStyle.None:
					this.toolbar.Reposition(Infragistics.Win.UltraWinToolbars.DockedPosition.Floating, dockLine, dockOffset);
					break;
			}
		}

		/// <summary>
		/// Switches the toolbar into the floating state.
		/// </summary>
		/// <remarks>
		/// The toolbar is switched into the floating state at the location determined by the <see cref="FloatingLocation"/> property.
		/// </remarks>
		public void Float()
		{
			this.toolbar.DockedPosition = Infragistics.Win.UltraWinToolbars.DockedPosition.Floating;
		}

		/// <summary>
		/// Hides the toolbar.
		/// </summary>
		public void Hide()
		{
			this.toolbar.Visible = false;
		}

		/// <summary>
		/// Shows the toolbar.
		/// </summary>
		public void Show()
		{
			this.toolbar.Visible = true;
		}

		internal UltraToolbar UltraToolbar
		{
			get
			{
				return this.toolbar;
			}
		}
	}
}
