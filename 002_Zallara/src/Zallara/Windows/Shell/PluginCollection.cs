using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Reflection;
using Zallara.Windows.Shell.Utility;

namespace Zallara.Windows.Shell
{
   /// <summary>
   /// Specifies that the the class should be treated as a dialog within
   /// help navigation.
   /// </summary>
   [AttributeUsage( AttributeTargets.Class, AllowMultiple = false, Inherited = true )]	
   public sealed class HelpAttribute : Attribute
   {
      private string _helpTopic;
      private string _helpFile;

      /// <summary>
      /// Initializes a new instance of the <see cref="HelpAttribute"/> class.
      /// </summary>
      public HelpAttribute()
      {
         _helpTopic = string.Empty;
         _helpFile = string.Empty;
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="HelpAttribute"/> class with the specified help 
      /// topic.
      /// </summary>
      /// <param name="helpTopic">Help topic to highlight within the context-sensitive help system.</param>
      public HelpAttribute( string helpTopic )
      {
         _helpTopic = helpTopic;
         _helpFile = string.Empty;
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="HelpAttribute"/> class with the specified help topic
      /// and help file.
      /// </summary>
      public HelpAttribute( string helpTopic, string helpFile )
      {
         _helpTopic = helpTopic;
         _helpFile = helpFile;
      }

      /// <summary>
      /// Gets the help topic within the context-sensitive help system.
      /// </summary>
      /// <value>The help topic within the context-sensitive help system.</value>
      public string HelpTopic
      {
         get
         { 
            return _helpTopic;
         }
         set
         {
            _helpTopic = value;
         }
      }

      /// <summary>
      /// Gets the help file.
      /// </summary>
      /// <value>The name of the help file.</value>
      public string HelpFile
      {
         get
         { 
            return _helpFile;
         }
         set
         {
            _helpFile = value;
         }
      }
   }

	/// <summary>
	/// Provides a plugin collection.
	/// </summary>
	public sealed class PluginCollection : Container, IPluginCollection
	{
		/// <summary>
		/// Keys are type strings, file paths or file masks, depending on where the failure
		/// happened; a later failure for the same key replaces the earlier one.
		/// </summary>
		private Dictionary<string, Exception>	_failedPlugins					= new Dictionary<string, Exception>( StringComparer.OrdinalIgnoreCase );
		private List<string>				_excludedPlugins				= new List<string>();

		private ComponentEventHandler		_componentAddingEventHandler;
		private ComponentEventHandler		_componentAddedEventHandler;
		private ComponentEventHandler		_componentRemovingEventHandler;
		private ComponentEventHandler		_componentRemovedEventHandler;
		private ComponentRenameEventHandler	_componentRenameEventHandler;
		private	ComponentChangingEventHandler	_componentChangingEventHandler;
		private ComponentChangedEventHandler	_componentChangedEventHandler;
		private ComponentValidatingEventHandler	_componentValidatingEventHandler;

		/// <summary>
		/// Component sites resolve services through this container, so it must not be null when a
		/// site asks for a service.
		/// </summary>
		private IServiceContainer				_services;

		
		/// <summary>
		/// Initializes a new instance of the <see cref="PluginCollection"/> class.
		/// </summary>
		/// <param name="services">An <see cref="IServiceProvider"/> interface through which plugins can access services.</param>
		public PluginCollection( IServiceContainer services )
		{
			_services	= services;
		}

		#region IEnumerable Members

		/// <summary>
		/// Yields components in insertion order from the underlying Container.
		/// </summary>
		public IEnumerator<IComponent> GetEnumerator()
		{
			foreach( IComponent component in Components )
			{
				yield return component;
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return Components.GetEnumerator();
		}

		#endregion

		#region IComponentChangeService Members

		public event ComponentEventHandler ComponentAdding
		{
			add
			{
				_componentAddingEventHandler += value;
			}
			remove
			{
				_componentAddingEventHandler -= value;
			}
		}

		

		public event ComponentEventHandler ComponentAdded
		{
			add
			{
				_componentAddedEventHandler += value;
			}
			remove
			{
				_componentAddedEventHandler -= value;
			}
		}

		public event ComponentEventHandler ComponentRemoving
		{
			add
			{
				_componentRemovingEventHandler += value;
			}
			remove
			{
				_componentRemovingEventHandler -= value;
			}
		}

		public event ComponentEventHandler ComponentRemoved
		{
			add
			{
				_componentRemovedEventHandler += value;
			}
			remove
			{
				_componentRemovedEventHandler -= value;
			}
		}

		public event ComponentRenameEventHandler ComponentRename
		{
			add
			{
				_componentRenameEventHandler += value;
			}
			remove
			{
				_componentRenameEventHandler -= value;
			}
		}

		public event ComponentChangingEventHandler ComponentChanging
		{
			add
			{
				_componentChangingEventHandler += value;
			}
			remove
			{
				_componentChangingEventHandler -= value;
			}
		}

		public event ComponentChangedEventHandler ComponentChanged
		{
			add
			{
				_componentChangedEventHandler += value;
			}
			remove
			{
				_componentChangedEventHandler -= value;
			}
		}

		public void OnComponentChanged( object component, MemberDescriptor member, object oldValue, object newValue )
		{
			if( _componentChangedEventHandler != null )
			{
				_componentChangedEventHandler( this, new ComponentChangedEventArgs( component, member, oldValue, newValue ) );
			}
		}

		public void OnComponentChanging( object component, MemberDescriptor member )
		{
			if( _componentChangingEventHandler != null )
			{
				_componentChangingEventHandler( this, new ComponentChangingEventArgs( component, member ) );
			}
		}

		#endregion

		/// <summary>
		/// Gets the number of plugins in the collection.
		/// </summary>
		/// <value>The number of plugins in the collection.</value>
		public int Count
		{
			get
			{
				return Components.Count;
			}
		}

		/// <summary>
		/// Gets the <see cref="IComponent"/> with the specified name.
		/// </summary>
		/// <value>The <see cref="IComponent"/> with the specified name.</value>
		public IComponent this[string name]
		{
			get
			{
				return Components[name];
			}
		}

		/// <summary>
		/// Gets the <see cref="IComponent"/> at the specified index.
		/// </summary>
		/// <value>The <see cref="IComponent"/> at the specified index.</value>
		public IComponent this[int index]
		{
			get
			{
				return Components[index];
			}
		}

		/// <summary>
		/// Gets the component for the specified <see cref="Type"/>.
		/// </summary>
		/// <param name="type">The <see cref="Type"/> of the component being looked for.</param>
		/// <returns>The component, if found; otherwise, <see langword="null"/>.</returns>
		public IComponent Find( Type type )
		{
			// Exact type match only; subclasses of the given type are not returned.
			foreach( IComponent component in Components )
			{
				if( component.GetType() == type )
				{
					return component;
				}
			}
			return null;
		}

		/// <summary>
		/// Loads the plugins specified in the array.
		/// The plugins are typically defined in the application configuration.
		/// </summary>
		/// <param name="plugins">The list of plugins to loaded.</param>
		/// <returns><see langword="true"/> if the plugins successfully loaded, otherwise, <see langword="false"/>.</returns>
		public bool LoadPlugins( string[] plugins, params string[] excludedPlugins )
		{
			bool	finishedLoadingAllPlugins	= true;
			
			foreach( string plugin in plugins )
			{
				string[] pluginData		= plugin.Split( new char[] { ',' } );
				string pluginTypeName	= pluginData[0].Trim();

				bool	skip			= false;
				if( excludedPlugins != null )
				{
					foreach( string excludedPlugin in excludedPlugins )
					{
						string[] excludedPluginData		= excludedPlugin.Split( new char[] { ',' } );
						string excludedPluginTypeName	= excludedPluginData[0].Trim();
						// Exclusion compares only the type-name part, ignoring case, so an
						// assembly qualifier on either side does not matter.
						if( string.Equals( pluginTypeName, excludedPluginTypeName, StringComparison.OrdinalIgnoreCase ) )
						{
							// Each excluded name is recorded once, however many times it is met
							// across calls.
							if( !_excludedPlugins.Contains( excludedPluginTypeName ) )
							{
								if( Tracing.TraceSwitch.TraceInfo )
								{
									Tracing.TraceCall( TraceLevel.Info, "excluded={0}", pluginTypeName );
								}
								_excludedPlugins.Add( excludedPluginTypeName );
							}
							skip	= true;
							break;
						}
					}
				}

				// A type already in the container is skipped without being reported as a failure,
				// so repeated calls do not add it twice.
				foreach( IComponent component in Components )
				{
					if( string.Equals( component.GetType().FullName, pluginTypeName, StringComparison.OrdinalIgnoreCase ) )
					{
						skip	= true;
						break;
					}
				}

				if( !skip )
				{
					try
					{
						// An object that is not an IComponent becomes null here, and Add ignores
						// null silently, so such a plugin is neither added nor recorded as failed.
						Add( Construct.FromTypeInfo( plugin, true ) as IComponent );
					}
					catch( Exception ex )
					{
						if( Tracing.TraceSwitch.TraceError )
						{
							Tracing.TraceCall( TraceLevel.Error, "exception={0}", ex.Message );
						}
						// Failures are keyed by the full configured string, not the trimmed type
						// name.
						_failedPlugins[plugin]	= ex;
						finishedLoadingAllPlugins	= false;
					}
				}
			}
			// False if any plugin threw; excluded and already-present plugins still count as
			// success.
			return finishedLoadingAllPlugins;
		}

		/// <summary>
		/// Searches a directory for DLLs that contain a <see cref="PluginAttribute"/> in order to add them to the collection.
		/// </summary>
		/// <returns><see langword="true"/> if the plugins successfully loaded, otherwise, <see langword="false"/>.</returns>
		public bool LoadPlugins( string fileMask, params string[] excludedPlugins )
		{
			bool	finishLoadingAllPlugins	= true;
			try
			{
				if( !Path.IsPathRooted( fileMask ) )
				{
					fileMask	= Path.Combine( Directory.GetCurrentDirectory(), fileMask );
				}
				string	folder	= Path.GetDirectoryName( fileMask );

				if( Directory.Exists( folder ) )
				{
					// Only the file-name part of the mask may contain wildcards; the folder must
					// exist or nothing is loaded and true is returned.
					foreach( string file in Directory.GetFiles( folder, Path.GetFileName( fileMask ) ) )
					{
						try
						{
							if( Tracing.TraceSwitch.TraceInfo )
							{
								Tracing.TraceCall( TraceLevel.Info, "assembly={0}", file );
							}
							
							Assembly	assembly	= Assembly.LoadFrom( file );
							Type[]		types;
							
							try
							{
								types	= assembly.GetTypes();
							}
							catch( ReflectionTypeLoadException ex )
							{
								// A partly loadable assembly still yields the types that did load;
								// the entries that failed are null and are filtered out below.
								types	= ex.Types;
								if( Tracing.TraceSwitch.TraceError )
								{
									Tracing.TraceCall( TraceLevel.Error, ex.Message );
								}
							}

							foreach( Type type in types )
							{
								// Only public, concrete classes marked with PluginAttribute
								// directly, not through inheritance, that implement IComponent are
								// used.
								if( type != null &&
									type.IsClass &&
									type.IsVisible &&
									!type.IsAbstract &&
									type.IsDefined( typeof( PluginAttribute ), false ) &&
									typeof( IComponent ).IsAssignableFrom( type ) )
								{
									bool	skip			= false;
									if( excludedPlugins != null )
									{
										foreach( string excludedPlugin in excludedPlugins )
										{
											string[] excludedPluginData		= excludedPlugin.Split( new char[] { ',' } );
											string excludedPluginTypeName	= excludedPluginData[0].Trim();
											if( string.Equals( type.FullName, excludedPluginTypeName, StringComparison.OrdinalIgnoreCase ) )
											{
												if( !_excludedPlugins.Contains( excludedPluginTypeName ) )
												{
													if( Tracing.TraceSwitch.TraceInfo )
													{
														Tracing.TraceCall( TraceLevel.Info, "class-excluded={0}", type.FullName );
													}
													_excludedPlugins.Add( excludedPluginTypeName );
												}
												skip	= true;
												break;
											}
										}
									}

									if( !skip )
									{
										foreach( IComponent component in Components )
										{
											if( component.GetType() == type )
											{
												skip	= true;
												break;
											}
										}
									}

									if( !skip )
									{
										if( Tracing.TraceSwitch.TraceInfo )
										{
											Tracing.TraceCall( TraceLevel.Info, "class={0}", type.FullName );
										}
										try
										{
											// Types without a public parameterless constructor are
											// skipped without being recorded as failures.
											ConstructorInfo constructor	= type.GetConstructor( Type.EmptyTypes );
											if( constructor != null )
											{
												Add( constructor.Invoke( null ) as IComponent );
											}
										}
										catch( Exception ex )
										{
											if( Tracing.TraceSwitch.TraceError )
											{
												Tracing.TraceCall( TraceLevel.Error, "exception={0}", ex.Message );
											}
											// Constructor failures are keyed by type name,
											// assembly load failures by file path, and any other
											// failure by the resolved mask.
											_failedPlugins[type.FullName]	= ex;
											finishLoadingAllPlugins	= false;
										}
									}
								}
							}
						}
						catch( Exception ex )
						{
							if( Tracing.TraceSwitch.TraceError )
							{
								Tracing.TraceCall( TraceLevel.Error, "exception={0}", ex.Message );
							}
							_failedPlugins[file]	= ex;
							finishLoadingAllPlugins	= false;
						}
					}
				}
			}
			catch( Exception ex )
			{
				if( Tracing.TraceSwitch.TraceError )
				{
					Tracing.TraceCall( TraceLevel.Error, "exception={0}", ex.Message );
				}
				_failedPlugins[fileMask]	= ex;
				finishLoadingAllPlugins	= false;
			}
			return finishLoadingAllPlugins;
		}

		/// <summary>
		/// Gets the component name and exception for plugins that failed to Load.
		/// </summary>
		/// <value>The component name and exception for plugins that failed to Load.</value>
		public IDictionary<string, Exception> FailedPlugins
		{
			get
			{
				return _failedPlugins;
			}
		}

		/// <summary>
		/// Gets the component names for plugins that were not loaded because they were excluded.
		/// </summary>
		/// <value>The component names for plugins that were excluded.</value>
		public IList<string> ExcludedPlugins
		{
			get
			{
				// A read-only view; the list still grows as later loads exclude more plugins.
				return _excludedPlugins.AsReadOnly();
			}
		}

		#region Container members

		/// <summary>
		/// Adds the component to the container.
		/// </summary>
		/// <param name="component">The component.</param>
		public override void Add( IComponent component )
		{
			string						name			= null;
			if( component != null )
			{
				if( Tracing.TraceSwitch.TraceInfo )
				{
					Tracing.TraceCall( TraceLevel.Info, "plugin={0}", component.GetType().FullName );
				}
				// The PluginAttribute name, if any, becomes the site name; with no attribute the
				// component is added unnamed.
				object[]	attributes	= component.GetType().GetCustomAttributes( typeof( PluginAttribute ), false );
				if( attributes.Length > 0 )
				{
					name	= ( attributes[0] as PluginAttribute ).Name;
				}
			}
			Add( component, name );
		}

		/// <summary>
		/// Adds the component to the container.
		/// </summary>
		/// <param name="component">The component.</param>
		/// <param name="name">The name.</param>
		public override void Add( IComponent component, string name )
		{
			// Null is ignored; validating handlers may cancel the add, in which case neither
			// Adding nor Added is raised.
			if( component != null )
			{
				if( Tracing.TraceSwitch.TraceInfo )
				{
					Tracing.TraceCall( TraceLevel.Info, "plugin={0} name={1}", component.GetType().FullName, name == null ? string.Empty : name );
				}
				ComponentValidatingEventArgs	validatingEventArgs	= new ComponentValidatingEventArgs( component );
				OnComponentValidating( validatingEventArgs );
				if( !validatingEventArgs.Cancel )
				{
					ComponentEventArgs		eventArgs	= new ComponentEventArgs( component );
					OnComponentAdding( eventArgs );

					// Container.Add throws on a duplicate site name; that happens after
					// ComponentAdding has fired, and ComponentAdded is then not raised.
					base.Add( component, name );

					OnComponentAdded( eventArgs );
				}
			}
		}

		/// <summary>
		/// Removes the component that is currently in the container.
		/// </summary>
		/// <param name="component">The component.</param>
		public override void Remove( IComponent component )
		{
			if( component != null )
			{
				if( Tracing.TraceSwitch.TraceInfo )
				{
					Tracing.TraceCall( TraceLevel.Info, "plugin={0}", component.GetType().FullName );
				}
				ComponentEventArgs	eventArgs		= new ComponentEventArgs( component );
				OnComponentRemoving( eventArgs );

				// Removing and Removed share one event-args instance, so both handlers see the
				// same object.
				base.Remove( component );

				OnComponentRemoved( eventArgs );
			}
		}

		/// <summary>
		/// Gets the specified service.
		/// </summary>
		/// <param name="service">The service.</param>
		/// <returns>An implementation of the requested, if any; otherwise, <see langword="null"/>.</returns>
		protected override object GetService( Type service )
		{
			// Goes straight to the supplied container; the base Container's own service lookup is
			// not used.
			return _services.GetService( service );
		}

		#endregion

		/// <summary>
		/// Occurs when a component is being validated before being adding.
		/// </summary>
		public event ComponentValidatingEventHandler ComponentValidating
		{
			add
			{
				_componentValidatingEventHandler	+= value;
			}
			remove
			{
				_componentValidatingEventHandler	-= value;
			}
		}

		private void OnComponentAdding( ComponentEventArgs e )
		{
			if( _componentAddingEventHandler != null )
			{
				_componentAddingEventHandler( this, e );
			}
		}

		private void OnComponentAdded( ComponentEventArgs e )
		{
			if( _componentAddedEventHandler != null )
			{
				_componentAddedEventHandler( this, e );
			}
		}

		private void OnComponentRemoving( ComponentEventArgs e )
		{
			if( _componentRemovingEventHandler != null )
			{
				_componentRemovingEventHandler( this, e );
			}
		}

		private void OnComponentRemoved( ComponentEventArgs e )
		{
			if( _componentRemovedEventHandler != null )
			{
				_componentRemovedEventHandler( this, e );
			}
		}

		private void OnComponentValidating( PluginCollection.ComponentValidatingEventArgs e )
		{
			if( _componentValidatingEventHandler != null )
			{
				_componentValidatingEventHandler( this, e );
			}
		}

		#region ComponentValidatingEventArgs members

		/// <summary>
		/// Provides data for ComponentValidating events.
		/// </summary>
		public class ComponentValidatingEventArgs : EventArgs
		{
			private IComponent	_component;
			private bool		_cancel;
			
			/// <summary>
			/// Initializes a new instance of the ComponentValidatingEventArgs class.
			/// </summary>
			public ComponentValidatingEventArgs( IComponent component )
			{
				_component	= component;
			}

			/// <summary>
			/// Gets the component.
			/// </summary>
			/// <returns>The component.</returns>
			public IComponent Component
			{
				get
				{
					return _component;
				}
			}

			/// <summary>
			/// Gets or sets whether to cancel the addition of the component.
			/// </summary>
			/// <returns><see langword="true"/> if the component should not be added, otherwise, <see langword="false"/>.</returns>
			public bool Cancel
			{
				get
				{
					return _cancel;
				}
				set
				{
					_cancel	= value;
				}
			}
		}

		/// <summary>
		/// Represents a method that will handle the validation of adding a component.
		/// </summary>
		public delegate void ComponentValidatingEventHandler( object sender, PluginCollection.ComponentValidatingEventArgs e );

		#endregion
	}
}
