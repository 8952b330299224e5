using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Infragistics.Shared;
using Infragistics.Win;
using Infragistics.Win.UltraWinToolbars;

namespace Zallara.Windows.Shell
{
	/// <summary>
	/// Models a member of a tool collection.
	/// </summary>
	public class Tool : ITool
	{
		private Infragistics.Win.UltraWinToolbars.ToolBase ultraTool;
		private ToolCollection owner;
		private ToolStripItem toolStripItem;
		private ToolClearAction clearAction;
		private EventHandler eventClick;
		private string handler;

		/// <summary>
		/// Wraps a toolbars-manager tool in the matching wrapper type. When the manager docks
		/// within a ShellForm, the tool registered there under the same key decides the type. That
		/// lookup is the only way a ButtonTool becomes a ToolList rather than a ToolButton. Any
		/// unlisted tool kind falls back to a plain Tool.
		/// </summary>
		internal static Tool CreateInstance(ToolBase tool)
		{
			// Get back corresponding tool
			if (!tool.IsRootTool && tool.ToolbarsManager != null)
			{
				ShellForm shell = tool.ToolbarsManager.DockWithinContainer as ShellForm;
				if (shell != null)
				{
					// If the registered wrapper and this tool's kind do not pair up, the
					// type-based mapping below is used instead.
					ITool registeredTool = shell.Tools[tool.Key];
					if (registeredTool is ToolCheck && tool is StateButtonTool)
						return new ToolCheck(tool as StateButtonTool);
					if (registeredTool is ToolButton && tool is ButtonTool)
						return new ToolButton(tool as ButtonTool);
					if (registeredTool is ToolParent && tool is PopupMenuTool)
						return new ToolParent(tool as PopupMenuTool);
					if (registeredTool is ToolList && tool is ButtonTool)
						return new ToolList(tool as ButtonTool);
					if (registeredTool is ToolComboBox && tool is ComboBoxTool)
						return new ToolComboBox(tool as ComboBoxTool);
					if (registeredTool is ToolTextBox && tool is TextBoxTool)
						return new ToolTextBox(tool as TextBoxTool);
					if (registeredTool is ToolContainer && tool is ControlContainerTool)
						return new ToolContainer(tool as ControlContainerTool);
				}
			}

			// Create corresponding tool
			if (tool is StateButtonTool)
				return new ToolCheck(tool as StateButtonTool);
			if (tool is ButtonTool)
				return new ToolButton(tool as ButtonTool);
			if (tool is PopupMenuTool)
				return new ToolParent(tool as PopupMenuTool);
			if (tool is ComboBoxTool)
				return new ToolComboBox(tool as ComboBoxTool);
			if (tool is TextBoxTool)
				return new ToolTextBox(tool as TextBoxTool);
			if (tool is ControlContainerTool)
				return new ToolContainer(tool as ControlContainerTool);
			
			// Fallback
			return new Tool(tool);
		}

		/// <summary>
		/// Mirrors a strip item into a wrapper. ToolStripComboBox and ToolStripTextBox derive from
		/// ToolStripControlHost, so they must be tested first or they would become ToolContainer.
		/// </summary>
		internal static Tool CreateInstance(ToolStripItem toolStripItem)
		{
			// Specific tool types
			if (toolStripItem is ToolStripButton)
				return new ToolButton(toolStripItem as ToolStripButton);
			if (toolStripItem is ToolStripComboBox)
				return new ToolComboBox(toolStripItem as ToolStripComboBox);
			if (toolStripItem is ToolStripTextBox)
				return new ToolTextBox(toolStripItem as ToolStripTextBox);
			if (toolStripItem is ToolStripStatusLabel)
				return new Tool(toolStripItem as ToolStripStatusLabel);
			if (toolStripItem is ToolStripControlHost)
				return new ToolContainer(toolStripItem as ToolStripControlHost);

			// Fallbacks
			if (toolStripItem is ToolStripDropDownItem)
			{
				// A drop-down item with children becomes ToolParent. A childless menu item with
				// CheckOnClick becomes ToolCheck. Any other childless drop-down item becomes a
				// button.
				ToolStripDropDownItem toolStripItemParent = toolStripItem as ToolStripDropDownItem;
				if (toolStripItemParent.HasDropDownItems)
					return new ToolParent(toolStripItemParent);

				ToolStripMenuItem toolStripItemCheck = toolStripItem as ToolStripMenuItem;
				if (toolStripItemCheck != null && toolStripItemCheck.CheckOnClick)
					return new ToolCheck(toolStripItemCheck);

				return new ToolButton(toolStripItemParent);
			}

			// Fallback
			return new Tool(toolStripItem);
		}

