#region Using directives

using System;
using System.Globalization;
using System.IO;
using System.Text;
using Zallara.GalsaRen.Dom;
using Zallara.GalsaRen.Dom.Reader;
using Zallara.GalsaRen.Dom.Searching;
using Zallara.GalsaRen.Exceptions;
using Zallara.GalsaRen.Content;
using AttributeReaders;
using Archive;
using Catalogue.Publishing;
using Headers;
using App.Installer;
using Annotations;
using FileAccessChecks;
using FieldListReaders;
using Localization;
using Book;

#endregion

namespace Blocks
{
    /// <summary>
    /// The SearchFieldMapLoader is used to read the search field index of a book. 
    /// </summary>
    internal class SearchFieldMapLoader: ResourceBase
    {
        #region Public Members

        /// <summary>
        /// Generate a cache key for the persist instance.
        /// </summary>
        /// <param name="publisherCode">The publisher identifier.</param>
        /// <param name="bookCode">The book identifier.</param>
        /// <param name="fieldName">The name of the field being accessed.</param>
        /// <param name="fieldType">The type of the field being accessed.</param>
        /// <returns>A string defining the cache key.</returns>
        public static string BuildCacheKey(string publisherCode, string bookCode, string fieldName, SearchFieldType fieldType)
        {
            // The same publisher, book, field name and type always give the same key, so each
            // field of a book maps to one cache entry.
            PersistIdentity identity = PersistIdentity.SearchFieldMap(publisherCode, bookCode, fieldName, fieldType);
            return identity.ToString();
        }

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a search field reader
        /// </summary>
        /// <param name="bookReader">Has access to all the information required to open the search file index for a book.</param>
        /// <param name="bookDetail">Provides access to the contents of the search field pix file.</param>
        /// <param name="fieldName">The name of the field being accessed.</param>
        /// <param name="fieldType">The type of the field being accessed.</param>
        public SearchFieldMapLoader(BookHandle bookReader, Zallara.GalsaRen.Provider.Persist.Book bookDetail, string fieldName, SearchFieldType fieldType)
        {
            _publisherCode = bookReader.PublisherCode;
            _bookCode = bookReader.BookCode;
            _fieldName = fieldName;
            _fieldType = fieldType;
            _entryFields = bookReader.EntryFields;
            _listFields = bookReader.ListFields;

            string filename = SearchFieldFilename(fieldType, fieldName);

            // The field's own file is tried first. If it is missing, parts.pix is opened instead.
            using (Stream indexFileStream = bookDetail.OpenFile(filename))
            {
                if (indexFileStream != null)
                {
                    _filePath = Path.Combine(bookReader.Location, filename);
                    // Passing true means this table is read whatever the header version.
                    LoadFile(new BinaryReader(indexFileStream), true, bookDetail.Encoding, bookReader.PageDescriptions);
                }
                else
                {
                    // Fall back to the parts index.
                    filename = "parts.pix";
                    using (Stream partsFieldIndexStream = bookDetail.OpenFile(filename))
                    {
                        if (partsFieldIndexStream != null)
                        {
                            _filePath = Path.Combine(bookReader.Location, filename);
                            // Passing false means the parts index table is read only for header
                            // versions 1 and 2. A newer version leaves _searchFieldTable null.
                            LoadFile(new BinaryReader(partsFieldIndexStream), false, bookDetail.Encoding, bookReader.PageDescriptions);
                        }
                    }
                }
            }

            // Determine the file dependency list
            string[] files;
            // The table is null when neither file opened or the parts index was too new to read.
            // An EmptyLookupTable keeps lookups working, and no file path is given to the
            // dependency.
            if (_searchFieldTable == null)
            {
                files = null;
                _filePath = string.Empty;
                _searchFieldTable = new EmptyLookupTable();
            }
            else
            {
                files = new[]
                        {
                            _filePath
                        };
            }

            // Initialise the cache dependency object and cache key.
            _cacheKey = BuildCacheKey(bookReader.PublisherCode, bookReader.BookCode, fieldName, fieldType);
            // The entry is tied to the book's cache key and, only when a table was read, to the
            // index file.
            _cacheDependency = new CacheExpiryDependency(bookReader.CacheKey, DateTime.MaxValue, files);
        }

