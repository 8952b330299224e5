/*
 * Reads one book's binary catalogue once, in the constructor, and then serves lookups from the
 * lists it filled. ReadCatalog reads the header and, from version 2 on, may unwrap a payload;
 * ReadChunks sends each chunk to its list by id, and Resolve then turns string indexes into text.
 * Next the constructor may swap the content lists for those of another book that chunk 16 names.
 * It also checks whether the folder holds a deriving assembly, whose extra filters, fields and
 * attributes are appended. Pages, pictures and search field maps are then opened against
 * _contentDetail, and the lists are only read after construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Zallara.GalsaRen.Common.Collections;
using Zallara.GalsaRen.Content;
using Zallara.GalsaRen.Dom;
using Zallara.GalsaRen.Dom.Reader;
using Zallara.GalsaRen.Dom.Searching;
using Zallara.GalsaRen.Exceptions;
using Zallara.GalsaRen.Provider.Content.File;
using AttributeReaders;
using App.Installer;
using Archive;
using Catalogue.Publishing;
using FieldListReaders;
using FileAccessChecks;
using Headers;
using PersistBook = Zallara.GalsaRen.Provider.Persist.Book;

namespace Blocks
{
    /// <summary>
    /// Reads one book: its catalogue (book.bbi, served loose or from book.sfb through the book's
    /// book.cat index) once, in the constructor, and then opens its pages, pictures, search
    /// field maps and notes paths from it.
    /// </summary>
    internal class BookHandle : ResourceBase, IBookDetailReader, IDomReader
    {
        /// <summary>
        /// Ids of the string tables; written as the chunk id in front of each table.
        /// </summary>
        public enum BookStringNames : ushort
        {
            /// <summary>The file-name table of book.cat (the reader requires id 1).</summary>
            Catalog = 1,
            /// <summary>The string table of book.bbi.</summary>
            BookStrings = 101,
            /// <summary>The page-location table of book.bbi (version 3 and later).</summary>
            LocationStrings = 102,
        }

        /// <summary>
        /// Chunks of book.bbi: ushort id, ushort record size, uint count, then the records. 1, 5,
        /// 6 and 16 are the chunks BookWriter writes.
        /// </summary>
        private enum ChunkType : ushort
        {
            GeneralStrings = 1,
            Pages = 2,
            PageLocks = 3,
            PageOptions = 4,
            Publisher = 5,
            BookName = 6,
            PageOptionPositions = 7,
            EntryFields = 8,
            ListFields = 9,
            GraphicAliases = 10,
            Layouts = 11,
            OptionDefinitions = 12,
            OptionValues = 13,
            Filters = 14,
            SearchSets = 15,
            /// <summary>
            /// Chunk whose first name, when it differs from the book's own code, makes this book an
            /// alias of that book.
            /// </summary>
            BookCode = 16,
        }

        /// <summary>
        /// When this file is present, its physical path becomes the only file passed to the cache
        /// dependency.
        /// </summary>
        private const string IndexFileName = "book.bbi";
        /// <summary>
        /// Checked in the book's own folder; its presence creates a DynamicBook whose filters,
        /// fields and attributes follow the catalogue's own.
        /// </summary>
        private const string DerivingBookAssemblyName = "book.net.dll";

        /// <summary>
        /// Always this book's own detail, even for an alias: the publisher and book codes and the
        /// cache key come from it.
        /// </summary>
        private readonly PersistBook _bookDetail;
        /// <summary>The book whose files are read: this book, or the one an alias stands for.</summary>
        private PersistBook _contentDetail;
        /// <summary>
        /// Source of the descriptions, translations, category codes and reader version, which the
        /// catalogue does not supply.
        /// </summary>
        private readonly PublisherReader.BookEntry _entry;
        private readonly string _cacheKey;
        private readonly CacheExpiryDependency _cacheDependency;
        private readonly bool _isDynamicDerivedBook;
        private readonly DynamicBook _dynamicBook;
        /// <summary>
        /// Filled only by page-reference resolution in Resolve, and exposed as Errors.
        /// </summary>
        private readonly List<BaseException> _errors = new List<BaseException>();
        /// <summary>
        /// Starts as an empty header, so a book without book.bbi still answers PublishedDate and
        /// has version data.
        /// </summary>
        private BookHeader _header = new BookHeader();

        private CatalogIndex _strings;
        private CatalogIndex _locationStrings;
        /// <summary>
        /// Every chunk list starts empty, so a missing catalogue or a missing chunk leaves an empty
        /// list rather than null.
        /// </summary>
        private EmbeddedData.RecordList _generalStrings = new EmbeddedData.RecordList();
        private PageReferenceIndex _pages = new PageReferenceIndex();
        private TextRecordList _pageLocks = new TextRecordList();
        private EmbeddedData.SearchList _pageOptions = new EmbeddedData.SearchList();
        private global::Book.PageContext _pageOptionPositions = new global::Book.PageContext();
        private AttributeReaders.RecordList _entryFields = new AttributeReaders.RecordList();
        private ChapterList _listFields = new ChapterList();
        private NameMapList _graphicAliases = new NameMapList();
        private BlockList _layouts = new BlockList();
        private BookFiles.AnnotationList _optionDefinitions = new BookFiles.AnnotationList();
        private TopicList _optionValues = new TopicList();
        private OptionValueList _filters = new OptionValueList();
        private FilterReaders.OptionList _searchSets = new FilterReaders.OptionList();
        private App.Installer.TextPairList _publisher = new App.Installer.TextPairList();
        private FilterReaders.NameRecordList _bookNames = new FilterReaders.NameRecordList();
        private FilterReaders.NameRecordList _bookCodes = new FilterReaders.NameRecordList();

        public BookHandle(PublisherReader publisher, PersistBook bookDetail, PublisherReader.BookEntry entry)
        {
            // The two details differ only when the alias check below replaces _contentDetail.
            _bookDetail = _contentDetail = bookDetail;
            _entry = entry;
            // Both string tables must exist before ReadCatalog, because chunks 101 and 102 are
            // read straight into them.
            _strings = new CatalogIndex(bookDetail.Encoding);
            _locationStrings = new CatalogIndex(bookDetail.Encoding);

            string indexPath = null;
            // The null check below handles a book without book.bbi, and a using block over a null
            // stream is allowed.
            using (Stream stream = bookDetail.OpenFile(IndexFileName))
            {
                // A book without a catalogue keeps empty lists: it has no pages to look up.
                if (stream != null)
                {
                    // Set only when a catalogue was read; an empty path leaves the cache
                    // dependency without a file list.
                    indexPath = bookDetail.GetPhysicalPath(IndexFileName);
                    ReadCatalog(new BinaryReader(stream), indexPath);
                }
            }
            // An alias (chunk 16 names another book) reads that book of its publisher, in any library of the list, for
            // its pages, pictures, search data and page files; its code, description and notes stay its own.
            BookHandle original = _bookCodes.Count > 0 && !string.Equals(_bookCodes[0].Name, bookDetail.BookCode, StringComparison.OrdinalIgnoreCase)
                ? publisher.OpenBook(_bookCodes[0].Name) : null;
            // With no chunk 16, or a first code equal to this book's code ignoring case, original
            // stays null and the book keeps its own lists.
            if (original != null)
            {
                // Option values, general strings, publisher, book names, page options and option
                // positions are not taken over, so Fields, Attributes and those lists still come
                // from this book's catalogue.
                _contentDetail = original._contentDetail;
                _pages = original._pages; _pageLocks = original._pageLocks; _graphicAliases = original._graphicAliases; _layouts = original._layouts;
                _entryFields = original._entryFields; _listFields = original._listFields; _searchSets = original._searchSets;
                _optionDefinitions = original._optionDefinitions; _filters = original._filters;
            }

            // Uses bookDetail.Location, the alias's own folder, not the content folder.
            _isDynamicDerivedBook = SafeIO.FileExists(Path.Combine(bookDetail.Location, DerivingBookAssemblyName));
            if (_isDynamicDerivedBook)
                _dynamicBook = new DynamicBook(bookDetail.PublisherCode, bookDetail.BookCode, bookDetail.Location, bookDetail.Provider);

            // Built through Reference, so a key computed before loading matches the key of the
            // loaded book.
            _cacheKey = Reference(bookDetail.PublisherCode, bookDetail.BookCode);
            // Ties the entry to the publisher's cache key and the book's expiry, adding the
            // catalogue file only when one was read.
            _cacheDependency = new CacheExpiryDependency(publisher.CacheKey, bookDetail.CacheExpiry,
                string.IsNullOrEmpty(indexPath) ? null : new string[] { indexPath });
        }

        #region Reading

        /// <summary>
        /// Header first, then the optional version 3 padding, the optional payload and the chunks,
        /// and only then Resolve.
        /// </summary>
        private void ReadCatalog(BinaryReader reader, string path)
        {
            // The header gives the version that selects the layouts below and the time stamp
            // behind PublishedDate.
            _header.ReadHeader(reader, path);
            // Version 3 files carry a zero uint ahead of the payload (BookWriter.WriteBytes).
            if (_header.VersionNumber >= 3)
                reader.ReadUInt32();

            BinaryReader content = null;
            // Version 1 has no payload header, so its chunks are read directly from the file
            // reader.
            if (_header.VersionNumber != 1)
            {
                using (BookPayload payload = new BookPayload())
                {
                    // A payload whose format is None leaves content null, and the chunks are then
                    // read from the file reader.
                    if (payload.ReadHeader(reader) != ContentFormat.None)
                        content = payload.OpenReader(reader);
                }
            }

            // A using block over a null content reader is allowed; only an opened payload reader
            // is disposed.
            using (content)
            {
                ReadChunks(content ?? reader);
            }
            // Runs after every chunk is read, so a string table may come after the chunks that
            // refer to it.
            Resolve();
        }

        private void ReadChunks(BinaryReader content)
        {
            int version = _header.VersionNumber;
            Stream stream = content.BaseStream;
            // Eight bytes are one chunk header: a ushort id, a ushort row size and a uint count. A
            // shorter tail ends the loop.
            while (stream.Length - stream.Position >= 8)
            {
                ushort type = content.ReadUInt16();
                int rowSize = content.ReadUInt16();
                int count = (int)content.ReadUInt32();
                // Computed as a long so that a row size up to 65535 times a large count cannot
                // overflow. For example, row size 12, count 3 and position 100 after the header
                // give end 136.
                long end = stream.Position + (long)rowSize * count;

                switch (type)
                {
                    case (ushort)BookStringNames.BookStrings:
                        // String tables take the row size, while most other readers rely on the
                        // count alone or on the version.
                        _strings.ReadBlock(content, count, rowSize);
                        break;
                    case (ushort)BookStringNames.LocationStrings:
                        _locationStrings.ReadBlock(content, count, rowSize);
                        break;
                    case (ushort)ChunkType.GeneralStrings:
                        _generalStrings.ReadRecords(content, count, rowSize);
                        break;
                    case (ushort)ChunkType.Pages:
                        // Page records are laid out by the file version, not by their size.
                        _pages.ReadItems(content, count, version);
                        break;
                    case (ushort)ChunkType.PageLocks:
                        _pageLocks.ReadItems(content, count);
                        break;
                    case (ushort)ChunkType.PageOptions:
                        _pageOptions.ReadItems(content, count);
                        break;
                    case (ushort)ChunkType.Publisher:
                        _publisher.ReadRecords(content, count, version);
                        break;
                    case (ushort)ChunkType.BookName:
                        _bookNames.Read(content, count, version);
                        break;
                    case (ushort)ChunkType.BookCode:
                        _bookCodes.Read(content, count, version);
                        break;
                    case (ushort)ChunkType.PageOptionPositions:
                        _pageOptionPositions.ReadRecords(content, count);
                        break;
                    case (ushort)ChunkType.EntryFields:
                        _entryFields.Read(content, count);
                        break;
                    case (ushort)ChunkType.ListFields:
                        _listFields.ReadItems(content, count);
                        break;
                    case (ushort)ChunkType.GraphicAliases:
                        _graphicAliases.Read(content, count);
                        break;
                    case (ushort)ChunkType.Layouts:
                        _layouts.ReadItems(content, count, rowSize);
                        break;
                    case (ushort)ChunkType.OptionDefinitions:
                        _optionDefinitions.ReadItems(content, count, version);
                        break;
                    case (ushort)ChunkType.OptionValues:
                        _optionValues.ReadItems(content, count, version);
                        break;
                    case (ushort)ChunkType.Filters:
                        _filters.ReadItems(content, count);
                        break;
                    case (ushort)ChunkType.SearchSets:
                        _searchSets.ReadOptions(content, count, rowSize);
                        break;
                }

                // Unknown chunks are skipped, and every chunk ends where its header says.
                stream.Position = Math.Min(end, stream.Length);
            }
        }

        /// <summary>
        /// Strings are resolved once every chunk is read, so chunk order does not matter. Locks,
        /// options and option values go first because pages and option definitions use them.
        /// </summary>
        private void Resolve()
        {
            _generalStrings.ResolveStrings(_strings);
            _pageLocks.ResolveStrings(_strings);
            _pageOptions.ResolveStrings(_strings);
            _entryFields.Resolve(_strings);
            _listFields.ResolveStrings(_strings);
            _graphicAliases.Resolve(_strings);
            _layouts.ResolveStrings(_strings);
            _optionValues.ResolveStrings(_strings);
            _optionDefinitions.ResolveAll(_strings, _optionValues);
            _filters.ResolveStrings(_strings);
            _searchSets.Resolve(_strings);
            _publisher.Resolve(_strings);
            _bookNames.Resolve(_strings);
            _bookCodes.Resolve(_strings);
            // The only resolve step given _errors, so the reported errors come only from page
            // references. It runs last because it needs the locks, options and positions resolved.
            _pages.ResolveReferences(_strings, _locationStrings, _pageLocks, _pageOptionPositions, _pageOptions, _errors);
        }

        #endregion

        #region Book access

        /// <summary>The cache key of a book, as used before the book is loaded.</summary>
        public static string Reference(string publisherCode, string bookCode)
        {
            // Depends only on the two codes, so a key can be formed without opening the book.
            return PersistIdentity.Book(publisherCode, bookCode).ToString();
        }

        /// <summary>A folder is a book when it holds a catalogue, a file index or a single-file book.</summary>
        public static bool IsBookDirectory(string directory)
        {
            // Any one of the three files is enough; the check does not open or validate the file.
            return SafeIO.FileExists(Path.Combine(directory, IndexFileName))
                || SafeIO.FileExists(Path.Combine(directory, PersistBook.CatalogFileName))
                || SafeIO.FileExists(Path.Combine(directory, PersistBook.SingleFileName));
        }

        public BookPage GetPage(string pageReference)
        {
            // Built on _contentDetail, so an alias opens the page files of the book it stands for.
            return new BookPage(this, _contentDetail, pageReference);
        }

        public PictureResourceReader GetPicture(string pictureReference)
        {
            // Passes both the reference and its graphic-alias lookup, so the picture reader gets
            // the raw and the mapped name.
            return new PictureResourceReader(this, _contentDetail, pictureReference, _graphicAliases.Lookup(pictureReference));
        }

        public SearchFieldMapLoader GetSearchFieldMap(string fieldName, SearchFieldType fieldType)
        {
            return new SearchFieldMapLoader(this, _contentDetail, fieldName, fieldType);
        }

        /// <summary>The page's file inside the book, without extension ("" for an unknown page).</summary>
        public string GetMetaContentPath(string pageReference)
        {
            // Delegated to the page index, which may be the original book's after the alias swap.
            return _pages.GetLocation(pageReference);
        }

        /// <summary>The page's position in the catalogue, or -1.</summary>
        public int GetPageIndex(string pageReference)
        {
            return _pages.GetPageIndex(pageReference);
        }

        public bool IsDynamicDerivedBook { get { return _isDynamicDerivedBook; } }

        public PersistBook BookDetail { get { return _bookDetail; } }

        /// <summary>
        /// Differs from BookDetail only for an alias, where it is the original book's detail.
        /// </summary>
        public PersistBook ContentDetail { get { return _contentDetail; } }

        /// <summary>
        /// The content location, so for an alias this is the original book's folder, not the folder
        /// named by BookDetail.
        /// </summary>
        public string Location { get { return _contentDetail.Location; } }

        public AttributeReaders.RecordList EntryFields { get { return _entryFields; } }

        public ChapterList ListFields { get { return _listFields; } }

        public PageReferenceIndex PageDescriptions { get { return _pages; } }

        public TextRecordList PageLocks { get { return _pageLocks; } }

        public NameMapList GraphicAliases { get { return _graphicAliases; } }

        /// <summary>
        /// Taken from the catalogue header, so it stays the header's default when no book.bbi was
        /// read.
        /// </summary>
        public DateTime PublishedDate { get { return _header.TimeStamp; } }

        #endregion

        #region Catalogue contents

        public IEnumerable<Page> Pages
        {
            // Deferred iteration: each enumeration walks the page list again and yields each
            // record's Dom page.
            get { foreach (PageRecord page in _pages) yield return page.DomPage; }
        }

        public IEnumerable<Zallara.GalsaRen.Dom.Layouts.Layout> Layouts
        {
            get { foreach (BookFiles.LayoutRecord layout in _layouts) yield return layout.DomLayout; }
        }

        public IEnumerable<Zallara.GalsaRen.Dom.Filtering.OptionDefinition> OptionDefinitions
        {
            get
            {
                // Definitions whose Definition is null are skipped rather than yielded.
                foreach (Annotations.OptionDefinitionRecord definition in _optionDefinitions)
                    if (definition.Definition != null)
                        yield return definition.Definition;
            }
        }

        public IEnumerable<Zallara.GalsaRen.Dom.Filtering.Filter> Filters
        {
            get
            {
                // Catalogue filters come first, then those of the deriving assembly when the book
                // is dynamic derived.
                foreach (OptionValue filter in _filters)
                    yield return filter.DomFilter;
                if (_dynamicBook != null)
                    foreach (Zallara.GalsaRen.Dom.Filtering.Filter filter in _dynamicBook.Filters)
                        yield return filter;
            }
        }

        public IEnumerable<SearchSet> SearchSets
        {
            get { foreach (EmbeddedData.SearchRecord searchSet in _searchSets) yield return searchSet.DomSearchSet; }
        }

        public IEnumerable<Field> Fields
        {
            get
            {
                // Book fields are the general strings of class BookField, followed by any fields
                // from the dynamic book.
                foreach (global::Book.DictionaryWriter bookField in _generalStrings.Filter(GeneralStringClassType.BookField, string.Empty, true))
                    yield return bookField.DomField;
                if (_dynamicBook != null)
                    foreach (Field dynamicField in _dynamicBook.Fields)
                        yield return dynamicField;
            }
        }

        public IEnumerable<Zallara.GalsaRen.Dom.Attributes.Attribute> Attributes
        {
            get
            {
                // Attributes are the general strings of class General, filtered with the opposite
                // flag from Fields, followed by dynamic-book attributes.
                foreach (global::Book.DictionaryWriter pair in _generalStrings.Filter(GeneralStringClassType.General, string.Empty, false))
                    yield return pair.DomAttribute;
                if (_dynamicBook != null)
                    foreach (Zallara.GalsaRen.Dom.Attributes.Attribute attribute in _dynamicBook.Attributes)
                        yield return attribute;
            }
        }

        #endregion

        #region IBookReader

        /// <summary>
        /// Codes come from _bookDetail and descriptions from _entry, so an alias reports its own
        /// identity.
        /// </summary>
        public string PublisherCode { get { return _bookDetail.PublisherCode; } }

        public string PublisherDescription { get { return _entry.PublisherDescription; } }

        public string BookCode { get { return _bookDetail.BookCode; } }

        public string BookDescription { get { return _entry.BookDescription; } }

        public TranslationCollection BookDescriptionTranslations { get { return _entry.BookDescriptionTranslations; } }

        public IEnumerable<string> CategoryCodes { get { return _entry.CategoryCodes; } }

        public string ReaderVersion { get { return _entry.ReaderVersion; } }

        public IEnumerable<BaseException> Errors { get { return _errors; } }

        #endregion

        #region ResourceBase

        public override IPersist DomObject
        {
            // Each call wraps this reader in a new Dom book rather than returning a stored one.
            get { return new Zallara.GalsaRen.Dom.Book(this); }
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
    }
}