		internal Tool(ToolBase tool) : this(tool, null)
		{
		}

		/// <summary>
		/// An item of no recognised kind becomes a label tool keyed by the item's Name.
		/// </summary>
		private Tool(ToolStripItem toolStripItem) : this(new Infragistics.Win.UltraWinToolbars.LabelTool(toolStripItem.Name), toolStripItem)
		{
		}

		/// <summary>
		/// Status labels keep their Spring setting, stay out of the customizer and align their text
		/// left.
		/// </summary>
		private Tool(ToolStripStatusLabel toolStripItem) : this(new Infragistics.Win.UltraWinToolbars.LabelTool(toolStripItem.Name), toolStripItem)
		{
			this.ultraTool.SharedProps.Spring = toolStripItem.Spring;
			this.ultraTool.SharedProps.ShowInCustomizer = false;
			this.ultraTool.SharedProps.AppearancesSmall.Appearance.TextHAlign = HAlign.Left;
		}

		internal Tool(ToolBase tool, ToolStripItem toolStripItem)
		{
			this.ultraTool = tool;
			this.toolStripItem = toolStripItem;
			this.ultraTool.ToolClick += new Infragistics.Win.UltraWinToolbars.ToolClickEventHandler(this.ultraTool_ToolClick);
            
			if (this.toolStripItem != null)
			{
				this.ultraTool.SharedProps.Caption = toolStripItem.Text;
				this.ultraTool.SharedProps.Visible = toolStripItem.Visible;
				this.ultraTool.SharedProps.Enabled = toolStripItem.Enabled;
				ToolStripMenuItem toolStripItemWithShortcut = toolStripItem as ToolStripMenuItem;
				if (toolStripItemWithShortcut != null)
					this.ultraTool.SharedProps.Shortcut = (Shortcut) toolStripItemWithShortcut.ShortcutKeys;
				this.ultraTool.SharedProps.ToolTipText = (toolStripItem.ToolTipText != null) ? toolStripItem.ToolTipText : "";
				this.ultraTool.SharedProps.AppearancesSmall.Appearance.Image = toolStripItem.Image;

				if (toolStripItem.OwnerItem != null)
				{
					// The category is the parent item's text with every non-word character and
					// underscore removed, so "&File..." becomes "File". Top-level items use the
					// owning strip's text instead.
					ultraTool.SharedProps.Category = nonAlphabetical.Replace(toolStripItem.OwnerItem.Text, "");
				}
				else if(toolStripItem.Owner != null)
				{
					ultraTool.SharedProps.Category = nonAlphabetical.Replace(toolStripItem.Owner.Text, "");
				}
				
				// Only Enabled and Visible keep following the strip item. Later changes to its
				// text, image, shortcut or tooltip are not copied.
				this.toolStripItem.EnabledChanged += new EventHandler(this.toolStripItem_EnabledChanged);
				this.toolStripItem.VisibleChanged += new EventHandler(this.toolStripItem_VisibleChanged);
			}
			if (this.ultraTool.IsRootTool || this.ultraTool.OwnerIsNull)
			{
				if (this.ultraTool.SharedProps.AppearancesSmall.Appearance.Image == null
					&& !(this.ultraTool is Infragistics.Win.UltraWinToolbars.ComboBoxTool))
				{
                    this.ultraTool.SharedProps.DisplayStyle = ToolDisplayStyle.TextOnlyAlways;          // Needed to ensure the text is actually diplayed
				}
			}
		}

		//
		// Tool
		//

		/// <summary>
		/// Determines whether the end user can customize the toolbar.
		/// </summary>
		public bool AllowCustomize
		{
			get
			{
				return this.ultraTool.SharedProps.ShowInCustomizer;
			}
			set
			{
				this.ultraTool.SharedProps.ShowInCustomizer = value;
			}
		}

		/// <summary>
		/// If true, the tool displays with a line preceding it.
		/// </summary>
		public bool Break
		{
			get
			{
				return this.ultraTool.IsFirstInGroupResolved;
			}
			set
			{
				// Group separators are set per placement. A root tool that has an owner is left
				// unchanged.
				if (!this.ultraTool.IsRootTool || this.ultraTool.OwnerIsNull)
					this.ultraTool.InstanceProps.IsFirstInGroup = value;
			}
		}

		/// <summary>
		/// The name of the category to which this tool belongs.
		/// </summary>
		public string Category
		{
			get
			{
				return this.ultraTool.SharedProps.Category;
			}
			set
			{
				this.ultraTool.SharedProps.Category = value;
			}
		}

