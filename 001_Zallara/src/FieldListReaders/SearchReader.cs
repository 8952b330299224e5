using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using Zallara.GalsaRen.Dom.Reader;
using Zallara.GalsaRen.Dom.Searching;
using Zallara.GalsaRen.Exceptions;
using Res = Localization.InstallerStrings;

using Zallara.GalsaRen.Common.Collections;
using Zallara.GalsaRen.Content.File;
using Annotations;

namespace FieldListReaders
{
    /// <summary>Reads a <c>Search</c> structure in CSV format</summary>
    /// <remarks>
    ///   <para><see cref="Csv"/> is the data source. <see cref="ISearchReader"/> is the interface of this class.</para>
    /// </remarks>
    internal class SearchReader : ISearchReader, IDomReader
    {
        private string name = String.Empty, description = String.Empty, resultsCaption = String.Empty;
        private string displayFieldName = String.Empty, displayFieldDescription = String.Empty;
        private string menuText = String.Empty;
        private bool isDisabled;
        private bool isPairedSearch;
        private global::FilterReaders.ResultKind displayFieldType;
        private Search.SearchSaveMode saveMode;
        private List<SearchDefinitionReader> searchKeys = new List<SearchDefinitionReader>();

        /// <summary>Returns true if the record contains a <c>Search</c></summary>
        public static bool IsSearchRecord( Csv csv )
        {
            // Both checks are needed: when the reader is exhausted, Record may not describe a
            // current row, so More is tested first and the name is read only while rows remain.
            return csv.More && csv.Record.UpperName == "SEARCH";
        }

        public void Read( Csv csv )
        {
            // Order matters: the SEARCH record must be consumed first, because ReadOtherRecords
            // stops at the first record name it does not recognise, and SEARCH is one of those.
            this.ReadSearchRecords( csv );
            this.ReadOtherRecords( csv );
        }

        private void ReadSearchRecords( Csv csv )
        {
            // Throws rather than skipping, so a caller must check IsSearchRecord before calling
            // Read, or the whole book read fails.
            if( !csv.More || csv.Record.UpperName != "SEARCH" )
                throw new BookReadException( Res.Exception_SearchReader_InvalidSearchDefinition );

            this.name = csv.Record.Field( 0 );
            this.description = csv.Record.Field( 1 );
            // Only an exact, case-insensitive match counts; an empty or different third field
            // leaves the search enabled.
            this.isDisabled = String.Equals( csv.Record.Field( 2 ), "DISABLED", StringComparison.OrdinalIgnoreCase );
            // As with field 2, any value other than PAIRED in any letter case gives an unpaired
            // search.
            this.isPairedSearch = String.Equals( csv.Record.Field( 3 ), "PAIRED", StringComparison.OrdinalIgnoreCase );
            this.resultsCaption = csv.Record.Field( 4 );

            // Advances past the SEARCH record so the next reader starts on the first optional
            // record.
            csv.Next();
        }

        /// <summary>Reads the records for the search that follow the search record</summary>
        private void ReadOtherRecords( Csv csv )
        {
            // Optional records may come in any order and may repeat; a later DISPLAY_FIELD,
            // SAVE_AS or MENU overwrites the earlier one, while KEY records add to the list.
            while( csv.More )
            {
                switch( csv.Record.UpperName )
                {
                    case "DISPLAY_FIELD":
                        ReadDisplayField( csv );
                        break;
                    case "SAVE_AS":
                        ReadSaveMode( csv );
                        break;
                    case "MENU":
                        ReadMenu( csv );
                        break;
                    case "KEY":
                        ReadSearchKeys( csv );
                        break;
                    default:
                        // An unknown record marks the end of this search and is left unread for
                        // the caller, which keeps the Csv position on the next definition.
                        return;
                }
            }
        }

        /// <summary>Reads the <c>DisplayField</c> record that follows the search record if any</summary>
        private void ReadDisplayField( Csv csv )
        {
            if( csv.More && csv.Record.UpperName == "DISPLAY_FIELD" )
            {
                displayFieldName = csv.Record.Field( 0 );
                displayFieldDescription = csv.Record.Field( 1 );
                // Any value other than LIST, including an empty field, gives an entry field; for
                // example "list" gives List and "combo" gives Entry.
                switch( csv.Record.Field( 2 ).ToUpperInvariant() )
                {
                    case "LIST":
                        this.displayFieldType = global::FilterReaders.ResultKind.List;
                        break;
                    default:
                        this.displayFieldType = global::FilterReaders.ResultKind.Entry;
                        break;
                }

                csv.Next();
            }
        }

