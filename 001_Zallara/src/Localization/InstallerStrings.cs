namespace Localization
{
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.Resources;

    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0"), DebuggerNonUserCode]
    internal class InstallerStrings
    {
        private static System.Resources.ResourceManager resourceManager;

        private static System.Globalization.CultureInfo resourceCulture;

        internal InstallerStrings()
        {
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceManager, null))
                {
                    resourceManager = new System.Resources.ResourceManager(typeof(InstallerStrings).FullName, typeof(InstallerStrings).Assembly);
                }

                return resourceManager;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture
        {
            get { return resourceCulture; }

            set { resourceCulture = value; }
        }

        internal static string Description_BooksInstaller_Downloading
        {
            get { return ResourceManager.GetString("Description_BooksInstaller_Downloading", resourceCulture); }
        }

        internal static string Description_BooksInstaller_Installing
        {
            get { return ResourceManager.GetString("Description_BooksInstaller_Installing", resourceCulture); }
        }

        internal static string Description_Provider_Compressing
        {
            get { return ResourceManager.GetString("Description_Provider_Compressing", resourceCulture); }
        }

        internal static string Description_Provider_Expanding
        {
            get { return ResourceManager.GetString("Description_Provider_Expanding", resourceCulture); }
        }

        internal static string Description_Provider_Preparing
        {
            get { return ResourceManager.GetString("Description_Provider_Preparing", resourceCulture); }
        }

        internal static string Description_Provider_Purging
        {
            get { return ResourceManager.GetString("Description_Provider_Purging", resourceCulture); }
        }

        internal static string Description_Provider_Synchronising
        {
            get { return ResourceManager.GetString("Description_Provider_Synchronising", resourceCulture); }
        }

        internal static string Exception_BookParser_ParsingBook
        {
            get { return ResourceManager.GetString("Exception_BookParser_ParsingBook", resourceCulture); }
        }

        internal static string Exception_BookReader_DuplicatePageReference
        {
            get { return ResourceManager.GetString("Exception_BookReader_DuplicatePageReference", resourceCulture); }
        }

        internal static string Exception_Content_FileCompression
        {
            get { return ResourceManager.GetString("Exception_Content_FileCompression", resourceCulture); }
        }

        internal static string Exception_DynamicBookReader_CancelledDynamicDerivedBook
        {
            get { return ResourceManager.GetString("Exception_DynamicBookReader_CancelledDynamicDerivedBook", resourceCulture); }
        }

        internal static string Exception_DynamicBookReader_ReadingDynamicDerivedBook
        {
            get { return ResourceManager.GetString("Exception_DynamicBookReader_ReadingDynamicDerivedBook", resourceCulture); }
        }

        internal static string Exception_FileDownload_ConnectionNotResponding
        {
            get { return ResourceManager.GetString("Exception_FileDownload_ConnectionNotResponding", resourceCulture); }
        }

        internal static string Exception_GraphicReader_UnknownImageFormat
        {
            get { return ResourceManager.GetString("Exception_GraphicReader_UnknownImageFormat", resourceCulture); }
        }

        internal static string Exception_IndexReader_UnsupportedVersion
        {
            get { return ResourceManager.GetString("Exception_IndexReader_UnsupportedVersion", resourceCulture); }
        }

        internal static string Exception_ManifestReader_InvalidCatalog
        {
            get { return ResourceManager.GetString("Exception_ManifestReader_InvalidCatalog", resourceCulture); }
        }

        internal static string Exception_Provider_BookNotFound
        {
            get { return ResourceManager.GetString("Exception_Provider_BookNotFound", resourceCulture); }
        }

        internal static string Exception_Provider_GraphicNotFound
        {
            get { return ResourceManager.GetString("Exception_Provider_GraphicNotFound", resourceCulture); }
        }

        internal static string Exception_Provider_PageNotFound
        {
            get { return ResourceManager.GetString("Exception_Provider_PageNotFound", resourceCulture); }
        }

        internal static string Exception_Provider_UnknownType
        {
            get { return ResourceManager.GetString("Exception_Provider_UnknownType", resourceCulture); }
        }

        internal static string Exception_SearchReader_InvalidSearchDefinition
        {
            get { return ResourceManager.GetString("Exception_SearchReader_InvalidSearchDefinition", resourceCulture); }
        }
    }
}
