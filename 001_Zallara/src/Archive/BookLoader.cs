/*
 * Loads an assembly from a file path, creates a provider type in it by name and calls that
 * provider through reflection, so the caller needs no compile-time reference to it. PrepareBook
 * creates the instance and stores it in _ProviderInstance, and BookXml later reads from that same
 * instance, so PrepareBook must run first. Until then, or if creation failed, BookXml returns
 * null. Every failure is swallowed: PrepareBook reports LoadFailed and BookXml reports null.
 */
using System;
using System.Reflection;
using Catalogue.Publishing;
using Zallara.GalsaRen.Dom.Filtering;
using Zallara.GalsaRen.Provider;

namespace Archive
{
    /// <summary>
    /// Internal class used to load the dynamic provider. It is marshalled by reference
    /// so that it can be created in a different app domain.
    /// </summary>
    internal sealed class BookLoader : MarshalByRefObject
    {
        #region Implementation

        /// <summary>
        /// Name of the dynamic provider type.
        /// </summary>
        private const String kDynamicDerivedBookProviderTypeName = "Zallara.GalsaRen.DynamicDerivedBookProvider";

        /// <summary>
        /// Instance of the created type
        /// </summary>
        private Object _ProviderInstance;

        #endregion

        #region Methods

        // Loads the assembly containing the dynamic provider and prepares the book.
        public LoadResult PrepareBook(String assemblyFilename, ConfigureBookEventArgs e)
        {
            // Stays LoadFailed unless the provider call completes, e.g. when no matching
            // PrepareBook method exists or any step throws.
            LoadResult returnCode = LoadResult.LoadFailed;

            try
            {
                Assembly assembly = Assembly.LoadFrom(assemblyFilename);
                // CreateInstance returns null when the type is not found, so the GetType call
                // below then throws and the catch yields LoadFailed.
                _ProviderInstance = assembly.CreateInstance(kDynamicDerivedBookProviderTypeName);

                // Only an overload taking exactly eight String parameters matches, per
                // ArgumentTypes.
                MethodInfo prepareBook = _ProviderInstance.GetType().GetMethod("PrepareBook", ArgumentTypes );
                
                if (prepareBook != null)
                {		
                    // The provider receives filters as a string, so they are rebuilt from
                    // e.Filters' string form, or a default collection is used when e.Filters is
                    // null.
                    FilterCollection filters;
                    if(e.Filters != null)
                    {
                        filters = new FilterCollection(e.Filters.ToString());
                    }
                    else
                    {
                        filters = new FilterCollection();
                    }
                    filters.ShowSupersededEntries = filters.ShowSupersededEntries;
                    filters.LanguageOption = filters.LanguageOption;
                    filters.SpecificQuery = filters.SpecificQuery;

                    // The provider binds these values by position, so this order must match its
                    // eight parameters.
                    object[] parameters = new object[8]
										  {
											  e.PublisherCode,
											  e.BookCode,
											  e.PageReference,
											  e.ItemId,
											  e.CurrentPublisherCode,
											  e.CurrentBookCode,
											  filters.ToString(),
											  e.LanguageCode
										  };

                    // An exception thrown inside the provider arrives wrapped by Invoke, and a
                    // non-LoadResult return value fails the cast; the catch turns both into
                    // LoadFailed.
                    returnCode = (LoadResult) prepareBook.Invoke(_ProviderInstance, parameters);
                }
            }
            catch(Exception)
            {
                // ignore exceptions
            }

            return returnCode;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the XML document that was returned from the dynamic provider
        /// </summary>
        public String BookXml
        {
            get
            {
                String bookXmlString = null;

                try
                {
                    if (_ProviderInstance != null)
                    {
                        // The empty type array selects a non-indexed property named BookXml.
                        PropertyInfo bookXmlProp = _ProviderInstance.GetType().GetProperty("BookXml", new Type[] { });

                        if (bookXmlProp != null)
                        {
                            bookXmlString = bookXmlProp.GetValue(_ProviderInstance, null) as String;
                        }
                    }
                }
                catch (Exception)
                {
                    // ignore exceptions
                }

                return bookXmlString;
            }
        }

        /// <summary>
        /// Eight String entries, one per element of the parameter array built in PrepareBook.
        /// </summary>
        private static readonly Type[] ArgumentTypes = new[]
                                                       {
                                                           typeof (System.String),
                                                           typeof (System.String),
                                                           typeof (System.String),
                                                           typeof (System.String),
                                                           typeof (System.String),
                                                           typeof (System.String),
                                                           typeof (System.String),
                                                           typeof (System.String)
                                                       };

        #endregion
    }
}