		/// <summary>
		/// Determines if the tool is enabled.
		/// </summary>
		public bool Enabled
		{
			get
			{
				return this.ultraTool.SharedProps.Enabled;
			}
			set
			{
				this.ultraTool.SharedProps.Enabled = value;
			}
		}
		
		/// <summary>
		/// Handler method invoked on click, of the form <c>namespace.classname.method</c>, optionally followed by <c>,assemblyname</c> or a full assembly name.
		/// </summary>
		public string Handler
		{
			get
			{
				// Never returns null. An unset handler reads as empty, and no handler runs on
				// click.
				return (this.handler != null) ? this.handler : string.Empty;
			}
			set
			{
				this.handler = value;
			}
		}

		/// <summary>
		/// Image on class, or on instance if class is inherited and tool isn't at toolbar root.
		/// </summary>
		public Image Image
		{
			get
			{
				// Root tools and tools without an owner write to SharedProps, which every
				// placement of the tool inherits. A tool placed on a toolbar or menu writes only
				// its own InstanceProps. Title, Style, Visible and Fill use the same split.
				if (this.ultraTool.IsRootTool || this.ultraTool.OwnerIsNull)
					return this.ultraTool.SharedProps.AppearancesSmall.Appearance.Image as Image;
				return this.ultraTool.InstanceProps.AppearancesSmall.Appearance.Image as Image;
			}
			set
			{
				if (this.ultraTool.IsRootTool || this.ultraTool.OwnerIsNull)
					this.ultraTool.SharedProps.AppearancesSmall.Appearance.Image = value;
				else
					this.ultraTool.InstanceProps.AppearancesSmall.Appearance.Image = value;
			}
		}

		/// <summary>
		/// The index of the tool within the toolbar.
		/// </summary>
		public int Index
		{
			get
			{
				return this.ultraTool.Index;
			}
		}

		/// <summary>
		/// The unique name of the tool.
		/// </summary>
		public string Name
		{
			get
			{
				return this.ultraTool.Key;
			}
		}

		/// <summary>
		/// Returns the toolbar that owns the tool.
		/// </summary>
		public IToolCollection Owner
		{
			get
			{
				return owner;
			}
			internal set
			{
				// Accepts only a ToolCollection or null; any other IToolCollection throws
				// InvalidCastException.
				owner = (ToolCollection) value;
			}
		}

		/// <summary>
		/// Gets or sets the shortcut keys associated with the tool.
		/// </summary>
		public Keys Shortcut
		{
			get
			{
				return (Keys) this.ultraTool.SharedProps.Shortcut;
			}
			set
			{
				this.ultraTool.SharedProps.Shortcut = (Shortcut) value;
			}
		}

		/// <summary>
		/// Determines the display style of the tool.
		/// </summary>
		public ToolStyle Style
		{
			get
			{
				// Instance-level display flags take priority. Otherwise the resolved display style
				// decides, and any style not listed below reads as Image.
				if (this.ultraTool.InstanceDisplaysImage)
				{
					if (this.ultraTool.InstanceDisplaysText)
					{
						return ToolStyle.ImageAndText;
					}
					return ToolStyle.Image;
				}
				if (this.ultraTool.InstanceDisplaysText)
				{
					return ToolStyle.Text;
				}
				switch (this.ultraTool.DisplayStyleResolved)
				{
					case Infragistics.Win.UltraWinToolbars.ToolDisplayStyle.ImageAndText:
						return ToolStyle.ImageAndText;
					case Infragistics.Win.UltraWinToolbars.ToolDisplayStyle.TextOnlyAlways:
					case Infragistics.Win.UltraWinToolbars.ToolDisplayStyle.TextOnlyInMenus:
						return ToolStyle.Text;
					default:
						return ToolStyle.Image;
				}
			}
			set
			{
				Infragistics.Win.UltraWinToolbars.ToolDisplayStyle toolDisplayStyle;
				switch (value)
				{
					case ToolStyle.Text:
						toolDisplayStyle = ToolDisplayStyle.TextOnlyAlways;
						break;
					case ToolStyle.Image:
						toolDisplayStyle = ToolDisplayStyle.ImageOnlyOnToolbars;
						break;
					// Covers ImageAndText and any other value.
					default:
						toolDisplayStyle = ToolDisplayStyle.ImageAndText;
						break;
				}
				if (this.ultraTool.IsRootTool || this.ultraTool.OwnerIsNull)
					this.ultraTool.SharedProps.DisplayStyle = toolDisplayStyle;
				else
					this.ultraTool.InstanceProps.DisplayStyle = toolDisplayStyle;
			}
		}
        