        /// <summary>
        /// Initializes the search field reader from a book directory.
        /// </summary>
        /// <param name="bookDirectory">The directory of the book.</param>
        /// <param name="encoding">The encoding being used.</param>
        /// <param name="fieldName">The name of the search field being accessed.</param>
        /// <param name="fieldType">The type of the search field being accessed.</param>
        /// <param name="entryFields">The registered entry fields.</param>
        /// <param name="listFields">The registered list fields.</param>
        /// <param name="pageDescriptions">page description definitions for CPS pages</param> 
        public SearchFieldMapLoader(string bookDirectory, Encoding encoding, string fieldName, SearchFieldType fieldType, AttributeReaders.RecordList entryFields, ChapterList listFields, PageReferenceIndex pageDescriptions)
        {
            // bookDirectory is taken as ...\publisher\book. For example, "C:\Books\PUB1\BK7" gives
            // book BK7 and publisher PUB1. A trailing separator would make GetFileName return an
            // empty book code.
            _bookCode = Path.GetFileName(bookDirectory);
            _publisherCode = Path.GetFileName(Path.GetDirectoryName(bookDirectory));
            _fieldName = fieldName;
            _fieldType = fieldType;
            _entryFields = entryFields;
            _listFields = listFields;
            _filePath = Path.Combine(bookDirectory, SearchFieldFilename(fieldType, fieldName));

            // Unlike the other constructor, there is no fallback to parts.pix here, and the table
            // is always read.
            using (FileStream searchFieldStream = SafeIO.OpenRead(_filePath))
            {
                using (BinaryReader searchFieldReader = new BinaryReader(searchFieldStream))
                {
                    LoadFile(searchFieldReader, true, encoding, pageDescriptions);
                }
            }
        }

        /// <summary>
        /// Read the list, entry or parts index.
        /// </summary>
        /// <param name="indexFile"></param>
        /// <param name="isFieldFile"></param>
        /// <param name="encoding">The Encoding being used.</param>
        /// <param name="pageDescriptions"></param>
        private void LoadFile(BinaryReader indexFile, bool isFieldFile, Encoding encoding, PageReferenceIndex pageDescriptions)
        {
            // The header must be read first, because its version decides both whether a table is
            // read and how the CSR section is laid out.
            ReadHeader(indexFile);

            // ReadHeader has already rejected versions below 1, so for the parts index this means
            // versions 1 and 2 only.
            if (isFieldFile || _header.VersionNumber <= 2)
            {
                using (BinaryReader csrStream = CreateCsrStream(indexFile))
                {
                    // When no CSR reader was opened, the table is read straight from the index
                    // stream at its current position.
                    ReadTable(csrStream ?? indexFile, encoding, pageDescriptions);
                }
            }
        }

        /// <summary>
        /// Reads the table header.
        /// </summary>
        /// <param name="indexFile">the files being read</param>
        private void ReadHeader(BinaryReader indexFile)
        {
            // _filePath is passed to the header reader, so both constructors set it before
            // LoadFile.
            _header.ReadHeader(indexFile, _filePath);

            // Versions below 1 are rejected here, so later code can assume a version of 1 or more.
            if(_header.VersionNumber < 1)
            {
                throw new BookReadException(InstallerStrings.Exception_IndexReader_UnsupportedVersion);
            }
        }

        /// <summary>
        /// Tries to read a CSR stream of the index file.
        /// </summary>
        private BinaryReader CreateCsrStream(BinaryReader indexFile)
        {
            BinaryReader csrStream = null;

            // Version 1 has no CSR header. Version 2 has a CSR header and a fixed value of 512.
            // Version 3 and later store the value as a UInt16 right after the CSR header, so the
            // header must be read first.
            if (_header.VersionNumber >= 2)
            {
                using (BookPayload csrHeader = new BookPayload())
                {
                    ContentFormat csrCompression = csrHeader.ReadHeader(indexFile);
                    // TableType and SpecialProcessingType treat this value as bit flags. The fixed
                    // 512 sets only bit 512, so versions 1 and 2 always resolve to PartsIndex with
                    // no special processing.
                    _csrBlockSize = _header.VersionNumber == 2 ? 512u : indexFile.ReadUInt16();
                    if (csrCompression != default(ContentFormat))
                    {
                        csrStream = csrHeader.OpenReader(indexFile);
                    }
                }
            }
            else
            {
                _csrBlockSize = 512u;
            }

            return csrStream;
        }

