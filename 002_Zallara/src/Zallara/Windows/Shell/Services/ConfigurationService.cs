namespace Zallara.Windows.Shell.Services
{
	using System.Xml;
	using System.Text;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.IO;

	using Zallara.Windows.Shell;
	using System;
	using System.ComponentModel.Design;
	using System.Reflection;
	using System.Collections.Generic;

	/// <summary>
	/// Provides access to user based configuration values stored in "user.config".
	/// </summary>
	[Description("Configuration Service")]
	public sealed class ConfigurationService :
		Component,
		IConfigurationService
	{
		private static TraceSwitch
			_traceSwitch = new TraceSwitch(
				typeof(ConfigurationService).FullName, typeof(ConfigurationService).FullName);

		private const string ConfigFileName = "user.config";

		private bool
			_isAdministrator;

		private IComponentChangeService
			_componentChangeService;

		private IServiceContainer
			_serviceContainer;

		private PropertyChangedEventHandler
			_propertyChanged;

		private XmlDocument
			_applicationXmlDocument;

		private XmlDocument
			_publicXmlDocument;

		private string
			_publicConfigurationFile;

		private string
			_applicationXml;

		private XmlDocument
			_privateXmlDocument;

		private XmlDocument
			_publicXmlDocumentBackup;

		private bool
			_isPublicUpdated;

		private string
			_privateConfigurationFile;

		private XmlDocument
			_privateXmlDocumentBackup;

		private bool
			_isPrivateUpdated;

		private XmlDocument
			_applicationXmlDocumentBackup;

		private PropertyScope
			_defaultScope;

		private string _rootTag = "zallara.windows.shell";
		private Dictionary<string, List<PropertyBinding>> _propertyMap = new Dictionary<string, List<PropertyBinding>>(StringComparer.OrdinalIgnoreCase);
		private Dictionary<string, PropertyDefinition> _defaultMap = new Dictionary<string, PropertyDefinition>(StringComparer.OrdinalIgnoreCase);
		private List<IComponent> _componentMap = new List<IComponent>();

		/// <summary>
		/// Initializes a new instance of the <see cref="Zallara.Windows.Shell.Services.ConfigurationService"/> class.
		/// </summary>
		/// <param name="container">The container in which to place this service.</param>
		public ConfigurationService(IContainer container)
			: this(null,null,null,null)
		{
			if (container != null)
			{
				container.Add(this);
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Zallara.Windows.Shell.Services.ConfigurationService"/> class.
		/// </summary>
		public ConfigurationService()
			: this(null,null,null,null)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Zallara.Windows.Shell.Services.ConfigurationService"/> class.
		/// </summary>
		/// <param name="rootTag">The root node for all properties referenced by this service.</param>
		public ConfigurationService(string rootTag)
			: this(rootTag,null,null,null)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Zallara.Windows.Shell.Services.ConfigurationService"/> class.
		/// </summary>
		/// <param name="rootTag">The root node for all properties referenced by this service.</param>
		/// <param name="publicConfigurationFile">File path to public properties.</param>
		/// <param name="privateConfigurationFile">File path to private properties.</param>
		public ConfigurationService(string rootTag, string publicConfigurationFile, string privateConfigurationFile)
			: this(rootTag,publicConfigurationFile, privateConfigurationFile, null)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Zallara.Windows.Shell.Services.ConfigurationService"/> class.
		/// </summary>
		/// <param name="rootTag">The root node for all properties referenced by this service.</param>
		/// <param name="publicConfigurationFile">File path to public properties.</param>
		/// <param name="privateConfigurationFile">File path to private properties.</param>
		/// <param name="applicationXml">Xml containing application default properties.</param>
		public ConfigurationService(string rootTag, string publicConfigurationFile, string privateConfigurationFile, string applicationXml)
		{
			if (!string.IsNullOrEmpty(rootTag))
			{
				this._rootTag = rootTag.ToLowerInvariant();
			}
			
			_applicationXml = applicationXml == null ? string.Empty : applicationXml;
			this.PublicConfigurationFile = publicConfigurationFile;
			this.PrivateConfigurationFile = privateConfigurationFile;

			if (TraceSwitch.TraceInfo)
			{
				Tracing.TraceCall(TraceLevel.Info, "private={0} public={1} application={2}", privateConfigurationFile, publicConfigurationFile, applicationXml);
			}
		}

		[Browsable(false)]
		public override ISite Site
		{
			get
			{
				return base.Site;
			}
			set
			{
				// Joining a container binds every component already in it; leaving one unbinds all
				// tracked components. The service then registers itself and watches for components
				// added or removed later.
				base.Site = value;
				if (this.Site != null)
				{
					foreach (IComponent component in this.Site.Container.Components)
					{
						this.AddComponent(component);
					}
				}
				else
				{
					// Removes from the front until empty because each removal shrinks the list.
					while (_componentMap.Count > 0)
					{
						this.RemoveComponent(_componentMap[0]);
					}
				}
				this.ServiceContainer = this.GetService(typeof(IServiceContainer)) as IServiceContainer;
				this.ComponentChangeService = this.GetService(typeof(IComponentChangeService)) as IComponentChangeService;
			}
		}

		private IServiceContainer ServiceContainer
		{
			get
			{
				return _serviceContainer;
			}
			set
			{
				// Deregisters from the old container before registering with the new one so the
				// service is never listed in two containers.
				if (_serviceContainer != value)
				{
					if (_serviceContainer != null)
					{
						_serviceContainer.RemoveService(typeof(IConfigurationService));
					}
					_serviceContainer = value;
					if (_serviceContainer != null)
					{
						_serviceContainer.AddService(typeof(IConfigurationService), this);
					}
				}
			}
		}

		private IComponentChangeService ComponentChangeService
		{
			get
			{
				return _componentChangeService;
			}
			set
			{
				// Handlers are moved from the old change service to the new one so events are
				// never received twice.
				if (_componentChangeService != value)
				{
					if (_componentChangeService != null)
					{
						_componentChangeService.ComponentAdded -= new ComponentEventHandler(ComponentChangeService_ComponentAdded);
						_componentChangeService.ComponentRemoved -= new ComponentEventHandler(ComponentChangeService_ComponentRemoved);
					}
					_componentChangeService = value;
					if (_componentChangeService != null)
					{
						_componentChangeService.ComponentAdded += new ComponentEventHandler(ComponentChangeService_ComponentAdded);
						_componentChangeService.ComponentRemoved += new ComponentEventHandler(ComponentChangeService_ComponentRemoved);
					}
				}
			}
		}

		private void ComponentChangeService_ComponentAdded(object sender, ComponentEventArgs e)
		{
			this.AddComponent(e.Component);
		}

		private void ComponentChangeService_ComponentRemoved(object sender, ComponentEventArgs e)
		{
			this.RemoveComponent(e.Component);
		}

		/// <summary>
		/// Returns true if the configuration files contains modifications.
		/// </summary>
		[Browsable(false)]
		public bool IsChanged
		{
			get
			{
				return _isPrivateUpdated || _isPublicUpdated;
			}
		}

		/// <summary>
		/// Save recent changes to the configuration files.
		/// </summary>
		public bool Save()
		{
			bool saved = true;
			if (_isPrivateUpdated)
			{
				if (TraceSwitch.TraceInfo)
				{
					Tracing.TraceCall(TraceLevel.Info, "write={0}", this._privateConfigurationFile);
				}
				// The updated flag is cleared only when the write succeeds.
				_isPrivateUpdated = !SaveXmlDocument(this._privateConfigurationFile, _privateXmlDocument);
				saved &= !_isPrivateUpdated;
			}
			// Machine-wide changes are written only for administrators; otherwise they stay
			// pending in memory and IsChanged stays true.
			if (_isPublicUpdated && _isAdministrator)
			{
				if (TraceSwitch.TraceInfo)
				{
					Tracing.TraceCall(TraceLevel.Info, "write={0}", this._publicConfigurationFile);
				}
				_isPublicUpdated = !SaveXmlDocument(this._publicConfigurationFile, _publicXmlDocument);
				saved &= !_isPublicUpdated;
			}
			return saved;
		}

		/// <summary>
		/// Dump any user preferences settings.
		/// </summary>
		public void Reset()
		{
			// Deleting the user file drops every per-user override; the reload below then falls
			// back to machine and application values. A failed delete is only traced.
			if (File.Exists(_privateConfigurationFile))
			{
				if (TraceSwitch.TraceInfo)
				{
					Tracing.TraceCall(TraceLevel.Info, "delete={0}", this._privateConfigurationFile);
				}
				try
				{
					File.Delete(_privateConfigurationFile);
				}
				catch (UnauthorizedAccessException error) 
				{
					if (TraceSwitch.TraceError)
					{
						Tracing.TraceCall(TraceLevel.Error, error.Message);
					}
				}
				catch (IOException error)
				{
					if (TraceSwitch.TraceError)
					{
						Tracing.TraceCall(TraceLevel.Error, error.Message);
					}
				}
			}
			this.Refresh();
		}

		/// <summary>
		/// Updates any properties with any changes that have been made to the file.
		/// </summary>
		public void Refresh()
		{
			// Dropping the cached documents forces a reload from disk on next access, discarding
			// unsaved changes, before bound properties are pushed again.
			this._privateXmlDocument = null;
			this._isPrivateUpdated = false;
			this._publicXmlDocument = null;
			this._isPublicUpdated = false;
			RefreshProperties();
		}

		private void RefreshProperties()
		{
			// Pushes the current effective value into every bound component property; properties
			// typed as XmlElement get the element form.
			foreach (KeyValuePair<string,List<PropertyBinding>> entry in this._propertyMap)
			{
				object value = GetPropertyValue(entry.Key, null);
				XmlElement valueAsXmlElement = GetPropertyValueAsXmlElement(entry.Key, null);
				
				if (TraceSwitch.TraceVerbose)
				{
					Tracing.TraceCall(TraceLevel.Verbose, "property={0} value={1}",entry.Key, valueAsXmlElement == null ? value == null ? string.Empty : value.ToString() : valueAsXmlElement.OuterXml);
				}
				foreach (PropertyBinding item in entry.Value)
				{
					try
					{
						item.Value = item.Type == typeof(XmlElement) ? valueAsXmlElement : value;
					}
					catch (FormatException)
					{
					}
				}
			}
		}

		/// <summary>
		/// Can a user write to a property.
		/// </summary>
		/// <param name="propertyName">Specified in the $(RootTag).Path.Path form of X-Path.</param>
		/// <returns>True if the user can write to the property.</returns>
		public bool CanSetValue(string propertyName)
		{
			switch (this.GetScope(propertyName))
			{
				case PropertyScope.Private:
					return true;
				case PropertyScope.Public:
					return _isAdministrator;
				default:
					return false;
			}
		}
		
		/// <summary>
		/// Can a user write to a properties scope.
		/// </summary>
		/// <param name="propertyName">Specified in the $(RootTag).Path.Path form of X-Path.</param>
		/// <returns>True if the user can write to the property.</returns>
		public bool CanSetScope(string propertyName)
		{
			// Changing any scope, even of a per-user setting, needs administrator rights; System
			// and higher can never be changed here.
			switch (this.GetScope(propertyName))
			{
				case PropertyScope.Private:
				case PropertyScope.Public:
					return _isAdministrator;
				default:
					return false;
			}
		}

		/// <summary>
		/// Sets the users administration rights.
		/// </summary>
		[Browsable(false)]
		[DefaultValue(false)]
		public bool IsAdministrator
		{
			get
			{
				return _isAdministrator;
			}
			set
			{
				_isAdministrator = value;
			}
		}

		/// <summary>
		/// Gets the scope of a property level.
		/// </summary>
		/// <param name="propertyName">Specified in the $(RootTag).Path.Path form of X-Path.</param>
		public PropertyScope GetScope(string propertyName)
		{
			string xpath = ResolvePropertyPath(propertyName);
			PropertyScope scope = this.InternalGetScope(xpath);
			if (TraceSwitch.TraceInfo)
			{
				Tracing.TraceCall(TraceLevel.Info, "path={0} scope={1}", xpath, scope);
			}
			return scope;
		}

		/// <summary>
		/// Gets the scope of a property level.
		/// </summary>
		/// <param name="owner">Object that owns property.</param>
		/// <param name="propertyName">Name of value, or Empty to inherit the fullname of the owner object.</param>
		public PropertyScope GetScope(object owner, string propertyName)
		{
			return GetScope(string.IsNullOrEmpty(propertyName) ? owner.GetType().FullName : owner.GetType().FullName + "." + propertyName);
		}

		/// <summary>
		/// Sets the scope of a property level.
		/// </summary>
		/// <param name="propertyName">Specified in the $(RootTag).Path.Path form of X-Path.</param>
		/// <param name="scope">As determined by property scopes</param>
		public void SetScope(string propertyName, PropertyScope scope)
		{
			string xpath = ResolvePropertyPath(propertyName);
			if (TraceSwitch.TraceInfo)
			{
				Tracing.TraceCall(TraceLevel.Info, "path={0} scope={1}", xpath, scope);
			}
			this.InternalSetScope(xpath, scope);
		}

		/// <summary>
		/// Sets the scope of a property level.
		/// </summary>
		/// <param name="owner">Object that owns the value.</param>
		/// <param name="propertyName">Name of the value or Empty to use fullname of owner object.</param>
		/// <param name="scope">As determined by property scopes</param>
		public void SetScope(object owner, string propertyName, PropertyScope scope)
		{
			SetScope(string.IsNullOrEmpty(propertyName) ? owner.GetType().FullName : owner.GetType().FullName + "." + propertyName, scope);
		}

		/// <summary>
		/// Get or sets the named property as a string.
		/// </summary>
		public string this[string propertyName]
		{
			get
			{
				return this.GetValue<string>(propertyName, null);
			}
			set
			{
				this.SetValue<string>(null, propertyName, value);
			}
		}

		/// <summary>
		/// Gets a single statically typed value from the configuration using the current cultural settings
		/// of the user. If the value cannot be found, or converted, then the default value is returned.
		/// </summary>
		/// <typeparam name="T">Required type</typeparam>
		/// <param name="propertyName">Specified in the $(RootTag).Path.Path form of X-Path.</param>
		/// <param name="defaultValue">The value returned if the configuration setting could not be retrieved, or converted.</param>
		/// <returns>The configuration value or the default value.</returns>
		public T GetValue<T>(string propertyName, T defaultValue)
		{
			string xpath = ResolvePropertyPath(propertyName);
			try
			{
				object value;
				// The element path is used when either the declared type or the runtime type of
				// the default is XmlElement. Any failure, including a bad conversion or cast,
				// falls back to the default.
				if ((defaultValue != null && defaultValue.GetType() == typeof(XmlElement)) ||
					typeof(T) == typeof(XmlElement))
				{
					XmlElement xmlValue = GetPropertyValueAsXmlElement(xpath, defaultValue);
					if (TraceSwitch.TraceInfo)
					{
						Tracing.TraceCall(TraceLevel.Info, "path={0} value={1}", xpath, xmlValue == null ? string.Empty : xmlValue.OuterXml);
					}
					value = xmlValue;
				}
				else
				{
					value = ConvertValue(this.GetPropertyValue(xpath, defaultValue), typeof(T));
					if (TraceSwitch.TraceInfo)
					{
						Tracing.TraceCall(TraceLevel.Info, "path={0} value={1}", xpath, value == null ? string.Empty : value.ToString());
					}
				}
				return (T)value;
			}
			catch (Exception error)
			{
				if (TraceSwitch.TraceError)
				{
					Tracing.TraceCall(TraceLevel.Error, error.Message);
				}
			}
			if (TraceSwitch.TraceInfo)
			{
				Tracing.TraceCall(TraceLevel.Info, "path={0} default-value={1}", xpath, defaultValue == null ? string.Empty : defaultValue.ToString());
			}
			return defaultValue;
		}

		/// <summary>
		/// Gets a single statically typed value from the configuration using the current cultural settings
		/// of the user. If the value cannot be found, or converted, then the default value is returned.
		/// </summary>
		/// <typeparam name="T">Required type</typeparam>
		/// <param name="propertyName">Specified in the $(ObjectName).$(PropertyName) form if propertyName is not empty.</param>
		/// <param name="owner">The object that owns this value.</param>
		/// <param name="defaultValue">The value returned if the configuration setting could not be retrieved, or converted.</param>
		/// <returns>The configuration value or the default value.</returns>
		public T GetValue<T>(object owner, string propertyName, T defaultValue)
		{
			return GetValue<T>(string.IsNullOrEmpty(propertyName) ? owner.GetType().FullName : owner.GetType().FullName + "." + propertyName, defaultValue);
		}

		/// <summary>
		/// Sets a single value using the current user regionalized culture.
		/// </summary>
		/// <typeparam name="T">The type of the value.</typeparam>
		/// <param name="propertyName">Specified in the $(RootTag).Path.Path form of X-Path.</param>
		/// <param name="value">Assigns value to configuration settings.</param>
		public void SetValue<T>(string propertyName, T value)
		{
			this.SetValue<T>(null, propertyName, value);
		}

		/// <summary>
		/// Sets a single value using the current user regionalized culture.
		/// </summary>
		/// <typeparam name="T">The type of the value.</typeparam>
		/// <param name="owner">The object that owns this property and runtime type.</param>
		/// <param name="propertyName">Name of the property or Empty to inherit owner type.</param>
		/// <param name="value">Assigns value to configuration settings.</param>
		public void SetValue<T>(object owner, string propertyName, T value)
		{
			// With an owner the name is prefixed with its type's full name; unlike the getters an
			// empty name still appends a trailing dot, which adds an empty path segment.
			string originalPropertyPath = owner == null ? propertyName : owner.GetType().FullName + "." + propertyName;
			string xpath = ResolvePropertyPath(originalPropertyPath);
			bool updated;

			XmlElement propertyValue = value as XmlElement;
			if (propertyValue != null || typeof(T) == typeof(XmlElement))
			{
				if (TraceSwitch.TraceInfo)
				{
					Tracing.TraceCall(TraceLevel.Info, "path={0} value={1}", xpath, propertyValue == null ? string.Empty : propertyValue.OuterXml);
				}
				updated = this.SetPropertyValue(xpath, propertyValue);
			}
			else
			{
				if (TraceSwitch.TraceInfo)
				{
					Tracing.TraceCall(TraceLevel.Info, "path={0} value={1}", xpath, value == null ? string.Empty : value.ToString());
				}
				updated = this.SetPropertyValue(xpath, value);
			}

			if (updated)
			{
				List<PropertyBinding> properties;
				if (_propertyMap.TryGetValue(xpath, out properties))
				{
					// Reads back the effective value, so a value reset to its default propagates
					// as that default.
					value = this.GetValue(originalPropertyPath, value);
					foreach (PropertyBinding property in properties)
					{
						// The owner is skipped because it already holds the new value; setting it
						// again could re-raise its change event.
						if (property.Component != owner)
						{
							property.Value = value;
						}
					}
				}
				this.OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
			}
		}

		/// <summary>
		/// Returns true if the named property has been defined.
		/// </summary>
		/// <param name="propertyName">Specified in the $(RootTag).Path.Path form of X-Path.</param>
		/// <returns>True if the named property exists.</returns>
		public bool HasValue(string propertyName)
		{
			return this.ResolvePropertyNode(this.ResolvePropertyPath(propertyName)) != null;
		}

		/// <summary>
		/// Returns true if the named property has been defined.
		/// </summary>
		/// <param name="owner">Object that has defined named property.</param>
		/// <param name="propertyName">Name of the value or Empty to inherit the type name of the owner object.</param>
		public bool HasValue(object owner, string propertyName)
		{
			return this.HasValue(string.IsNullOrEmpty(propertyName) ? owner.GetType().FullName : owner.GetType().FullName + "." + propertyName);
		}

		/// <summary>
		/// Raised when a configuration property has changed.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged
		{
			add
			{
				this._propertyChanged += value;
			}
			remove
			{
				this._propertyChanged -= value;
			}
		}

		/// <summary>
		/// Stores the current values, any updates to configuration properties
		/// can be discarded calling Rollback()
		/// </summary>
		public void BeginTransaction()
		{
			// Snapshots deep copies of all three documents. Calling this before the documents load
			// forces them to load. A second call overwrites the earlier snapshot.
			_publicXmlDocumentBackup = new XmlDocument();
			_publicXmlDocumentBackup.AppendChild(_publicXmlDocumentBackup.ImportNode(this.PublicXml.DocumentElement, true));
			_privateXmlDocumentBackup = new XmlDocument();
			_privateXmlDocumentBackup.AppendChild(_privateXmlDocumentBackup.ImportNode(this.PrivateXml.DocumentElement, true));
			_applicationXmlDocumentBackup = new XmlDocument();
			_applicationXmlDocumentBackup.AppendChild(_applicationXmlDocumentBackup.ImportNode(this.ApplicationXml.DocumentElement, true));
		}

		/// <summary>
		/// Commits any temporary values.
		/// </summary>
		public void Commit()
		{
			_publicXmlDocumentBackup = null;
			_privateXmlDocumentBackup = null;
			_applicationXmlDocumentBackup = null;
		}

		/// <summary>
		/// Rolls back to last set of values.
		/// </summary>
		public void Rollback()
		{
			// Rollback restores copies of the snapshots without clearing them, so a later rollback
			// returns to the same point until Commit. Updated flags are not reset.
			if (_publicXmlDocumentBackup != null)
			{
				this._publicXmlDocument = (XmlDocument)_publicXmlDocumentBackup.Clone();
			}
			if (_privateXmlDocumentBackup != null)
			{
				this._privateXmlDocument = (XmlDocument)_privateXmlDocumentBackup.Clone();
			}
			if (_applicationXmlDocumentBackup != null)
			{
				this._applicationXmlDocument = (XmlDocument)_applicationXmlDocumentBackup.Clone();
			}
			this.RefreshProperties();
		}

		/// <summary>
		/// Used to specify the build configuration specific trace level.
		/// </summary>
		public static TraceSwitch TraceSwitch
		{
			get
			{
				return _traceSwitch;
			}
		}

		/// <summary>
		/// The tag label for the root configuration node.
		/// </summary>
		public string RootTag
		{
			get
			{
				return this._rootTag;
			}
		}

		/// <summary>
		/// The default scope for properties.
		/// </summary>
		[DefaultValue(PropertyScope.Private)]
		public PropertyScope DefaultScope
		{
			get
			{
				return _defaultScope;
			}
			set
			{
				_defaultScope = value;
			}
		}

		/// <summary>
		/// Path to public properties.
		/// </summary>
		public string PublicConfigurationFile
		{
			get
			{
				return _publicConfigurationFile;
			}
			set
			{
				// An empty path defaults to the common application data folder, then company,
				// product, informational version and the file name. The version comes from the
				// calling assembly, which must carry an AssemblyInformationalVersionAttribute or
				// the cast result is null and this throws.
				_publicConfigurationFile = 
					string.IsNullOrEmpty(value) ?
						Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + Path.DirectorySeparatorChar + System.Windows.Forms.Application.CompanyName + Path.DirectorySeparatorChar + System.Windows.Forms.Application.ProductName + Path.DirectorySeparatorChar + ((AssemblyInformationalVersionAttribute)Attribute.GetCustomAttribute(Assembly.GetCallingAssembly(), typeof(AssemblyInformationalVersionAttribute))).InformationalVersion + Path.DirectorySeparatorChar + ConfigFileName:
						Environment.ExpandEnvironmentVariables(value);
				// Changing the path discards the loaded document and any unsaved changes.
				_publicXmlDocument = null;
				_isPublicUpdated = false;
			}
		}

		/// <summary>
		/// Path to private properties.
		/// </summary>
		public string PrivateConfigurationFile
		{
			get
			{
				return _privateConfigurationFile;
			}
			set
			{
				_privateConfigurationFile =
					string.IsNullOrEmpty(value) ?
						Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Path.DirectorySeparatorChar + System.Windows.Forms.Application.CompanyName + Path.DirectorySeparatorChar + System.Windows.Forms.Application.ProductName + Path.DirectorySeparatorChar + ((AssemblyInformationalVersionAttribute)Attribute.GetCustomAttribute(Assembly.GetCallingAssembly(), typeof(AssemblyInformationalVersionAttribute))).InformationalVersion + Path.DirectorySeparatorChar + ConfigFileName :
						Environment.ExpandEnvironmentVariables(value);
				_privateXmlDocument = null;
				_isPrivateUpdated = false;
			}
		}

		public XmlDocument ApplicationXml
		{
			get
			{
				if (_applicationXmlDocument == null)
				{
					if (TraceSwitch.TraceInfo)
					{
						Tracing.TraceCall(TraceLevel.Info, "xml={0}", _applicationXml);
					}
					_applicationXmlDocument = new XmlDocument();
					// No resolver, so the supplied XML cannot pull in external entities.
					_applicationXmlDocument.XmlResolver = null;
					if(_applicationXml.Length>0)
					{
						try
						{
							_applicationXmlDocument.LoadXml(_applicationXml);
						}
						catch (XmlException error) 
						{
							if (TraceSwitch.TraceError)
							{
								Tracing.TraceCall(TraceLevel.Error, error.Message);
							}
						}
					}
					// A missing, unparsable or wrongly rooted application XML is replaced by an
					// empty root element so scope and value lookups always have a root.
					if (_applicationXmlDocument.DocumentElement == null ||
						_applicationXmlDocument.SelectSingleNode("/"+_rootTag) == null)
					{
						_applicationXmlDocument.LoadXml("<"+_rootTag+"/>");
					}
				}
				return _applicationXmlDocument;
			}
		}

		private XmlDocument PublicXml
		{
			get
			{
				if (_publicXmlDocument == null)
				{
					_publicXmlDocument = LoadConfigurationXml(this._publicConfigurationFile);
					_isPublicUpdated = false;
				}
				return _publicXmlDocument;
			}
		}

		private XmlDocument PrivateXml
		{
			get
			{
				if (_privateXmlDocument == null)
				{
					_privateXmlDocument = LoadConfigurationXml(this._privateConfigurationFile);
					_isPrivateUpdated = false;
				}
				return _privateXmlDocument;
			}
		}

		/// <summary>
		/// Adds the configuration properties of a component to the map.
		/// </summary>
		private void AddComponent(IComponent component)
		{
			// Scans public and non-public instance properties marked with PropertyAttribute. The
			// path comes from the attribute's owner type and name, else its name, else the
			// component type and property name.
			if(component != this)
			{
				this._componentMap.Add(component);
				foreach (PropertyInfo property in component.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
				{
					object[] customAttributes = property.GetCustomAttributes(typeof(PropertyAttribute), false);
					if (customAttributes.Length != 0)
					{
						PropertyAttribute propertyAttribute = customAttributes[0] as PropertyAttribute;
						string propertyPath;
						if (propertyAttribute.Owner != null)
						{
							propertyPath = ResolvePropertyPath(propertyAttribute.Owner.FullName + "." + propertyAttribute.PropertyName);
						}
						else if (propertyAttribute.PropertyName.Length > 0)
						{
							propertyPath = ResolvePropertyPath(propertyAttribute.PropertyName);
						}
						else
						{
							propertyPath = ResolvePropertyPath(component.GetType().FullName + "." + property.Name);
						}
						object defaultValue = null;
						bool hasDefaultValue = false;
						customAttributes = property.GetCustomAttributes(typeof(DefaultValueAttribute), false);
						if(customAttributes.Length!=0)
						{
							defaultValue = (customAttributes[0] as DefaultValueAttribute).Value;
							hasDefaultValue = true;
						}
						if (TraceSwitch.TraceVerbose)
						{
							Tracing.TraceCall(TraceLevel.Verbose, "property={0} default-scope={1} default-value={2}", propertyPath, propertyAttribute.HasDefaultScope ? propertyAttribute.DefaultScope.ToString() : "(missing)", hasDefaultValue ? defaultValue.ToString() : "(missing)");
						}
						PropertyDefinition defaultDescriptor;
						// Several components may share a path. The first declared default scope
						// and value win; later differing declarations are only traced as warnings.
						if (this._defaultMap.TryGetValue(propertyPath, out defaultDescriptor))
						{
							if (!defaultDescriptor.HasDefaultScope)
							{
								defaultDescriptor.HasDefaultScope = propertyAttribute.HasDefaultScope;
								defaultDescriptor.DefaultScope = propertyAttribute.DefaultScope;
							}
							else if (TraceSwitch.TraceWarning)
							{
								if (propertyAttribute.HasDefaultScope && defaultDescriptor.DefaultScope!=propertyAttribute.DefaultScope)
								{
									Tracing.TraceCall(TraceLevel.Warning, "**CONFLICTING DEFAULT PROPERTY SCOPE FOUND** property={0}", propertyPath);
								}
							}
							if (!defaultDescriptor.HasDefaultValue)
							{
								defaultDescriptor.HasDefaultValue = hasDefaultValue;
								defaultDescriptor.DefaultValue = defaultValue;
							}
							else if (TraceSwitch.TraceWarning)
							{
								if (hasDefaultValue && ConvertValue(defaultDescriptor.DefaultValue,typeof(string)) as string != ConvertValue(defaultValue, typeof(string)) as string)
								{
									Tracing.TraceCall(TraceLevel.Warning, "**CONFLICTING DEFAULT PROPERTY VALUE FOUND** property={0}", propertyPath);
								}
							}
						}
						else
						{
							this._defaultMap.Add(propertyPath, new PropertyDefinition(propertyAttribute, defaultValue, hasDefaultValue));
						}
						// Read-only and manually updated properties contribute defaults but are
						// never bound or written to.
						if (property.CanWrite && !propertyAttribute.ManualUpdate)
						{
							List<PropertyBinding> bindings = null;
							if (!_propertyMap.TryGetValue(propertyPath, out bindings))
							{
								bindings = new List<PropertyBinding>();
								_propertyMap.Add(propertyPath, bindings);
							}
							PropertyBinding instance = new PropertyBinding(component, property);
							bindings.Add(instance);
							object value;
							// Properties that can take an element receive the element form; others
							// receive the text value.
							if (property.PropertyType == typeof(XmlElement) || TypeDescriptor.GetConverter(property.PropertyType).CanConvertFrom(typeof(XmlElement)))
							{
								value = this.GetPropertyValueAsXmlElement(propertyPath, null);
							}
							else
							{
								value = this.GetPropertyValue(propertyPath, null);
							}
							// Null leaves the component's own initial value in place; a failed
							// format conversion is ignored.
							if (value != null)
							{
								try
								{
									instance.Value = value;
								}
								catch (FormatException)
								{
								}
							}
						}
					}
				}
				// Components that raise change notifications have their changes written back to
				// the configuration.
				if(typeof(INotifyPropertyChanged).IsInstanceOfType(component))
				{
					(component as INotifyPropertyChanged).PropertyChanged += new PropertyChangedEventHandler(ComponentPropertyChanged);
				}
			}
		}

		/// <summary>
		/// Removes a component from the map.
		/// </summary>
		private void RemoveComponent(IComponent component)
		{
			if(component != this)
			{
				this._componentMap.Remove(component);
				if(typeof(INotifyPropertyChanged).IsInstanceOfType(component))
				{
					(component as INotifyPropertyChanged).PropertyChanged -= new PropertyChangedEventHandler(ComponentPropertyChanged);
				}
				foreach (KeyValuePair<string, List<PropertyBinding>> item in this._propertyMap)
				{
					// Iterates over a copy because bindings are removed from the same list.
					foreach (PropertyBinding mapping in item.Value.ToArray())
					{
						if (mapping.Component == component)
						{
							if (TraceSwitch.TraceVerbose)
							{
								Tracing.TraceCall(TraceLevel.Verbose, "property={0}", item.Key);
							}
							item.Value.Remove(mapping);
						}
					}
				}
			}
		}

		/// <summary>
		/// Saves the configuration file.
		/// </summary>
		private static bool SaveXmlDocument(string path, XmlDocument value)
		{
			Exception error = null;
			try
			{
				if (TraceSwitch.TraceVerbose)
				{
					Tracing.TraceCall(TraceLevel.Verbose, "write={0}", path);
				}
				if (!Directory.Exists(Path.GetDirectoryName(path)))
				{
					if(TraceSwitch.TraceVerbose)
					{
						Tracing.TraceCall(TraceLevel.Verbose, "create-directory={0}", Path.GetDirectoryName(path));
					}
					Directory.CreateDirectory(Path.GetDirectoryName(path));
				}
				// The document is serialised in memory first and written in one call, so an XML
				// failure during serialisation leaves the existing file untouched.
				using (MemoryStream buffer = new MemoryStream())
				{
					using (XmlTextWriter writer = new XmlTextWriter(buffer, Encoding.UTF8))
					{
						writer.Formatting = Formatting.Indented;
						value.Save(writer);
						File.WriteAllBytes(path, buffer.ToArray());
					}
				}
			}
			catch (XmlException e)
			{
				error = e;
			}
			catch (UnauthorizedAccessException e)
			{
				error = e;
			}
			catch (IOException e)
			{
				error = e;
			}
			if (error != null && TraceSwitch.TraceError)
			{
				Tracing.TraceCall(TraceLevel.Error, error.Message);
			}
			// Failures are traced and reported only as false; the caller then keeps its updated
			// flag set so a later save retries.
			return error == null;
		}

		/// <summary>
		/// Load specified configuration file.
		/// </summary>
		/// <param name="path">File location</param>
		/// <returns>A new document with the files content.</returns>
		private XmlDocument LoadConfigurationXml(string path)
		{
			if (TraceSwitch.TraceVerbose)
			{
				Tracing.TraceCall(TraceLevel.Verbose, "config-file={0}", path);
			}
			XmlDocument value = new XmlDocument();
			// Clearing the resolver stops DTDs and external entities in the file from being
			// fetched.
			value.XmlResolver = null;
			Exception error = null;
			try
			{
				if (File.Exists(path))
				{
					value.LoadXml(File.ReadAllText(path));
					if (TraceSwitch.TraceVerbose)
					{
						Tracing.TraceCall(TraceLevel.Verbose, "xml={0}", value.OuterXml);
					}
				}
			}
			catch (FileNotFoundException e)
			{
				error = e;
			}
			catch (DirectoryNotFoundException e)
			{
				error = e;
			}
			catch (NotSupportedException e)
			{
				error = e;
			}
			catch (IOException e)
			{
				error = e;
			}
			catch (UnauthorizedAccessException e)
			{
				error = e;
			}
			catch (XmlException e)
			{
				error = e;
			}
			if (error != null && TraceSwitch.TraceError)
			{
				Tracing.TraceCall(TraceLevel.Error, error.Message);
			}
			// An unreadable, missing or wrongly rooted file becomes a fresh empty root element, so
			// callers always get a document with the expected root.
			if (value.SelectSingleNode("/" + _rootTag) == null)
			{
				value.LoadXml("<" + _rootTag + "/>");
				if (TraceSwitch.TraceVerbose)
				{
					Tracing.TraceCall(TraceLevel.Verbose, "default-xml");
				}
			}
			return value;
		}

		/// <summary>
		/// The raised property name is treated as a configuration name, not the CLR property name.
		/// Only the sender's binding is read; when the store changes the value is copied to the
		/// other bindings and the change event is raised once.
		/// </summary>
		private void ComponentPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			string xpath = ResolvePropertyPath(e.PropertyName);
			List<PropertyBinding> mappings;
			if (this._propertyMap.TryGetValue(xpath, out mappings))
			{
				bool updated;
				object value;
				foreach (PropertyBinding mapping in mappings)
				{
					if (mapping.Component == sender)
					{
						value = mapping.Value;
						if (mapping.Type == typeof(XmlElement))
						{
							updated = this.SetPropertyValue(xpath, value as XmlElement);
						}
						else
						{
							updated = this.SetPropertyValue(xpath, value);
						}
						// An unchanged or unauthorised write stops here so other components are
						// not refreshed and no event is raised.
						if (!updated) break;
						foreach (PropertyBinding alternateMapping in mappings)
						{
							if (alternateMapping.Component != sender)
							{
								alternateMapping.Value = value;
							}
						}
						this.OnPropertyChanged(new PropertyChangedEventArgs(e.PropertyName));
						break;
					}
				}
			}
		}

		private void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			if(_propertyChanged!=null)
			{
				_propertyChanged(this, e);
			}
		}

		/// <summary>
		/// Only administrators change scopes, only up to Public, and only when the effective scope
		/// would differ. Scopes, Private too, are always recorded in the machine-wide document.
		/// </summary>
		private void InternalSetScope(string xpath, PropertyScope scope)
		{
			if (_isAdministrator && scope <= PropertyScope.Public && scope != this.InternalGetScope(xpath))
			{
				string[] propertiesNodes = xpath.Split('/');
				XmlElement valueNode = this.PublicXml.DocumentElement;
				for (int position = 2; position < propertiesNodes.Length; position++)
				{
					XmlElement childNode = valueNode.SelectSingleNode(propertiesNodes[position]) as XmlElement;
					if (childNode == null)
					{
						childNode = valueNode.OwnerDocument.CreateElement(propertiesNodes[position]);
						valueNode.AppendChild(childNode);
					}
					valueNode = childNode;
				}
				valueNode.SetAttribute("scope", scope.ToString());
				_isPublicUpdated = true;
			}
		}

		/// <summary>
		/// Stores a value as the "value" attribute of the element at the xpath, in the document its
		/// scope selects. Public scope needs administrator rights and anything beyond Public is
		/// never written, so both return false without touching any document.
		/// </summary>
		private bool SetPropertyValue(string xpath, object value)
		{
			bool updated = false;
			XmlElement document = null;
			PropertyScope scope = InternalGetScope(xpath);
			switch (scope)
			{
				case PropertyScope.Public:
					if(_isAdministrator)
					{
						document = this.PublicXml.DocumentElement;
					}
					break;
				case PropertyScope.Private:
					document = this.PrivateXml.DocumentElement;
					break;
			}
			if (document == null)
			{
				if (TraceSwitch.TraceVerbose)
				{
					Tracing.TraceCall(TraceLevel.Verbose, "unauthorised-node={0} scoped={1}", xpath, scope.ToString());
				}
			}
			else
			{
				// Missing path elements are created one level at a time below the root so the
				// write always has a target.
				XmlElement propertiesNode = document.SelectSingleNode(xpath) as XmlElement;
				if (propertiesNode == null)
				{
					string[] propertiesNodes = xpath.Split('/');
					propertiesNode = document;
					for (int position = 2; position < propertiesNodes.Length; position++)
					{
						XmlElement childNode = propertiesNode.SelectSingleNode(propertiesNodes[position]) as XmlElement;
						if (childNode == null)
						{
							childNode = propertiesNode.OwnerDocument.CreateElement(propertiesNodes[position]);
							propertiesNode.AppendChild(childNode);
						}
						propertiesNode = childNode;
					}
				}
				if (propertiesNode != null)
				{
					updated = false;
					// Null converts to empty text, and empty text removes the attribute rather
					// than storing an empty string.
					string text = ConvertValue(value, typeof(string)) as string;
					if (text == null)
					{
						text = string.Empty;
					}
					// Ordinal comparison decides whether anything changed; the attribute's absence
					// reads as empty, so clearing a value that was never set reports no change.
					if (!string.Equals(propertiesNode.GetAttribute("value"), text, StringComparison.Ordinal))
					{
						if (TraceSwitch.TraceVerbose)
						{
							Tracing.TraceCall(TraceLevel.Verbose, "node={0} scoped={1} from={2} to={3}", xpath, scope.ToString(), propertiesNode.GetAttribute("value"), text);
						}
						PropertyDefinition definition;
						// A value that equals the declared default, or the default last passed to
						// a getter, ignoring case, is removed rather than stored so the file keeps
						// only overrides and later default changes still apply.
						if (this._defaultMap.TryGetValue(xpath, out definition) &&
							((definition.HasDefaultValue && string.Equals(definition.DefaultValueAsString, text, StringComparison.OrdinalIgnoreCase)) ||
							(definition.TemporaryDefaultValueAsString!=null && string.Equals(definition.TemporaryDefaultValueAsString, text, StringComparison.OrdinalIgnoreCase))))
						{
							propertiesNode.RemoveAttribute("value");
						}
						else if (text.Length == 0)
						{
							propertiesNode.RemoveAttribute("value");
						}
						else
						{
							propertiesNode.SetAttribute("value", text);
						}
						updated = true;
					}
					// Prunes the element and any ancestors left without attributes or children;
					// the pruning alone also counts as a change.
					updated |= RemoveNodes(propertiesNode);
					if (updated)
					{
						switch (scope)
						{
							case PropertyScope.Public:
								_isPublicUpdated |= updated;
								break;
							case PropertyScope.Private:
								_isPrivateUpdated |= updated;
								break;
						}
					}
				}
			}
			return updated;
		}

		/// <summary>
		/// Replaces the inner XML of the element at the xpath with the given element's content and
		/// merges its attributes; an attribute with an empty value in the source deletes the
		/// matching one. A null value with no existing element changes nothing.
		/// </summary>
		private bool SetPropertyValue(string xpath, XmlElement value)
		{
			bool updated = false;
			PropertyScope scope = InternalGetScope(xpath);
			XmlElement document = null;
			switch (scope)
			{
				case PropertyScope.Public:
					if(_isAdministrator)
					{
						document = this.PublicXml.DocumentElement;
					}
					break;
				case PropertyScope.Private:
					document = this.PrivateXml.DocumentElement;
					break;
			}
			if (document == null)
			{
				if (TraceSwitch.TraceVerbose)
				{
					Tracing.TraceCall(TraceLevel.Verbose, "unauthorised-node={0} scoped={1}", xpath, scope.ToString());
				}
			}
			else
			{
				XmlElement propertiesNode = document.SelectSingleNode(xpath) as XmlElement;
				if (propertiesNode != null || value != null)
				{
					if (propertiesNode == null)
					{
						string[] propertiesNodes = xpath.Split('/');
						propertiesNode = document;
						for (int position = 2; position < propertiesNodes.Length; position++)
						{
							XmlElement childNode = propertiesNode.SelectSingleNode(propertiesNodes[position]) as XmlElement;
							if (childNode == null)
							{
								childNode = propertiesNode.OwnerDocument.CreateElement(propertiesNodes[position]);
								propertiesNode.AppendChild(childNode);
							}
							propertiesNode = childNode;
						}
					}
					if (propertiesNode != null)
					{
						updated = false;
						string text = value == null ? "" : value.InnerXml;
						XmlNode parentNode;
						if (propertiesNode.InnerXml != text)
						{
							if (TraceSwitch.TraceVerbose)
							{
								Tracing.TraceCall(TraceLevel.Verbose, "node={0} scoped={1} from={2} to={3}", xpath, scope.ToString(), propertiesNode.InnerXml, text);
							}
							propertiesNode.InnerXml = text;
							updated = true;
						}
						if (value != null)
						{
							foreach (XmlAttribute attribute in value.Attributes)
							{
								if (attribute.Value.Length == 0)
								{
									if (propertiesNode.HasAttribute(attribute.Name))
									{
										propertiesNode.RemoveAttribute(attribute.Name);
										updated = true;
									}
								}
								else if (propertiesNode.GetAttribute(attribute.Name) != attribute.Value)
								{
									propertiesNode.SetAttribute(attribute.Name, attribute.Value);
									updated = true;
								}
							}
						}
						// Removes the element and ancestors that end up empty, stopping at the
						// document root, so clearing a value does not leave empty elements behind.
						while (propertiesNode.Attributes.Count == 0 && propertiesNode.HasChildNodes == false && propertiesNode != document.OwnerDocument.DocumentElement)
						{
							parentNode = propertiesNode.ParentNode;
							parentNode.RemoveChild(propertiesNode);
							propertiesNode = parentNode as XmlElement;
							updated = true;
						}
						if (updated)
						{
							switch (scope)
							{
								case PropertyScope.Public:
									_isPublicUpdated |= updated;
									break;
								case PropertyScope.Private:
									_isPrivateUpdated |= updated;
									break;
							}
						}
					}
				}
			}
			return updated;
		}

		/// <summary>
		/// Scope resolution order: a default scope of System (or higher) short-circuits everything.
		/// Otherwise the application defaults decide when they mark an ancestor Public or higher;
		/// below that the machine-wide document is consulted, and only if it has no scope attribute
		/// on the path does the per-component default apply, then the service default.
		/// </summary>
		private PropertyScope InternalGetScope(string xpath)
		{
			PropertyScope scope = _defaultScope;
			if (scope < PropertyScope.System)
			{
				string[] nodes = xpath.Split('/');
				// A found application scope lower than Public is treated as not found, so the
				// machine-wide document can still raise it.
				if (!BubbleScopeSearch(this.ApplicationXml.DocumentElement, nodes, out scope) || scope < PropertyScope.Public)
				{
					if (!BubbleScopeSearch(this.PublicXml.DocumentElement, nodes, out scope))
					{
						PropertyDefinition definition;
						if (!this._defaultMap.TryGetValue(xpath, out definition))
						{
							scope = _defaultScope;
						}
						else
						{
							scope = definition.HasDefaultScope ? definition.DefaultScope : _defaultScope;
						}
					}
				}
			}
			return scope;
		}

		/// <summary>
		/// Returns the stored "value" text from the first document that has the element, then the
		/// declared default, then the caller's default. A caller default for an unknown path is
		/// remembered so a later set to that same value is treated as a default and not stored.
		/// </summary>
		private object GetPropertyValue(string xpath, object defaultValue)
		{
			PropertyDefinition metaData = null;
			if (!this._defaultMap.TryGetValue(xpath, out metaData) && defaultValue != null)
			{
				metaData = new PropertyDefinition(defaultValue);
				_defaultMap.Add(xpath, metaData);
			}
			XmlNode attributeNode = this.ResolvePropertyNode(xpath);
			if (attributeNode != null)
			{
				attributeNode = attributeNode.Attributes.GetNamedItem("value");
				if (attributeNode != null)
				{
					if (TraceSwitch.TraceVerbose)
					{
						Tracing.TraceCall(TraceLevel.Verbose, "node={0} value={1}", xpath, attributeNode.Value);
					}
					return attributeNode.Value;
				}
			}
			if (metaData != null && metaData.HasDefaultValue)
			{
				if (TraceSwitch.TraceVerbose)
				{
					Tracing.TraceCall(TraceLevel.Verbose, "node={0} default-value={1}", xpath, metaData.DefaultValue);
				}
				return metaData.DefaultValue;
			}
			if (TraceSwitch.TraceVerbose)
			{
				Tracing.TraceCall(TraceLevel.Verbose, "node={0} default-value={1}", xpath, defaultValue);
			}
			return defaultValue;
		}

		/// <summary>
		/// Returns a detached copy of the stored element so callers can edit it without altering
		/// the loaded documents. With no stored element and no usable default an empty element
		/// named after the last path segment is returned, never null.
		/// </summary>
		private XmlElement GetPropertyValueAsXmlElement(string xpath, object defaultValue)
		{
			PropertyDefinition metaData = null;
			if (!this._defaultMap.TryGetValue(xpath, out metaData) && defaultValue != null)
			{
				metaData = new PropertyDefinition(defaultValue);
				_defaultMap.Add(xpath, metaData);
			}
			XmlDocument document;
			XmlNode node = this.ResolvePropertyNode(xpath);
			if (node != null)
			{
				document = new XmlDocument();
				// Reparsing the outer XML yields an independent document; handing out the live
				// node would let edits bypass change tracking.
				document.LoadXml(node.OuterXml);
				if (TraceSwitch.TraceVerbose)
				{
					Tracing.TraceCall(TraceLevel.Verbose, "node={0} value={1}", xpath, document.OuterXml);
				}
				return document.DocumentElement;
			}
			try
			{
				if (metaData != null && metaData.HasDefaultValue)
				{
					if (TraceSwitch.TraceVerbose)
					{
						Tracing.TraceCall(TraceLevel.Verbose, "node={0} default-value={1}", xpath, (ConvertValue(metaData.DefaultValue, typeof(XmlElement)) as XmlElement).OuterXml);
					}
					return ConvertValue(metaData.DefaultValue, typeof(XmlElement)) as XmlElement;
				}
				if (defaultValue != null)
				{
					if (TraceSwitch.TraceVerbose)
					{
						Tracing.TraceCall(TraceLevel.Verbose, "node={0} default-value={1}", xpath, (ConvertValue(defaultValue, typeof(XmlElement)) as XmlElement).OuterXml);
					}
					return ConvertValue(defaultValue, typeof(XmlElement)) as XmlElement;
				}
			}
			catch (XmlException)
			{
			}
			document = new XmlDocument();
			document.AppendChild(document.CreateElement(Path.GetFileName(xpath)));
			if (TraceSwitch.TraceVerbose)
			{
				Tracing.TraceCall(TraceLevel.Verbose, "node={0} default-value={1}", xpath, document.OuterXml);
			}
			return document.DocumentElement;
		}

		/// <summary>
		/// Gets the scope from the ancestor property.
		/// </summary>
		/// <returns>True if a propertyScope attribute is found.</returns>
		private static bool BubbleScopeSearch(XmlElement xmlNode, string[] nodes, out PropertyScope scope)
		{
			// Walks the path from the first element under the root and keeps the highest scope
			// seen on any ancestor, so a child can raise but never lower an inherited scope. Stops
			// at the first missing element, or early once System is reached since nothing ranks
			// above it.
			bool found = false;
			scope = PropertyScope.Private;
			// Index 2 skips the empty segment before the leading slash and the root tag, e.g.
			// "/root/a/b" splits into "", "root", "a", "b".
			for (int position = 2; position < nodes.Length; position++)
			{
				xmlNode = xmlNode.SelectSingleNode(nodes[position]) as XmlElement;
				if (xmlNode == null) break;
				// An absent or unparsable scope attribute yields -1 and never counts as found; a
				// stored Private counts, so it overrides a declared default scope.
				PropertyScope propertyScope = (PropertyScope)Utility.Parse.ToEnum(xmlNode.GetAttribute("scope"), (PropertyScope)(-1));
				found |= propertyScope >= PropertyScope.Private;
				if (propertyScope > scope)
				{
					scope = propertyScope;
					if (scope == PropertyScope.System)
					{
						break;
					}
				}
			}
			return found;
		}

		/// <summary>
		/// Returns a specific configuration node held at either an user, machine, or application level.
		/// </summary>
		/// <param name="path">The xpath to the configuration property.</param>
		/// <returns>Null if the property does not exist.</returns>
		private XmlNode ResolvePropertyNode(string path)
		{
			// Lookup falls through user, machine and application documents. Private scope reads
			// the user document first; System scope skips the machine document and reads only
			// application defaults.
			XmlNode node = null;
			PropertyScope scope = this.InternalGetScope(path);
			string result = string.Empty;
			if (scope == PropertyScope.Private)
			{
				node = this.PrivateXml.SelectSingleNode(path);
				if (TraceSwitch.TraceVerbose)
				{
					result = "private";
				}
			}
			if (node == null && scope != PropertyScope.System)
			{
				node = this.PublicXml.SelectSingleNode(path);
				if (TraceSwitch.TraceVerbose)
				{
					result = "public";
				}
			}
			if (node == null)
			{
				node = this.ApplicationXml.SelectSingleNode(path);
				if (TraceSwitch.TraceVerbose)
				{
					result = "application";
				}
			}
			if (TraceSwitch.TraceVerbose)
			{
				Tracing.TraceCall(TraceLevel.Verbose, "node={0} scoped={1} {2}-value", path, scope.ToString(), node == null ? "default" : result);
			}
			return node;
		}

		/// <summary>
		/// Builds the xpath from a dotted name: lower-cases it, strips a leading root tag and dot,
		/// then maps '.' and '+' to '/'. For example with root "app", "App.Ui.Width" and "Ui.Width"
		/// both give "/app/ui/width", and a nested type name "Ns.Outer+Inner" gives
		/// "/app/ns/outer/inner".
		/// </summary>
		private string ResolvePropertyPath(string propertyName)
		{
			// Lower-casing here matches the lower-cased root tag and the case-insensitive maps, so
			// every lookup of one setting lands on the same element.
			string xpath = propertyName.ToLowerInvariant();
			// The prefix test has no boundary check, so a name that merely begins with the root
			// tag's letters also loses them.
			if (xpath.StartsWith(_rootTag))
			{
				xpath = xpath.Substring(this._rootTag.Length);
				if (xpath.StartsWith("."))
				{
					xpath = xpath.Substring(1);
				}
			}
			return "/" + this._rootTag + "/" + xpath.Replace('.', '/').Replace('+', '/');
		}

		/// <summary>
		/// Converts with the invariant culture so stored text does not depend on the user's
		/// regional settings. Null in gives null out. XML targets are parsed from the value's text
		/// or from an element's outer XML.
		/// </summary>
		private static object ConvertValue(object value, Type type)
		{
			object result = null;
			if (value != null)
			{
				if (type == typeof(XmlElement))
				{
					XmlElement element = value as XmlElement;
					if (element != null)
					{
						value = element.OuterXml;
					}
					XmlDocument source = new XmlDocument();
					source.XmlResolver = null;
					source.LoadXml(value.ToString());
					result = source.DocumentElement;
				}
				else if (value.GetType() == type)
				{
					result = value;
				}
				else
				{
					// Tries the target type's converter first, then retries with an element
					// flattened to its outer XML, and finally asks the source type's converter to
					// convert outward.
					TypeConverter converter = TypeDescriptor.GetConverter(type);
					if (converter.CanConvertFrom(value.GetType()))
					{
						result = converter.ConvertFrom(null, System.Globalization.CultureInfo.InvariantCulture, value);
					}
					else
					{
						XmlElement element = value as XmlElement;
						if(element!=null)
						{
							value = element.OuterXml;
						}
						if (converter.CanConvertFrom(value.GetType()))
						{
							result = converter.ConvertFrom(null, System.Globalization.CultureInfo.InvariantCulture, value);
						}
						else
						{
							TypeConverter sourceConverter = TypeDescriptor.GetConverter(value.GetType());
							result = sourceConverter.ConvertTo(null, System.Globalization.CultureInfo.InvariantCulture, value, type);
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Removes any nodes that are empty.
		/// </summary>
		/// <param name="xmlNode">XmlNode to begin remove empty nodes.</param>
		/// <returns>True if any nodes have been removed.</returns>
		private static bool RemoveNodes(XmlElement xmlNode)
		{
			bool updated = false;
			while (xmlNode.Attributes.Count == 0 && xmlNode.HasChildNodes == false && xmlNode != xmlNode.OwnerDocument.DocumentElement)
			{
				XmlNode parentNode = xmlNode.ParentNode;
				parentNode.RemoveChild(xmlNode);
				xmlNode = parentNode as XmlElement;
				updated = true;
			}
			return updated;
		}

		/// <summary>
		/// Declared defaults per path. The temporary default records a caller-supplied default as
		/// text, used only to recognise a value equal to it when storing.
		/// </summary>
		internal class PropertyDefinition
		{
			public bool HasDefaultScope;
			public PropertyScope DefaultScope;
			public bool HasDefaultValue;
			private object _defaultValue;
			private string _defaultValueAsString;
			private string _temporaryDefaultValueAsString;

			public PropertyDefinition(PropertyAttribute propertyAttribute, object defaultValue, bool hasDefaultValue)
			{
				this.DefaultScope = propertyAttribute.DefaultScope;
				this.HasDefaultScope = propertyAttribute.HasDefaultScope;
				this.DefaultValue = defaultValue;
				this.HasDefaultValue = hasDefaultValue;
			}

			public PropertyDefinition(object temporaryDefaultValue)
			{
				this.TemporaryDefaultValue = temporaryDefaultValue;
			}

			public object DefaultValue
			{
				get
				{
					return _defaultValue;
				}
				set
				{
					_defaultValue = value;
					// The text form is cached so default comparisons during writes need no
					// repeated conversion.
					_defaultValueAsString = ConfigurationService.ConvertValue( value, typeof(string)) as string;
				}
			}

			public string DefaultValueAsString
			{
				get
				{
					return _defaultValueAsString;
				}
			}

			public object TemporaryDefaultValue
			{
				set
				{
					_temporaryDefaultValueAsString = ConfigurationService.ConvertValue(value, typeof(string)) as string;
				}
			}

			public string TemporaryDefaultValueAsString
			{
				get
				{
					return _temporaryDefaultValueAsString;
				}
			}
		}

		/// <summary>
		/// Links one component property to a configuration path; reads and writes go through
		/// reflection, converting to the property's type on set.
		/// </summary>
		internal class PropertyBinding
		{
			private IComponent _component;
			private PropertyInfo _property;

			public PropertyBinding(IComponent component, PropertyInfo property)
			{
				this._component = component;
				this._property = property;
			}

			public object Component
			{
				get
				{
					return _component;
				}
			}

			public Type Type
			{
				get
				{
					return _property.PropertyType;
				}
			}

			public object Value
			{
				get
				{
					return _property.GetValue(_component, null);
				}
				set
				{
					_property.SetValue(_component, ConfigurationService.ConvertValue(value, _property.PropertyType), null);
				}
			}
		}
	}
}