		/// <summary>
		/// User defined data.
		/// </summary>
		public object Tag
		{
			get
			{
				return this.ultraTool.SharedProps.Tag;
			}
			set
			{
				this.ultraTool.SharedProps.Tag = value;
			}
		}

		/// <summary>
		/// Gets or sets the caption of the tool.
		/// </summary>
		public string Title
		{
			get
			{
				return this.ultraTool.CaptionResolved;
			}
			set
			{
				if (this.ultraTool.IsRootTool || this.ultraTool.OwnerIsNull)
					this.ultraTool.SharedProps.Caption = value;
				else
					this.ultraTool.InstanceProps.Caption = value;
			}
		}

        /// <summary>
		/// Gets or sets the tooltip of the tool.
		/// </summary>
		public string Tooltip
		{
			get
			{
				return this.ultraTool.ToolTipTextResolved;
			}
			set
			{
				this.ultraTool.SharedProps.ToolTipText = value;
			}
		}

		/// <summary>
		/// Gets or sets the visibility of the tool.
		/// </summary>
		public bool Visible
		{
			get
			{
				if (this.ultraTool.IsRootTool || this.ultraTool.OwnerIsNull)
					return this.ultraTool.SharedProps.Visible;
				return this.ultraTool.VisibleResolved;
			}
			set
			{
				if (this.ultraTool.IsRootTool || this.ultraTool.OwnerIsNull)
				{
					this.ultraTool.SharedProps.Visible = value;
				}
				else
				{
					// A value equal to the shared one is stored as Default, so this placement
					// keeps following later shared changes. Only a differing value is pinned on
					// the instance.
					if (this.ultraTool.SharedProps.Visible == value)
						this.ultraTool.InstanceProps.Visible = DefaultableBoolean.Default;
					else
						this.ultraTool.InstanceProps.Visible = value ? DefaultableBoolean.True : DefaultableBoolean.False;
				}
			}
		}

		/// <summary>
		/// Determines whether the tool fills the toolbar or it's cell, whichever is being rendered by the framework.
		/// </summary>
		public bool Fill
		{
			get
			{
				if (this.ultraTool.IsRootTool || this.ultraTool.OwnerIsNull)
					return this.ultraTool.SharedProps.Spring;
				return this.ultraTool.InstanceProps.Spring == DefaultableBoolean.True;
			}
			set
			{
				if (this.ultraTool.IsRootTool || this.ultraTool.OwnerIsNull)
				{
					this.ultraTool.SharedProps.Spring = value;
				}
				else
				{
					// False clears the override to Default rather than False, so the shared Spring
					// applies again. The getter reports true only for an explicit True.
					this.ultraTool.InstanceProps.Spring = value ? DefaultableBoolean.True : DefaultableBoolean.Default;
				}
			}
		}
        
		/// <summary>
		/// Raised when the tool is clicked.
		/// </summary>
		public event EventHandler Click
		{
			add
			{
				this.eventClick += value;
			}
			remove
			{
				this.eventClick -= value;
			}
		}

		//
		// Properties
		//

		internal Infragistics.Win.UltraWinToolbars.ToolBase UltraTool
		{
			get
			{
				return this.ultraTool;
			}
		}

		internal ToolStripItem ToolStripItem
		{
			get
			{
				return this.toolStripItem;
			}
		}

		internal ToolClearAction ClearAction
		{
			get
			{
				return this.clearAction;
			}
			set
			{
				this.clearAction = value;
			}
		}

		//
		// Event handlers
		//

		private void ultraTool_ToolClick(object sender, Infragistics.Win.UltraWinToolbars.ToolClickEventArgs e)
		{
			this.OnClick(EventArgs.Empty);
		}

		private void toolStripItem_EnabledChanged(object sender, EventArgs e)
		{
			this.ultraTool.SharedProps.Enabled = this.toolStripItem.Enabled;
		}

		private void toolStripItem_VisibleChanged(object sender, EventArgs e)
		{
			this.ultraTool.SharedProps.Visible = this.toolStripItem.Visible;
		}

		//
		// Helper functions
		//

		/// <summary>
		/// The action to take when the tool is cleared.
		/// </summary>
		internal enum ToolClearAction
		{
			/// <summary>
			/// Remove the reference from the ToolCollection, but leave the actual tool control.
			/// </summary>
			Remove,
            
			/// <summary>
			/// Remove the reference from the ToolCollection, and actually remove the tool control.
			/// </summary>
			Destroy,

