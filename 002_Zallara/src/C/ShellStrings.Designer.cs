namespace C {
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
    internal class ShellStrings {
        private static System.Resources.ResourceManager resourceMan;
        private static System.Globalization.CultureInfo resourceCulture;
        internal ShellStrings() {
        }
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Resources.ResourceManager ResourceManager {
            get {
                if ((object.ReferenceEquals(resourceMan, null))) {
                    System.Resources.ResourceManager temp = new System.Resources.ResourceManager(typeof(ShellStrings).FullName, typeof(ShellStrings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        internal static string ContextMenuAutoHide {
            get {
                return ResourceManager.GetString("ContextMenuAutoHide", resourceCulture);
            }
        }
        internal static string ContextMenuDockable {
            get {
                return ResourceManager.GetString("ContextMenuDockable", resourceCulture);
            }
        }
        internal static string ContextMenuFloating {
            get {
                return ResourceManager.GetString("ContextMenuFloating", resourceCulture);
            }
        }
        internal static string ContextMenuHide {
            get {
                return ResourceManager.GetString("ContextMenuHide", resourceCulture);
            }
        }
        internal static string Customize {
            get {
                return ResourceManager.GetString("Customize", resourceCulture);
            }
        }
        internal static string LockToolbars {
            get {
                return ResourceManager.GetString("LockToolbars", resourceCulture);
            }
        }
        internal static string PaneButtonToolTipClose {
            get {
                return ResourceManager.GetString("PaneButtonToolTipClose", resourceCulture);
            }
        }
        internal static string PaneButtonToolTipPin {
            get {
                return ResourceManager.GetString("PaneButtonToolTipPin", resourceCulture);
            }
        }
    }
}