        /// <summary>
        /// Reads the data out of the search field file.
        /// </summary>
        /// <param name="indexFile">the list/entry field data</param>
        /// <param name="encoding">The Encoding being used.</param>
        /// <param name="pageDescriptions"></param>
        private void ReadTable(BinaryReader indexFile, Encoding encoding, PageReferenceIndex pageDescriptions)
        {
            // TableType reads _csrBlockSize, so this must run after CreateCsrStream has set it.
            _searchFieldTable = FieldIndex.Create(encoding, _header.VersionNumber, TableType, _fieldName);
            _searchFieldTable.Load(indexFile, pageDescriptions);
        }

        /// <summary>
        /// Returns a string to be used as a file name
        /// containing the search field
        /// </summary>
        /// <param name="fieldType">the type of search field</param>
        /// <param name="fieldName">the name of search field</param>
        /// <returns></returns>
        private string SearchFieldFilename(SearchFieldType fieldType, string fieldName)
        {
            // Names are e-NNNN for predefined entry fields, numbered by position in
            // PredefinedEntryFieldNames.List, u-NNNN for registered entry fields, and l-NNNN for
            // list fields. For example, the third predefined name gives "e-0002.pix". Matching
            // ignores case, the first match wins, and predefined names are checked before
            // registered ones.
            int index;
            switch (fieldType)
            {
                case SearchFieldType.EntryField:
                    index = 0;
                    foreach (string predefinedName in PredefinedEntryFieldNames.List)
                    {
                        if (string.Equals(fieldName, predefinedName, StringComparison.OrdinalIgnoreCase))
                        {
                            return string.Format(CultureInfo.InvariantCulture, "e-{0:D4}.pix", index);
                        }
                        index++;
                    }
                    // Registered entry fields are numbered from 0, independently of the predefined
                    // list.
                    index = 0;
                    foreach (StringRef entryField in _entryFields)
                    {
                        if (string.Equals(fieldName, entryField.text, StringComparison.OrdinalIgnoreCase))
                        {
                            return string.Format(CultureInfo.InvariantCulture, "u-{0:D4}.pix", index);
                        }
                        index++;
                    }
                    break;
                case SearchFieldType.ListField:
                    index = 0;
                    foreach (Chapter listField in _listFields)
                    {
                        if (string.Equals(fieldName, listField.Text, StringComparison.OrdinalIgnoreCase))
                        {
                            return string.Format(CultureInfo.InvariantCulture, "l-{0:D4}.pix", index);
                        }
                        index++;
                    }
                    break;
                case SearchFieldType.PartNameField:
                    return "parts.pix";
                case SearchFieldType.TextField:
                    return "html.pix";
            }

            // An unmatched field name or an unhandled field type gives an empty file name.
            return string.Empty;
        }

        private SearchFieldMap.SpecialProcessingType SpecialProcessingType
        {
            get
            {
                // Bit 2 is tested before bit 4, so a value of 6 gives PageRootedHeading.
                if ((_csrBlockSize & 2) != 0)
                {
                    return SearchFieldMap.SpecialProcessingType.PageRootedHeading;
                }
        
                if ((_csrBlockSize & 4) != 0)
                {
                    return SearchFieldMap.SpecialProcessingType.CpsDocument;
                }
                
                return SearchFieldMap.SpecialProcessingType.None;
            }
        }

        /// <summary>
        /// The table type.
        /// </summary>
        private IndexKind TableType
        {
            get
            {
                // Is it a hypertext index?
                if(_csrBlockSize == 0)
                {
                    return IndexKind.HtmlIndex;
                }

                // Is it the master list index?
                if ((_csrBlockSize & 8) != 0)
                {
                    return IndexKind.UniqueListFieldIndex;
                }
                
                // Is it a list field index?
                if ((_csrBlockSize & 16) != 0)
                {
                    return IndexKind.ListFieldIndex;
                }
                
                // Is it an entry field index?
                if ((_csrBlockSize & 32) != 0)
                {
                    return IndexKind.EntryFieldIndex;
                }
                                
                // Is it a parts index?
                if ((_csrBlockSize & 512) != 0)
                {
                    return IndexKind.PartsIndex;
                }
                
                // otherwise it must be an entry field index
                return IndexKind.EntryFieldIndex;
            }
        }

        /// <summary>
        /// Getter function for the searchFieldTable.
        /// </summary>
        /// <returns>Reference to the search field table object.</returns>
        internal FieldIndex Table
        {
            get
            {
                return _searchFieldTable;
            }
        }

        #endregion

        #region ResourceBase members

