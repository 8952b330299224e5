namespace Zallara.Windows.Shell.Services {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;
    using Infragistics.Win;
    using Infragistics.Win.UltraWinToolbars;
    using Zallara.Windows.Shell;
    using System.Xml;
    using C;

    /// <summary>
    /// Adds the <see cref="ConfiguredPropertyName"/> extended property to a component. The extended property
    /// allows a control to be associated with a value from an <see cref="IConfigurationService"/>.
    /// The scope of the configured value can be chosen by the user via a context menu and is persisted
    /// via the <see cref="IConfigurationService"/> when <see cref="Apply"/> is called. Controls bound to
    /// read-only property values are disabled.
    /// </summary>
    [ProvideProperty("ConfiguredPropertyName", typeof(Control))]
    [Description("Configuration Service Extender")]
    public sealed class ConfigurationServiceExtender : Component, IExtenderProvider {
        /// <summary>
        /// Maps each bound control to its configured property name. A control appears here only
        /// while it has a non-empty name.
        /// </summary>
        private Dictionary<Control, string> _controlPropertyNames = new Dictionary<Control, string>();
        /// <summary>
        /// Scopes the user picked from the context menu, not yet persisted. Keys match
        /// case-insensitively, so "Foo" and "foo" share one pending scope. Entries stay after
        /// Apply, so later Apply calls skip them once the stored scope matches.
        /// </summary>
        private Dictionary<string, PropertyScope> _scopes = new Dictionary<string, PropertyScope>(StringComparer.OrdinalIgnoreCase);

        private IConfigurationService _configurationService;
        private string _contextPropertyName;
        private Control _contextControl;

        private PopupMenuTool _contextMenu;
        private StateButtonTool _scopeApplicationTool;
        private StateButtonTool _scopePublicTool;
        private StateButtonTool _scopePrivateTool;

        private IContainer components;
        private UltraToolbarsManager _toolManager;
        private ErrorProvider _applicationProvider;
        private ErrorProvider _publicProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationServiceExtender"/> class.
        /// </summary>
        public ConfigurationServiceExtender() {
            InitializeComponent();
            // These keys must match the root tools registered in InitializeComponent; a missing
            // key or a different tool type throws here. The menu entries share caption, image and
            // enabled state with these root tools by key.
            _contextMenu = (PopupMenuTool)_toolManager.Tools["ContextMenu"];
            _scopeApplicationTool = (StateButtonTool)_toolManager.Tools["ScopeApplicationTool"];
            _scopePublicTool = (StateButtonTool)_toolManager.Tools["ScopePublicTool"];
            _scopePrivateTool = (StateButtonTool)_toolManager.Tools["ScopePrivateTool"];
            _contextMenu.BeforeToolDropdown += _OnContextMenuAboutToShow;
            // Only Public and Private get click handlers. The application tool is created disabled
            // and _SetLocalContext never enables it, so it only shows the current state.
            _scopePublicTool.ToolClick += _OnPublicScopeClick;
            _scopePrivateTool.ToolClick += _OnPrivateScopeClick;
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationServiceExtender"/> class.
        /// </summary>
        /// <param name="container"><see cref="IContainer"/> to which this
        /// component is added.</param>
        public ConfigurationServiceExtender(IContainer container)
            : this() {
            if(container != null) {
                container.Add(this);
            }
        }

        #region Extended Properties 

        /// <summary>
        /// Gets a value which determines if the specified provider can provide
        /// its extended properties to the specified extendee.
        /// </summary>
        /// <param name="extendee">The extendee to determine if it can be extended.</param>
        /// <returns><b>True</b> if the extendee can be extended, <b>false</b> otherwise.</returns>
        public bool CanExtend(object extendee) {
            return extendee is Control;
        }

        /// <summary>
        /// Sets the ConfiguredPropertyName extended property for the specified control.
        /// </summary>
        /// <param name="control">The control to update the extended property for.</param>
        /// <param name="configuredPropertyName">The configured property name to associate with the control, or <see cref="String.Empty"/> to indicate
        /// that the control is not associated with a configured property.</param>
        public void SetConfiguredPropertyName(Control control, string configuredPropertyName) {
            // A null control is ignored. A null or empty name unbinds the control, and the refresh
            // below then re-enables it and clears its scope icon.
            if(control != null) {
                if(string.IsNullOrEmpty(configuredPropertyName)) {
                    control.VisibleChanged -= OnControlVisibleChanged;
                    _controlPropertyNames.Remove(control);
                } else {
                    // Subscribe only on the first binding, so renaming a bound control does not
                    // attach the handler twice.
                    if(!_controlPropertyNames.ContainsKey(control)) {
                        control.VisibleChanged += OnControlVisibleChanged;
                    }
                    _controlPropertyNames[control] = configuredPropertyName;
                }
                _UpdateControl(control);
            }
        }

        /// <summary>
        /// Gets the ConfiguredPropertyName extended property for the specified control.
        /// </summary>
        /// <param name="control">The control to retrieve the extended property for.</param>
        /// <returns>The ConfiguredPropertyName extended property for the control.</returns>
        public string GetConfiguredPropertyName(Control control) {
            string propertyName;
            // Unbound controls report an empty string, matching what the setter treats as "not
            // bound".
            if(!_controlPropertyNames.TryGetValue(control, out propertyName)) {
                propertyName = string.Empty;
            }
            return propertyName;
        }

        /// <summary>
        /// Set the configuration service to read config data from and to save it to.
        /// </summary>
        [Category("Zallara"), Description("The configuration service to read configuration data from."), DefaultValue(null)]
        public IConfigurationService ConfigurationService {
            get {
                return _configurationService;
            }
            set {
                // Refresh only when the instance actually changes. With a null service,
                // _UpdateControl does nothing, so controls keep their last enabled state and
                // icons.
                if(!ReferenceEquals(_configurationService, value)) {
                    _configurationService = value;

                    // update state of all managed controlls because service changed
                    foreach (Control c in _controlPropertyNames.Keys) {
                        _UpdateControl(c);
                    }
                }
            }
        }

        /// <summary>
        /// Persists any property scopes that have been modified by the active user.
        /// </summary>
        public void Apply() {
            if (_configurationService != null) {
                foreach (KeyValuePair<string, PropertyScope> pair in _scopes) {
                    // Each changed entry moves its stored value: read it, clear it under the old
                    // scope, switch scope, then write it back. Clearing before SetScope removes
                    // the copy under the old scope; SetScope before SetValue makes the write land
                    // under the new scope.
                    if (pair.Value != _configurationService.GetScope(pair.Key)) {
                        // scope has changed
                        XmlElement valueNode = _configurationService.GetValue(pair.Key, (XmlElement)null);
                        string valueString = null;
                        // opposed to value in element is in attribute; with no stored value
                        // only the scope changes
                        if (valueNode != null && !valueNode.HasChildNodes) {
                            if (valueNode.HasAttribute("value")) {
                                valueString = valueNode.GetAttribute("value");
                            }
                            valueNode = null;
                            _configurationService.SetValue(pair.Key, string.Empty);
                        } else if (valueNode != null) {
                            _configurationService.SetValue(pair.Key, (XmlElement)null);
                        }
                        // first change scope so that the correct value is returned on GetValue
                        _configurationService.SetScope(pair.Key, pair.Value);
                        // set scope to correct node
                        if (valueNode != null) {
                            // The node read back may carry a scope attribute from its old
                            // location; it is stripped so the rewritten node does not keep it.
                            valueNode.RemoveAttribute("scope");
                            _configurationService.SetValue(pair.Key, valueNode);
                        } else if (valueString != null) {
                            _configurationService.SetValue(pair.Key, valueString);
                        }
                    }
                }
            }
        }

        #endregion
        #region Event Handlers
        #region Components

        /// <summary>
        /// Signalled when the visibility of a control changes.
        /// </summary>
        private void OnControlVisibleChanged(object sender, EventArgs e) {
            _UpdateControl(sender as Control);
        }

        /// <summary>
        /// Signalled when the menu is about to be shown.
        /// </summary>
        private void _OnContextMenuAboutToShow(object sender, BeforeToolDropdownEventArgs e) {
            // Records the right-clicked control before the menu opens, so the check marks and
            // enabled states reflect that control.
            _SetLocalContext(e.SourceControl);
        }

        /// <summary>
        /// Signalled when the "Private" scope is clicked.
        /// </summary>
        private void _OnPrivateScopeClick(object sender, ToolClickEventArgs e) {
            // Private maps to User scope. The choice stays pending in _scopes until Apply.
            _SetScope(PropertyScope.User);
        }

        /// <summary>
        /// Signalled when the "Public" scope is clicked.
        /// </summary>
        private void _OnPublicScopeClick(object sender, ToolClickEventArgs e) {
            // Public maps to Machine scope. The choice stays pending in _scopes until Apply.
            _SetScope(PropertyScope.Machine);
        }

        #endregion
        #endregion
        #region Methods

        private void _UpdateControl(Control c) {
            // Skipped in the designer, so design-time controls are never disabled or given menus.
            if (!DesignMode && c != null && _configurationService != null) {
                // Unbound controls stay enabled. A bound control is disabled when the service
                // reports its value cannot be set.
                bool isEligible = true;
                PropertyScope scope = PropertyScope.User;
                string configuredPropertyName = string.Empty;
                if (isEligible && _controlPropertyNames.TryGetValue(c, out configuredPropertyName)) {
                    isEligible = _configurationService.CanSetValue(configuredPropertyName);
                    // A pending choice from the menu takes precedence over the scope the service
                    // reports.
                    if (!_scopes.TryGetValue(configuredPropertyName, out scope)) {
                        scope = _configurationService.GetScope(configuredPropertyName);
                    }
                }
                c.Enabled = isEligible;

                Label l = c as Label;
                // Only labels and check boxes get the scope menu and icon. A label showing an
                // image gets the menu but no icon.
                if (l != null || c is CheckBox) {
                    _toolManager.SetContextMenuUltra(c, _contextMenu.Key);
                    if (l == null || l.Image == null) {
                        _applicationProvider.SetIconAlignment(c, ErrorIconAlignment.MiddleLeft);
                        _applicationProvider.SetIconPadding(c, 2);
                        _publicProvider.SetIconAlignment(c, ErrorIconAlignment.MiddleLeft);
                        _publicProvider.SetIconPadding(c, 2);
                        // The icon's tooltip is the tool caption. Setting an empty error string
                        // hides that provider's icon, so User scope shows no icon at all.
                        switch (scope) {
                            case PropertyScope.Application:
                                // application
                                _publicProvider.SetError(c, string.Empty);
                                _applicationProvider.SetError(c, _scopeApplicationTool.SharedProps.Caption);
                                break;
                            case PropertyScope.Machine:
                                // public
                                _applicationProvider.SetError(c, string.Empty);
                                _publicProvider.SetError(c, _scopePublicTool.SharedProps.Caption);
                                break;
                            default:
                                _applicationProvider.SetError(c, string.Empty);
                                _publicProvider.SetError(c, string.Empty);
                                break;
                        }
                    }
                }
            }
        }

        private void _SetScope(PropertyScope scope) {
            // Null means the menu was opened on an unbound control, or with no service; the click
            // is ignored.
            if (_contextPropertyName != null) {
                _scopes[_contextPropertyName] = scope;
                _UpdateControl(_contextControl);
            }
        }

        private void _SetLocalContext(Control c) {
            _contextPropertyName = null;
            _contextControl = c;
            string configuredPropertyName = null;
            // Scope tools stay disabled unless the control is bound and the service allows its
            // scope to change.
            bool isAccessible = false;
            PropertyScope scope = PropertyScope.User;
            if (_configurationService != null && _controlPropertyNames.TryGetValue(c, out configuredPropertyName)) {
                isAccessible = _configurationService.CanSetScope(configuredPropertyName);
                if (!_scopes.TryGetValue(configuredPropertyName, out scope)) {
                    scope = _configurationService.GetScope(configuredPropertyName);
                }
            }
            _scopePublicTool.Checked = (scope == PropertyScope.Machine);
            _scopePrivateTool.Checked = (scope == PropertyScope.User);
            _scopeApplicationTool.Checked = (scope == PropertyScope.Application);
            _scopePublicTool.SharedProps.Enabled = isAccessible;
            _scopePrivateTool.SharedProps.Enabled = isAccessible;
            // TryGetValue leaves this null for unbound controls, which is what makes _SetScope
            // ignore clicks.
            _contextPropertyName = configuredPropertyName;
        }

        /// <summary>
        /// Disposes all resources associated with this component.
        /// </summary>
        protected override void Dispose(bool disposing) {
            // base.Dispose runs even if disposing the child components throws.
            try {
                if (disposing && components != null) {
                    components.Dispose();
                }
            } finally {
                base.Dispose(disposing);
            }
        }

        private void InitializeComponent() {
            components = new Container();
            PopupMenuTool popupMenuTool1 = new PopupMenuTool("ContextMenu");
            StateButtonTool stateButtonTool1 = new StateButtonTool("ScopePrivateTool", "");
            StateButtonTool stateButtonTool2 = new StateButtonTool("ScopePublicTool", "");
            StateButtonTool stateButtonTool3 = new StateButtonTool("ScopeApplicationTool", "");
            StateButtonTool stateButtonTool4 = new StateButtonTool("ScopeApplicationTool", "");
            Infragistics.Win.Appearance appearance1 = new Infragistics.Win.Appearance();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(ConfigurationServiceExtender));
            StateButtonTool stateButtonTool5 = new StateButtonTool("ScopePublicTool", "");
            Infragistics.Win.Appearance appearance2 = new Infragistics.Win.Appearance();
            StateButtonTool stateButtonTool6 = new StateButtonTool("ScopePrivateTool", "");
            Infragistics.Win.Appearance appearance3 = new Infragistics.Win.Appearance();
            _toolManager = new UltraToolbarsManager(components);
            _applicationProvider = new ErrorProvider(components);
            _publicProvider = new ErrorProvider(components);
            ((ISupportInitialize)_toolManager).BeginInit();
            ((ISupportInitialize)_applicationProvider).BeginInit();
            ((ISupportInitialize)_publicProvider).BeginInit();
            // 
            // _toolManager
            // 
            _toolManager.DesignerFlags = 1;
            _toolManager.ShowFullMenusDelay = 500;
            popupMenuTool1.Tools.AddRange(new ToolBase[] { stateButtonTool1, stateButtonTool2, stateButtonTool3 });
            appearance1.Image = resources.GetObject("appearance1.Image");
            stateButtonTool4.SharedProps.AppearancesSmall.Appearance = appearance1;
            stateButtonTool4.SharedProps.Caption = resources.GetString("resource.Caption");
            stateButtonTool4.SharedProps.Enabled = false;
            appearance2.Image = resources.GetObject("appearance2.Image");
            stateButtonTool5.SharedProps.AppearancesSmall.Appearance = appearance2;
            stateButtonTool5.SharedProps.Caption = resources.GetString("resource.Caption1");
            appearance3.Image = resources.GetObject("appearance3.Image");
            stateButtonTool6.SharedProps.AppearancesSmall.Appearance = appearance3;
            stateButtonTool6.SharedProps.Caption = resources.GetString("resource.Caption2");
            _toolManager.Tools.AddRange(new ToolBase[] { popupMenuTool1, stateButtonTool4, stateButtonTool5, stateButtonTool6 });
            // 
            // _applicationProvider
            // 
            _applicationProvider.BlinkStyle = ErrorBlinkStyle.NeverBlink;
            resources.ApplyResources(_applicationProvider, "_applicationProvider");
            // 
            // _publicProvider
            // 
            _publicProvider.BlinkStyle = ErrorBlinkStyle.NeverBlink;
            resources.ApplyResources(_publicProvider, "_publicProvider");
            ((ISupportInitialize)_toolManager).EndInit();
            ((ISupportInitialize)_applicationProvider).EndInit();
            ((ISupportInitialize)_publicProvider).EndInit();
        }
        #endregion
    }
}