        /// <summary>Reads the save mode that follows the search record if any.  This is often used to name a <c>List</c></summary>
        private void ReadSaveMode( Csv csv )
        {
            // Unlike its siblings this comparison ignores case, though UpperName is already upper
            // case, so it behaves the same as an ordinal check.
            if( csv.More && String.Equals( csv.Record.UpperName, "SAVE_AS", StringComparison.OrdinalIgnoreCase ) )
            {
                // Only COMPLETE_LIST selects List; every other value, even an empty one, falls
                // back to Entry.
                switch( csv.Record.Field( 0 ).ToUpperInvariant() )
                {
                    case "COMPLETE_LIST":
                        this.saveMode = Search.SearchSaveMode.List;
                        break;
                    default:
                        this.saveMode = Search.SearchSaveMode.Entry;
                        break;
                }

                csv.Next();
            }
        }

        /// <summary>Reads the menu that follows the search record if any</summary>
        private void ReadMenu( Csv csv )
        {
            if( csv.More && csv.Record.UpperName == "MENU" )
            {
                menuText = csv.Record.Field( 0 );
                csv.Next();
            }
        }

        /// <summary>Reads the <c>SearchKey</c> objects that follow the search record if any</summary>
        /// <remarks>While there are keys read them</remarks>
        private void ReadSearchKeys( Csv csv )
        {
            // Each ReadSearchKey call must advance the Csv, otherwise this loop never ends on a
            // key record.
            while( SearchDefinitionReader.IsKeyRecord( csv ) )
            {
                SearchDefinitionReader key = new SearchDefinitionReader();
                key.ReadDefinition( csv );
                searchKeys.Add( key );
            }
        }

        # region properties

        /// <summary>The name of the search</summary>
        public string Name
        {
            // Lower-cased on every read, so names that differ only in case compare equal to
            // callers.
            get { return this.name.ToLowerInvariant(); }
        }

        /// <summary>The description of the search</summary>
        public string Description
        {
            get { return this.description; }
        }

        /// <summary>True if the search is obsolete</summary>
        public bool Disabled
        {
            get { return isDisabled; }
        }

        /// <summary>True if the search is paired</summary>
        public bool PairedSearch
        {
            get { return this.isPairedSearch; }
        }

        /// <summary>The name of the structure that will hold the search results if any</summary>
        public string ResultsCaption
        {
            get { return this.resultsCaption; }
        }

        /// <summary>The name of the structure that the user will be asked to fill with the search key</summary>
        public string DisplayFieldName
        {
            get { return this.displayFieldName; }
        }

        /// <summary>The description of the structure that the user will be asked to fill with the search key</summary>
        public string DisplayFieldDescription
        {
            get { return this.displayFieldDescription; }
        }

        /// <summary>List of the search keys and their associated <c>ListField</c>s</summary>
        public IEnumerable<SearchKey> SearchKeys
        {
            get
            {
                // Builds a new SearchKey each time the sequence is enumerated, so repeated
                // enumeration gives distinct objects.
                foreach( SearchDefinitionReader searchKey in searchKeys )
                    yield return new SearchKey( searchKey );
            }
        }

        /// <summary>The type of structure that the user will be asked to fill with the search key</summary>
        public SearchFieldType DisplayFieldType
        {
            get
            {
                // Maps the reader's own enum onto the public one; any value other than List,
                // including the default when no DISPLAY_FIELD record appeared, reports Entry.
                SearchFieldType result = SearchFieldType.Entry;
                if( this.displayFieldType == global::FilterReaders.ResultKind.List )
                    result = SearchFieldType.List;
                return result;
            }
        }

        /// <summary>The mode for saving search results as found in the search definition</summary>
        public Search.SearchSaveMode SaveMode
        {
            get { return saveMode; }
        }

        /// <summary>The text to put in a menu for the search</summary>
        public string MenuText
        {
            get { return menuText; }
        }

        /// <summary>Errors found during a call to <c>Read</c>. If there were errors zero structures would be read</summary>
        public IEnumerable<BaseException> Errors
        {
            // Always empty: failures surface as BookReadException thrown from Read, not as
            // collected errors.
            get { return CollectionsHelper.ZeroElementEnumerable<BaseException>(); }
        }
        # endregion
    }
}