        public override IPersist DomObject
        {
            get
            {
                // Every access builds a new map and reader, all sharing the same
                // _searchFieldTable. The header's TimeStamp becomes the published date.
                return new SearchFieldMap(new SearchFieldMapReader(_searchFieldTable, 
                    SpecialProcessingType,
                    _publisherCode,
                    _bookCode, 
                    _fieldName, 
                    _filePath,
                    _fieldType,
                    _header.TimeStamp
                    ));
            }
        }

        public override CacheExpiryDependency CacheDependency
        {
            get { return _cacheDependency; }
        }

        public override string CacheKey
        {
            get { return _cacheKey; }
        }

        #endregion

        #region Inner Structures

        private class SearchFieldMapReader : ISearchFieldMapReader, IDomReader
        {
            public SearchFieldMapReader(FieldIndex table, SearchFieldMap.SpecialProcessingType specialProcessingType, string publisherCode, string bookCode, string fieldName, string filePath, SearchFieldType fieldType, DateTime buildTimeStamp)
            {
                _table = table;
                _specialProcessingType = specialProcessingType;
                _publisherCode = publisherCode;
                _bookCode = bookCode;
                _fieldName = fieldName;
                _filePath = filePath;
                _fieldType = fieldType;
                _buildTimeStamp = buildTimeStamp;
            }

            #region ISearchFieldMapReader Members

            public SearchFieldMap.SpecialProcessingType SpecialProcessingType
            {
                get { return _specialProcessingType; }
            }

            public System.Collections.Generic.List<string> Keys
            {
                // The table's lists are returned as the table exposes them. This reader adds no
                // copy.
                get { return _table.Keys; }
            }

            public System.Collections.Generic.List<string> ValueStrings
            {
                get { return _table.ValueStrings; }
            }

            public System.Collections.Generic.List<int> ValueInts
            {
                get { return _table.ValueInts; }
            }


            public string PublisherCode
            {
                get { return _publisherCode; }
            }

            public string BookCode
            {
                get { return _bookCode; }
            }

            public string FieldName
            {
                get { return _fieldName; }
            }

            public string Location
            {
                get { return _filePath; }
            }

            public SearchFieldType FieldType
            {
                get { return _fieldType; }
            }

            public System.Collections.Generic.IEnumerable<BaseException> Errors
            {
                // This is always empty. Read failures surface as exceptions from the loader's
                // constructor instead, such as BookReadException from ReadHeader.
                get { return Zallara.GalsaRen.Common.Collections.CollectionsHelper.ZeroElementEnumerable<BaseException>(); }
            }

            public DateTime PublishedDate
            {
                get { return _buildTimeStamp;  }
            }

            #endregion

            private FieldIndex _table;
            private SearchFieldMap.SpecialProcessingType _specialProcessingType;
            private string _publisherCode;
            private string _bookCode;
            private string _fieldName;
            private string _filePath;
            private SearchFieldType _fieldType;
            private DateTime _buildTimeStamp;
        }

        #endregion

        #region Private Members

        /// <summary>
        /// A table based on the type of the search field
        /// </summary>
        private FieldIndex _searchFieldTable;

        /// <summary>
        /// Details about cache dependencies.
        /// </summary>
        private readonly CacheExpiryDependency _cacheDependency;

        /// <summary>
        /// Cache key.
        /// </summary>
        private readonly String _cacheKey;

        /// <summary>
        /// The header is filled by ReadHeader. Until then it holds a default BookHeader, whose
        /// TimeStamp DomObject still reports.
        /// </summary>
        private BookHeader _header = new BookHeader();

        /// <summary>
        /// Path to the pix file containing this searchfield
        /// </summary>
        private string _filePath = null;

        /// <summary>
        /// The publisher code of this searchfield
        /// </summary>
        private readonly string _publisherCode;

        /// <summary>
        /// The book code of this searchfield
        /// </summary>
        private readonly string _bookCode;

        /// <summary>
        /// The field name
        /// </summary>
        private readonly string _fieldName;

        /// <summary>
        /// The registered fields of this book
        /// </summary>
        private readonly AttributeReaders.RecordList _entryFields = null;

        /// <summary>
        /// The registered fields of this book
        /// </summary>
        private readonly ChapterList _listFields = null;

        /// <summary>
        /// The type of search field we are reading.
        /// </summary>
        private readonly SearchFieldType _fieldType;

        /// <summary>
        /// The csr block size stored in the index file so that we can determine what the field type should be.
        /// </summary>
        private uint _csrBlockSize;

        #endregion

    }
}
