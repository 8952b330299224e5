/*
 * Parses a CSV search-set definition into a name, description, optional language and security
 * codes, and a list of search readers, and exposes them through ISearchSetReader. The constructor
 * wraps the text in a Csv cursor and runs the build steps in a fixed order. Each step consumes the
 * records it recognises and calls Next, so the following step starts on the next record.
 */
using System.Collections.Generic;
using Zallara.GalsaRen.Common.Collections;
using Zallara.GalsaRen.Content.File;
using Zallara.GalsaRen.Dom.Reader;
using Zallara.GalsaRen.Dom.Searching;
using Zallara.GalsaRen.Exceptions;
using FieldListReaders;
using Localization;

namespace App.Installer
{
    internal class SearchSetReader : ISearchSetReader
    {
        private readonly string name;
        private readonly string description;
        private string languageCode = string.Empty;
        private string securityCode = string.Empty;
        private readonly List<SearchReader> searches = new List<SearchReader>();

        public SearchSetReader(string name, string description, string search)
        {
            this.name = name;
            this.description = description;
            Csv csv = new Csv(search, true);
            this.BuildSearchSetReader(csv);
        }

        /// <summary>
        /// Order matters: SET must come first, then LANGUAGE, then SECURITY_LOCK, then the search
        /// records. A LANGUAGE record placed after SECURITY_LOCK is never read as the language.
        /// </summary>
        private void BuildSearchSetReader(Csv csv)
        {
            ValidateSearchQuery(csv);
            BuildLanguageCode(csv);
            BuildSecurityCode(csv);
            BuildSearchReaderCollection(csv);
        }

        /// <summary>
        /// Throws BookReadException when the input has no records or its first record's upper-cased
        /// name is not SET; otherwise skips past that record.
        /// </summary>
        private static void ValidateSearchQuery(Csv csv)
        {
            if (!csv.More || (csv.Record.UpperName != "SET"))
            {
                throw new BookReadException(InstallerStrings.Exception_SearchReader_InvalidSearchDefinition);
            }
            csv.Next();
        }

        /// <summary>
        /// Optional: when the record is absent, the code stays empty and the cursor does not move.
        /// </summary>
        private void BuildLanguageCode(Csv csv)
        {
            if (csv.More && (csv.Record.UpperName == "LANGUAGE"))
            {
                this.languageCode = csv.Record.Field(0);
                csv.Next();
            }
        }

        private void BuildSecurityCode(Csv csv)
        {
            if (csv.More && (csv.Record.UpperName == "SECURITY_LOCK"))
            {
                this.securityCode = csv.Record.Field(0);
                csv.Next();
            }
        }

        /// <summary>
        /// Relies on SearchReader.Read advancing the cursor; otherwise the same record would
        /// qualify again and the loop would not end.
        /// </summary>
        private void BuildSearchReaderCollection(Csv csv)
        {
            while (SearchReader.IsSearchRecord(csv))
            {
                SearchReader search = new SearchReader();
                search.Read(csv);
                this.searches.Add(search);
            }
        }

        #region ISearchSetReader Implementation
        public SearchSet SearchSet
        {
            // Builds a new SearchSet around this reader on every get.
            get { return new SearchSet(this); }
        }

        public string Name
        {
            get { return name; }
        }

        public string Description
        {
            get { return description; }
        }

        public string LanguageCode
        {
            get { return languageCode; }
        }

        public string SecurityCode
        {
            get { return securityCode; }
        }

        public IEnumerable<Search> Searches
        {
            get
            {
                // Lazily wraps each stored reader in a fresh Search on every enumeration, in the
                // order the readers were parsed.
                foreach (SearchReader searchReader in this.searches)
                {
                    yield return new Search(searchReader);
                }
            }
        }

        public IEnumerable<BaseException> Errors
        {
            get
            {
                // Parsing failures are thrown from the constructor instead, so this sequence is
                // always empty.
                return CollectionsHelper.ZeroElementEnumerable<BaseException>();
            }
        }
        #endregion ISearchSetReader Implementation
    }
}