			/// <summary>
			/// Make no change.
			/// </summary>
			Leave
		}


		/// <summary>
		/// Raises the Click event.
		/// </summary>
		/// <param name="e">Event details.</param>
		protected virtual void OnClick(EventArgs e)
		{
			// Order matters here: the configured handler runs first, then the mirrored strip
			// item's own Click via PerformClick, then subscribers of Click. Only ArgumentException
			// is caught while the handler is looked up and called. Any other failure, including an
			// exception thrown by the handler itself, therefore skips the last two steps.
			doHandler();
			if (this.toolStripItem != null)
				this.toolStripItem.PerformClick();
			if (this.eventClick != null)
				this.eventClick(this, e);
		}

		//
		// Reflection
		//

		// Regex to strip non-word characters from category names
		private static readonly Regex nonAlphabetical = new Regex("[\\W_]");

		// Creates instance of custom handler if needed and calls handler(object)
		private void doHandler()
		{
			// Handler text is parsed again on every click. For "App.Ui.Commands.Save" the type is
			// "App.Ui.Commands" and the method is "Save", searched in every loaded assembly. With
			// ", App.Ui" appended, only the assembly whose simple name is App.Ui is searched.
			if (!string.IsNullOrEmpty(this.handler))
			{
				// Decompose handler declaration
				string[] handlerTokens = this.handler.Split(new char[]{','});
				string[] classTokens = handlerTokens[0].Trim().Split(new char[]{'.'});
				string methodName = classTokens[classTokens.Length-1];
				string typeName = string.Join(".", classTokens, 0, classTokens.Length-1);
				// Everything after the first comma, rejoined with commas and trimmed. With two or
				// more commas it is compared with Assembly.FullName as one string, so spacing and
				// every part must match exactly. With one comma only the simple name is compared.
				string requiredAssembly = string.Join(",", handlerTokens, 1, handlerTokens.Length-1).Trim();
				// The tool must belong to a toolbars manager here. The form that manager docks
				// within is the single argument passed to the handler.
				object owner = this.ultraTool.ToolbarsManager.DockWithinContainer;

				// Try specified or all assemblies
				if (requiredAssembly.Length == 0)
				{
					// Try all loaded executing assemblies
					foreach (Assembly executingAssembly in AppDomain.CurrentDomain.GetAssemblies())
						if (Tool.doHandler(executingAssembly, typeName, methodName, owner))
							return;
				}
				else
				{
					// Try specified assembly
					foreach (Assembly executingAssembly in AppDomain.CurrentDomain.GetAssemblies())
						if ((handlerTokens.Length > 2) && executingAssembly.FullName == requiredAssembly
							|| (handlerTokens.Length <= 2) && executingAssembly.GetName().Name == requiredAssembly)
							if (Tool.doHandler(executingAssembly, typeName, methodName, owner))
								return;
				}
			}
		}

		// Tries to load the given class, construct and invoke
		private static bool doHandler(Assembly executingAssembly, string typeName, string methodName, object owner)
		{
			// Try to invoke the handler
			bool isHandled = false;
			// An ArgumentException is logged and counted as not handled, so the search moves on to
			// the next assembly.
			try
			{
				// Case-sensitive, and returns null rather than throwing when this assembly lacks
				// the type.
				Type handlerType = executingAssembly.GetType(typeName, false, false);
				if (handlerType != null)
				{
					// If we can possibly make this call, try for static, then instance
					object instance = null;
					// Only a public method taking exactly one object parameter qualifies. A static
					// one is preferred over an instance one of the same name.
					MethodInfo method = handlerType.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static, null, new Type[]{typeof(object)}, null);
					if (method == null)
					{
						method = handlerType.GetMethod(methodName, BindingFlags.Public | BindingFlags.Instance, null, new Type[]{typeof(object)}, null);
						// A fresh instance is created on each click, so no handler state survives
						// between clicks.
						if (method != null)
							instance = executingAssembly.CreateInstance(typeName, false);
					}
					if (method != null)
					{
						// Call the handler
						method.Invoke(instance, new object[]{owner});
						isHandled = true;
					}
				}
			}
			catch (ArgumentException ex)
			{
				// Assume an invalid assembly and try the next one
				if (Tracing.TraceSwitch.TraceError)
					Tracing.TraceCall(TraceLevel.Error, ex.Message);
			}
			
			// True only once the method has returned, which stops the caller's assembly loop.
			// False lets the next assembly be tried, so the first assembly that handles the call
			// wins.
			return isHandled;
		}
	}
}
