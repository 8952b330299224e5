/*
 * Loads one page of a book from its binary ".bli" metadata file and exposes the page's strings,
 * zones, pictures, entries, options, fields and data object to the DOM. The constructor copies
 * book-level data from the BookHandle, then calls CreatePageDependency, which opens the file and
 * reads the header. It then reads the blocks, using a fixed layout for version 1 and a typed block
 * stream otherwise. Finally PagePreLoad cross-links the record lists against the list-string
 * catalog. After construction the properties only read these resolved lists, and the cache key and
 * dependency are fixed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Zallara.GalsaRen.Common;
using Zallara.GalsaRen.Common.Collections;
using Zallara.GalsaRen.Dom;
using Zallara.GalsaRen.Dom.Filtering;
using Zallara.GalsaRen.Dom.Reader;
using Zallara.GalsaRen.Dom.EmbeddedObjects;
using Zallara.GalsaRen.Exceptions;
using Zallara.GalsaRen.Provider.Content.File;
using Localization;
using FileAccessChecks;
using Blocks;
using Archive;
using EmbeddedData;
using Annotations;
using AttributeReaders;
using FilterReaders;
using App.Installer;
using Book;

namespace FieldListReaders
{
    internal class BookPage : ResourceBase, IPageReader, IPageDetailReader, IDomReader
    {
        #region Interior Types
        /// <summary>
        /// Codes read as Int16 at the start of each version 2 block; a code not listed here makes
        /// V2Header skip that block's data.
        /// </summary>
        private enum BlockType : int
        {
            GeneralStrings = 1,
            ListStrings = 101,
            Zones = 102,
            Pictures = 103,
            Options = 104,
            ListEntries = 105,
            ExtraFieldDatas = 106,
            ListInfos = 107,
            Points = 108,
            EmbeddedFiles = 109,
            DataObjects = 110,
        }
        #endregion

        #region Contained Data
        /// <summary>
        /// Physical path of the page file, set in CreatePageDependency before the header is read;
        /// it feeds the cache dependency and Location.
        /// </summary>
        private string _locationFile;
        private string _pageFilePath;
        private string _sPublisher;
        private string _sBookCode;
        private string _sReference;
        private CatalogIndex _fileLocaleListRows;
        private AttributeReaders.RecordList _entryFields;
        private NameMapList _graphicAliases;
        private List<string> _locks;
        private BookHandle _reader;
        private string _pageKey;
        private CacheExpiryDependency _pageDep;
        /// <summary>
        /// Filled by ReadHeader; VersionNumber picks the V1 or V2 layout and TimeStamp becomes
        /// PublishedDate.
        /// </summary>
        private BookHeader _RootInfo = new BookHeader();
        private EmbeddedData.RecordList _fileLocaleStringRows = new EmbeddedData.RecordList();
        private Annotations.RecordList _fileLocaleOption = new Annotations.RecordList();
        private PointList _fileLocalePointRows = new PointList();
        private ZoneList _fileLocaleZoneRows = new ZoneList();
        private IndexedEntryList _fileLocaleExtraField = new IndexedEntryList();
        private PageList _fileLocalePageInfoRows = new PageList();
        private EmbeddedObjectList _fileLocaleEmbeddedFile = new EmbeddedObjectList();
        private GtiEntryList _fileLocaleDataObject = new GtiEntryList();
        private PictureList _fileLocalePictureRows = new PictureList();
        private EntryRecordList _fileLocaleEntryRows = new EntryRecordList();
        #endregion

        public BookPage(BookHandle bookReader, Zallara.GalsaRen.Provider.Persist.Book bookDetail, string pageReference)
        {
            _reader = bookReader;
            _sPublisher = bookReader.PublisherCode;
            _sBookCode = bookReader.BookCode;
            _sReference = pageReference;
            _entryFields = bookReader.EntryFields;
            _graphicAliases = bookReader.GraphicAliases;
            // Copies the lock texts for this page's index into a private list, so SecurityLocks
            // returns that list.
            _locks = new List<string>(bookReader.PageLocks.GetTextsForPage(bookReader.GetPageIndex(pageReference)));
            // Must be created before CreatePageDependency runs, because both header readers write
            // list strings into it.
            _fileLocaleListRows = new CatalogIndex(bookDetail.Encoding);
            // Comes after every assignment above, since it reads _reader, _sReference and
            // _sPublisher and fills all record lists from the file.
            _pageDep = CreatePageDependency(bookDetail);
            _pageKey = GetPersistIdentity(_sPublisher, _sBookCode, _sReference);
        }

        #region Private Initialisation
        private CacheExpiryDependency CreatePageDependency(Zallara.GalsaRen.Provider.Persist.Book book)
        {
            // The page file sits at the page's meta content path with ".bli" appended.
            _pageFilePath = _reader.GetMetaContentPath(_sReference) + ".bli";

            using(Stream fileStream = book.OpenFile(_pageFilePath))
            {
                // A null stream from OpenFile means the page has no file; the exception carries
                // the reference in upper case.
                if(fileStream == null)
                    throw new 
                        PageNotFoundException(
                            _sPublisher, 
                            _sBookCode, 
                            _sReference,
                            Translator.TranslateProperty("Exception_Provider_PageNotFound",
                            InstallerStrings.Exception_Provider_PageNotFound),
                            _sReference.ToUpperInvariant());

                _locationFile = book.GetPhysicalPath(_pageFilePath);
                ReadPageFile(new BinaryReader(fileStream), book);
            }

            // The entry never expires by time (DateTime.MaxValue). It is tied to the book's cache
            // key and to the physical page file.
            return new CacheExpiryDependency(_reader.CacheKey, DateTime.MaxValue, new string[] { _locationFile });
        }

        private void ReadPageFile(BinaryReader reader, Zallara.GalsaRen.Provider.Persist.Book book)
        {
            // The header comes from the raw stream first, because its version decides whether a
            // compressed payload follows.
            ReadHeader(reader);
            // newReader is null for version 1 files or when the payload header reports 0. In that
            // case the blocks are read from the original reader, and the using statement accepts
            // the null.
            using(BinaryReader newReader = OpenCompressedScreen(reader))
            {
                if(_RootInfo.VersionNumber == 1)
                    V1Header(newReader ?? reader);
                else
                    V2Header(newReader ?? reader);

                // Runs only after every block is read, because resolution links rows across all
                // lists.
                PagePreLoad(book);
            }
        }

        /// <summary>
        /// The order of these calls matters: later calls take lists that earlier ones resolved.
        /// Options are resolved before zones, pictures and entries use them. Embedded files are
        /// read before data objects load from them, and zones are resolved before pictures receive
        /// them.
        /// </summary>
        private void PagePreLoad(Zallara.GalsaRen.Provider.Persist.Book book)
        {
            _fileLocaleListRows.SetEncoding(book.Encoding);
            _fileLocaleStringRows.ResolveStrings(_fileLocaleListRows);
            _fileLocaleOption.Resolve(_fileLocaleListRows);
            _fileLocalePageInfoRows.ResolveAll(_fileLocaleListRows);
            _fileLocaleEmbeddedFile.ReadAll(_fileLocaleListRows);
            _fileLocaleDataObject.LoadGtiEntries(_fileLocaleEmbeddedFile);
            _fileLocaleZoneRows.ResolveZones(_fileLocaleListRows, _fileLocalePointRows, _fileLocaleOption);
            _fileLocalePictureRows.ResolveAll(
                _fileLocaleListRows,
                _fileLocaleOption,
                _fileLocaleStringRows,
                _fileLocaleZoneRows,
                _graphicAliases,
                Path.GetFileNameWithoutExtension(_pageFilePath)
                );
            _fileLocaleEntryRows.ResolveAll(
                _fileLocaleListRows,
                _fileLocaleOption,
                _fileLocalePageInfoRows,
                _fileLocaleExtraField,
                _entryFields
                );
        }

        private void ReadHeader(BinaryReader reader)
        {
            _RootInfo.ReadHeader(reader, _locationFile);
        }

        /// <summary>
        /// Opens a payload reader only for versions other than 1 and only when the payload header
        /// read returns a nonzero value; otherwise it returns null.
        /// </summary>
        private BinaryReader OpenCompressedScreen(BinaryReader reader)
        {
            BinaryReader newReader = null;
            if(_RootInfo.VersionNumber != 1)
            {
                using(BookPayload payload = new BookPayload())
                {
                    if(payload.ReadHeader(reader) != 0)
                        newReader = payload.OpenReader(reader);
                }
            }
            return newReader;
        }

        /// <summary>
        /// Version 1 layout has five UInt16 counts followed by the blocks in this exact order: list
        /// strings, one page info row, zones, pictures, entries, then options. Pictures use a row
        /// size of 2.
        /// </summary>
        private void V1Header(BinaryReader reader)
        {
            int iStringInfoCount = reader.ReadUInt16();
            int iZoneInfoCount = reader.ReadUInt16();
            int iPicInfoCount = reader.ReadUInt16();
            int iEntryCount = reader.ReadUInt16();
            int iOptionCount = reader.ReadUInt16();

            _fileLocaleListRows.ReadBlock(reader, iStringInfoCount, 1, true);
            _fileLocalePageInfoRows.ReadPages(reader, 1, 1);
            _fileLocaleZoneRows.ReadZones(reader, iZoneInfoCount, 1);
            _fileLocalePictureRows.ReadPictures(reader, iPicInfoCount, 2, 1);
            _fileLocaleEntryRows.ReadEntries(reader, iEntryCount, 1);
            _fileLocaleOption.ReadRecords(reader, iOptionCount, 1);
        }

        /// <summary>
        /// Version 2 data is a sequence of blocks, each with an 8-byte header: Int16 type, UInt16
        /// row size and Int32 row count, followed by that block's rows. Reading continues until the
        /// stream ends. Zones, options, entries and page infos are read with a fixed 4 rather than
        /// the block's row size.
        /// </summary>
        private void V2Header(BinaryReader reader)
        {
            // Reads until all the data in the record is loaded.
            while(reader.BaseStream.Position < reader.BaseStream.Length )
            {
                // Read Type, Number of Rows and Size of Each Row
                BlockType type = (BlockType) reader.ReadInt16();
                int iSizeInfo = reader.ReadUInt16();
                int iCount = reader.ReadInt32();

                // Depending on the type
                switch (type)
                {
                        // Strings
                    case BlockType.GeneralStrings:
                        _fileLocaleStringRows.ReadRecords(reader, iCount, iSizeInfo);
                        break;
                    case BlockType.ListStrings:
                        _fileLocaleListRows.ReadBlock(reader, iCount, iSizeInfo, true);
                        break;
                    case BlockType.Zones:
                        _fileLocaleZoneRows.ReadZones(reader, iCount, 4);
                        break;
                    case BlockType.Pictures:
                        _fileLocalePictureRows.ReadPictures(reader, iCount, iSizeInfo, 4);
                        break;
                    case BlockType.Options:
                        _fileLocaleOption.ReadRecords(reader, iCount, 4);
                        break;
                    case BlockType.ListEntries:
                        _fileLocaleEntryRows.ReadEntries(reader, iCount, 4);
                        break;
                    case BlockType.ExtraFieldDatas:
                        _fileLocaleExtraField.Load(reader, iCount);
                        break;
                    case BlockType.ListInfos:
                        _fileLocalePageInfoRows.ReadPages(reader, iCount, 4);
                        break;
                    case BlockType.Points:
                        _fileLocalePointRows.ReadPoints(reader, iCount);
                        break;
                    case BlockType.EmbeddedFiles:
                        _fileLocaleEmbeddedFile.Load(reader, iCount, iSizeInfo);
                        break;
                    case BlockType.DataObjects:
                        _fileLocaleDataObject.LoadEntries(reader, iCount);
                        break;
                    default :
                        // Move on
                        reader.BaseStream.Seek(iCount * iSizeInfo, SeekOrigin.Current);
                        break;
                }
            }
        }

        # endregion

        #region Acccessor
        /// <summary>
        /// The section name is passed both as given and as mapped by the embedded file list's
        /// GetCName.
        /// </summary>
        public BookResource CreateSection(string name)
        {
            return new BookResource(_reader, _sReference, name, _fileLocaleEmbeddedFile.GetCName(name));
        }

        #endregion

        #region IPageReader Members

        /// <summary>
        /// Each read builds a new Page wrapper over this reader.
        /// </summary>
        public override IPersist DomObject
        {
            get
            {
                return new Page(this);
            }
        }

        #region ICacheable Members

        public override CacheExpiryDependency CacheDependency
        {
            get { return _pageDep; }
        }

        #endregion

        #region IPersist Members

        public override string CacheKey
        {
            get { return _pageKey; }
        }

        #endregion

        /// <summary>
        /// Static so the key can be built from the three codes alone; the constructor uses it to
        /// set _pageKey.
        /// </summary>
        public static string GetPersistIdentity(string publisher, string book, string reference)
        {
            return PersistIdentity.Page(publisher, book, reference).ToString();
        }

        public string Reference
        {
            get { return _sReference;  }
        }

        public string ExplicitNumber
        {
            get 
            { 
                // Comes from the page info rows read from the file.
                return _fileLocalePageInfoRows.PageNumber; 
            }
        }

        public string Title
        {
            get
            {
                return _fileLocalePageInfoRows.PageTitle;
            }
        }

        public string GroupId
        {
            get
            {
                // Pages read here always report an empty group id.
                return String.Empty;
            }
        }

        public string Location
        {
            // Gives the physical file name without directory or extension.
            get { return Path.GetFileNameWithoutExtension(_locationFile); }
        }

        public IEnumerable<Option> Options
        { 
            get
            {
                // Returns the options attached at list level with index 0.
                return _fileLocaleOption.OptionsFor(OptionReader.ReferenceKind.List, 0);
            } 
        }

        public IEnumerable<string> SecurityLocks
        {
            get { return _locks; }
        }

        public IEnumerable<Picture> Pictures
        {
            get
            {
                // Yields lazily, so each enumeration walks the current picture rows again.
                foreach (PictureRecord picture in _fileLocalePictureRows)
                    yield return picture.DomPicture;
            }
        }

        public IEnumerable<Entry> Entries
        {
            get
            {
                foreach (EntryRecord entry in _fileLocaleEntryRows)
                    yield return entry.DomEntry;
            }
        }

        public IEnumerable<Field> Fields
        {
            get
            {
                // Only general strings of the ListField class become fields, filtered with an
                // empty key.
                foreach (DictionaryWriter listField in _fileLocaleStringRows.Filter(GeneralStringClassType.ListField, string.Empty, true))
                    yield return listField.DomField;
            }
        }

        public DataObject DataObject
        {
            get
            {
                // Returns null when the page has no data object; if several were loaded, only the
                // first is exposed.
                if (_fileLocaleDataObject.Count == 0)
                    return null;

                return _fileLocaleDataObject[0].DomDataObject;
            }
        }

        IEnumerable<Zallara.GalsaRen.Dom.Attributes.Attribute> IPageDetailReader.Attributes
        {
            get
            {
                // General strings of the General class become page attributes; the third filter
                // argument differs from the one Fields uses.
                foreach (DictionaryWriter pair in _fileLocaleStringRows.Filter(GeneralStringClassType.General, string.Empty, false))
                    yield return pair.DomAttribute;
            }
        }

        public IEnumerable<BaseException> Errors
        {
            get
            {
                // Always empty, because any load failure throws from the constructor instead.
                return CollectionsHelper.ZeroElementEnumerable<BaseException>();
            }
        }

        public DateTime PublishedDate
        {
            get 
            { 
                // Uses the timestamp read from the page file header.
                return _RootInfo.TimeStamp; 
            }
        }

        #endregion
    }
}
