using System;

namespace Zallara.Windows.Shell
{
    /// <summary>
    /// The look of the toolbars, panels and MDI tabs (layout attribute "visualstyle").
    /// </summary>
    public enum VisualStyle
    {
        Default,
        Plain,
        Vista,
        Office
    }

    /// <summary>
    /// How fast unpinned panels slide in and out (layout attribute "panelspeed").
    /// </summary>
    public enum PanelSpeed
    {
        None,
        Slow,
        Normal,
        Fast
    }

    /// <summary>
    /// Where a configured value is stored, lowest first. User, Machine and Application are the
    /// names the options-dialog extender uses for Private, Public and System.
    /// </summary>
    public enum PropertyScope
    {
        Private = 0,
        User = Private,
        Public = 1,
        Machine = Public,
        System = 2,
        Application = System
    }

    /// <summary>
    /// The display style of a tool; Default, TextOnly and ImageOnly are the names saved in the
    /// toolbar layout ("customizedstyle").
    /// </summary>
    public enum ToolStyle
    {
        Default,
        ImageAndText,
        Text,
        Image,
        TextOnly,
        ImageOnly
    }

    /// <summary>
    /// Marks a property whose value the configuration service stores and restores.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public sealed class PropertyAttribute : Attribute
    {
        private string _propertyName;
        private PropertyScope _defaultScope;
        private bool _hasDefaultScope;

        public PropertyAttribute()
            : this(null)
        {
        }

        /// <param name="propertyName">The configured name; empty uses the owner's type and the property name.</param>
        public PropertyAttribute(string propertyName)
        {
            _propertyName = propertyName == null ? string.Empty : propertyName;
        }

        /// <summary>Gets or sets the type whose full name prefixes <see cref="PropertyName"/>.</summary>
        public Type Owner { get; set; }

        /// <summary>Gets the configured name.</summary>
        public string PropertyName
        {
            get { return _propertyName; }
        }

        /// <summary>Gets or sets the scope used when no configuration file sets one.</summary>
        public PropertyScope DefaultScope
        {
            get { return _defaultScope; }
            set
            {
                _defaultScope = value;
                _hasDefaultScope = true;
            }
        }

        /// <summary>Gets whether <see cref="DefaultScope"/> was set.</summary>
        public bool HasDefaultScope
        {
            get { return _hasDefaultScope; }
        }

        /// <summary>Gets or sets whether the property is read and written by its owner only.</summary>
        public bool ManualUpdate { get; set; }
    }

    /// <summary>
    /// Marks a plugin property whose tool strip items become shell tools.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public sealed class ToolAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks a component class that <see cref="PluginCollection.LoadPlugins(string, string[])"/> loads.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class PluginAttribute : Attribute
    {
        private string _name;

        public PluginAttribute()
        {
        }

        /// <param name="name">The site name of the plugin in the plugin container.</param>
        public PluginAttribute(string name)
        {
            _name = name;
        }

        /// <summary>Gets the site name, or null.</summary>
        public string Name
        {
            get { return _name; }
        }
    }
}
