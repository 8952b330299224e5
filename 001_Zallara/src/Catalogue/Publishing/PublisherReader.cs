/*
 * Reads one publisher's books from the libraries known to a CachedLibraryReader and exposes them
 * as DOM objects. The constructor takes the code and descriptions from a lighter reader. It then
 * merges the category translations of every matching Publisher record and builds a cache
 * dependency from their files and earliest expiry. Books load lazily: LoadBooks fills _bookCache
 * once from every matching publisher, while FindBookEntry resolves one code and, on a miss, probes
 * each available library's folders. Both paths share _bookCache as their cache and lock, and both
 * add the directories they read to the shared _cacheDependency.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections;
using Zallara.GalsaRen.Dom;
using Zallara.GalsaRen.Dom.Reader;
using Zallara.GalsaRen.Content;
using Zallara.GalsaRen.Exceptions;
using Zallara.GalsaRen.Provider.Persist;
using AttributeReaders;
using Blocks;
using FileAccessChecks;
using Publisher = Zallara.GalsaRen.Provider.Persist.Publisher;

namespace Catalogue.Publishing
{
  // Inside the namespace, so the alias is not hidden by the global namespace Book.
  using Book = Zallara.GalsaRen.Provider.Persist.Book;
  using Library = Zallara.GalsaRen.Provider.Persist.Library;

  internal class PublisherReader : ResourceBase, IPublisherDetailReader, IPublisherReader

{

    #region Data fields

    private string _publisherCode;
    private string _publisherDescription;

    private TranslationCollection _publisherDescriptionTranslations;
    private bool _booksLoaded;

    private CachedLibraryReader _libraryReader;

    private string _cacheKey;
    private CacheExpiryDependency _cacheDependency;

    /// <summary>
    /// Case-insensitive keys, so category codes that differ only in case merge into one entry.
    /// </summary>
    private Dictionary<string, TranslationCollection> _bookCategoryTranslations = new Dictionary<string, TranslationCollection>(
    StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Also the lock object for every load and lookup, so LoadBooks and FindBookEntry never change
    /// it at the same time.
    /// </summary>
    private Dictionary<string, BookEntry> _bookCache = new Dictionary<string, BookEntry>(StringComparer.OrdinalIgnoreCase);

    #endregion

    #region Constructors

    /// <summary>
    /// Provided by internal libraryReader object.
    ///  (i.e. called from the CachedLibraryReader object)
    /// </summary>
    /// <param name="libraryReader"></param>
    /// <param name="publisherDetails"></param>
    /// <param name="lightPublisherReader"></param>
    public PublisherReader(CachedLibraryReader libraryReader, IList<Publisher> publisherDetails, CachedLibraryReader.PublisherReader lightPublisherReader)
    {
      _libraryReader = libraryReader;
      _publisherCode = lightPublisherReader.PublisherCode;
      _publisherDescription = lightPublisherReader.PublisherDescription;
      _publisherDescriptionTranslations = lightPublisherReader.PublisherDescriptionTranslations;

      // CreateCacheDependency reads _libraryReader.CacheKey and fills _bookCategoryTranslations,
      // so it must run after _libraryReader is assigned.
      _cacheDependency = CreateCacheDependency(publisherDetails);
      _cacheKey = GetPublisherIdentity(_publisherCode);
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// The expiry starts at DateTime.MaxValue and falls to the earliest qualifying publisher
    /// expiry; with expiries T1 &lt; T2 the result is T1, and if every publisher is
    /// single-discipline direct or desktop it stays at MaxValue.
    /// </summary>
    private CacheExpiryDependency CreateCacheDependency(IList<Publisher> publisherDetails)
    {
      DateTime cacheExpiry = DateTime.MaxValue;
      List<string> dependOnFiles = new List<string>();

      // Merge Translations
      TranslationCollection existing;

      foreach (Publisher publisher in publisherDetails)
      {

        foreach (KeyValuePair<string, TranslationCollection> kvp in publisher.BookCategoryTranslations)
        {
          // The first record with a key adds a new collection built from its translations; later
          // records with the same key merge into that stored collection.
          if (_bookCategoryTranslations.TryGetValue(kvp.Key, out existing))
          {
            existing.Merge(kvp.Value);
          }
          else
          {
            existing = new TranslationCollection(kvp.Value);
            _bookCategoryTranslations.Add(kvp.Key, existing);
          }
        }

        // Files the library depends on (if not multi-dd or desktop)
        if ((publisher.Library.ResolvedLibraryType != LibraryType.MultipleDisciplineDirect)
          && (publisher.Library.ResolvedLibraryType != LibraryType.Desktop))
        {
          dependOnFiles.AddRange(publisher.DependencyFiles);
        }

        // Expiry is skipped for single-discipline direct and desktop libraries, so those never
        // shorten the cache lifetime.
        if ((publisher.Library.ResolvedLibraryType != LibraryType.SingleDisciplineDirect)
          && (publisher.Library.ResolvedLibraryType != LibraryType.Desktop)
          && (publisher.CacheExpiry < cacheExpiry))
        {
          cacheExpiry = publisher.CacheExpiry;
        }
      }

      return new CacheExpiryDependency(_libraryReader.CacheKey, cacheExpiry, dependOnFiles.ToArray());
    }

    #region Book handling Methods

    /// <summary>
    /// This method returns all of the books in the library for the publisher...
    /// book by book.  The first time this method is called all of the books 
    /// for the library are put into the _bookCache.  This cache is then returned
    /// whenever this method is called at a later stage.
    /// </summary>
    private ICollection<BookEntry> LoadBooks()
    {
      // Double-checked flag: the unlocked test skips the lock once loading is done, and the locked
      // test stops two threads from loading twice.
      if (!_booksLoaded)
      {
        lock (_bookCache)
        {
          if (!_booksLoaded)
          {
            Dictionary<string, IDictionary<string, object>> directoryDependenciesToAdd
              = new Dictionary<string, IDictionary<string, object>>(
              StringComparer.OrdinalIgnoreCase);

            foreach (Publisher publisher in _libraryReader.FindPublishers(_publisherCode))
            {
              BookCollection books = publisher.Books;

              foreach (Book detail in books)
              {
                // On duplicate codes the first publisher returned wins, and entries already added
                // by FindBookEntry are kept.
                if (!_bookCache.ContainsKey(detail.BookCode))
                {
                  _bookCache.Add(detail.BookCode, new BookEntry(detail));
                }
              }

              // Each publisher location adds its directory dependencies once, and never for
              // multi-discipline direct or desktop libraries.
              if ((publisher.Library.ResolvedLibraryType != LibraryType.MultipleDisciplineDirect)
                && (publisher.Library.ResolvedLibraryType != LibraryType.Desktop)
                && !directoryDependenciesToAdd.ContainsKey(publisher.Location))
              {
                directoryDependenciesToAdd.Add(publisher.Location, books.DependencyDirectories);
              }

              // Publishers read at load time can shorten the expiry set in the constructor, never
              // lengthen it.
              if (publisher.CacheExpiry < _cacheDependency.ExpiryTime)
              {
                _cacheDependency.ExpiryTime = publisher.CacheExpiry;
              }
            }

            // Dependencies are added before the flag is set, so no caller sees loading as done
            // without them.
            _cacheDependency.AddDirectories(directoryDependenciesToAdd, null);
            _booksLoaded = true;
          }
        }
      }
      // A copy taken under the lock, so a book opened meanwhile does not change the collection
      // while it is enumerated.
      lock (_bookCache)
      {
        return new List<BookEntry>(_bookCache.Values);
      }
    }

    /// <summary>
    /// Returns null when no library holds the book; misses are not cached, so each later call for
    /// that code probes the folders again.
    /// </summary>
    private BookEntry FindBookEntry(string bookCode)
    {
      BookEntry loader;
      bool found;
      // The lookup takes the lock too, as another thread may be adding.
      lock (_bookCache)
      {
        found = _bookCache.TryGetValue(bookCode, out loader);
      }
      if (!found)
      {
        lock (_bookCache)
        {
          // Checked again under the lock, as another thread may have added the entry between the
          // two locks.
          if (!_bookCache.TryGetValue(bookCode, out loader))
          {
            Dictionary<string, IDictionary<string, object>> directoryDependenciesToAdd
              = new Dictionary<string, IDictionary<string, object>>(
              StringComparer.OrdinalIgnoreCase);
            Book discoveredBook = null;
            foreach (Library library in _libraryReader.Manager.Libraries.AvailableLibraries)
            {
              string publisherDir = Path.Combine(library.ResolvedLocation, _publisherCode);
              string bookDir = Path.Combine(publisherDir, bookCode);
              // Only libraries that have a folder for this publisher are searched.
              if (SafeIO.DirectoryExists(publisherDir))
              {
                // The publisher folder is recorded as a dependency even when this library lacks
                // the book, so a book added there later can be noticed.
                if ((library.ResolvedLibraryType != LibraryType.MultipleDisciplineDirect)
                  && (library.ResolvedLibraryType != LibraryType.Desktop))
                {
                  var bookDependencies = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                  bookDependencies[bookDir] = null;

                  directoryDependenciesToAdd[publisherDir] = bookDependencies;
                }

                // A book already known to the library's publisher record is preferred; otherwise a
                // folder that passes BookHandle.IsBookDirectory is turned into a new Book.
                Publisher publisher = library.Publishers[_publisherCode];
                Book discovered = publisher == null ? null : publisher.Books[bookCode];
                if (discovered != null)
                {
                  discoveredBook = discovered;
                  break;
                }

                if (BookHandle.IsBookDirectory(bookDir))
                {
                  discoveredBook = new Book(_publisherCode, bookCode, bookDir, _libraryReader.Manager.Provider);
                  break;
                }
              }
            }
            // Dependencies are added only when a book was found, and then with every folder probed
            // on the way.
            if (discoveredBook != null)
            {
              loader = new BookEntry(discoveredBook);
              _bookCache[bookCode] = loader;
              _cacheDependency.AddDirectories(directoryDependenciesToAdd, null);
            }
          }
        }
      }

      return loader;
    }

    #endregion

    #endregion

    #region Public Methods & properties

    #region IPublisherReader

    public CachedLibraryReader LibraryReader
    {
      get { return _libraryReader; }
    }

    public Publisher PublisherDetail
    {
      get
      {
        // Returns the first matching publisher record.
        return _libraryReader.FindPublishers(_publisherCode)[0];
      }
    }

    /// <summary>
    /// Returns null for a null or empty code or for a book no library holds.
    /// </summary>
    public BookHandle OpenBook(string bookCode)
    {
      BookHandle ret = null;
      if (!string.IsNullOrEmpty(bookCode))
      {
        BookEntry loader = FindBookEntry(bookCode);
        if (loader != null)
        {
          // The library root is two levels above the book location, matching the
          // root/publisher/book layout FindBookEntry probes: "root/PUB/BK" gives "root/PUB", then
          // "root".
          ret = new BookHandle(this, _libraryReader.GetBook(Path.GetDirectoryName(Path.GetDirectoryName(loader.Location)),
            _publisherCode, bookCode), loader);
        }
      }
      return ret;
    }

    #endregion

      #region IPersistObjectReader

      public override IPersist DomObject
      {
        // Each read builds a new DOM publisher around this reader.
        get { return new Zallara.GalsaRen.Dom.Publisher(this); }
      }

      public override CacheExpiryDependency CacheDependency
      {
        get { return _cacheDependency; }
      }

      public override string CacheKey
      {
        get { return _cacheKey; }
      }

      /// <summary>
      /// Static, so a cache key can be computed from a code without a reader instance.
      /// </summary>
      public static string GetPublisherIdentity(string publisherCode)
      {
        return PersistIdentity.Publisher(publisherCode).ToString();
      }

      #endregion

    #region IDomReader


    #region IPublisherDetailReader

      public string PublisherCode
      {
        get { return _publisherCode; }
      }

      public string PublisherDescription
      {
        get { return _publisherDescription; }
      }

      public TranslationCollection PublisherDescriptionTranslations
      {
        get { return _publisherDescriptionTranslations; }
      }

    #endregion

      #region IDomReader

      public IEnumerable<BaseException> Errors
      {
        get { return Zallara.GalsaRen.Common.Collections.CollectionsHelper.ZeroElementEnumerable<BaseException>(); }
      }

      #endregion

    #region IPublisherReader

    /// <summary>
    /// An iterator, so LoadBooks runs at the first MoveNext and the loop walks a snapshot list;
    /// each book yields a fresh DOM object.
    /// </summary>
    public IEnumerable<Zallara.GalsaRen.Dom.Book> Books
    {
      get
      {
        foreach (BookEntry loader in LoadBooks())
        {
          yield return loader.DomBook;
        }
      }
    }

    public IDictionary<string, TranslationCollection> BookCategoryTranslations
    {
      get { return _bookCategoryTranslations; }
    }

    #endregion

    #endregion

    #endregion

    /// <summary>
    /// Holds the values read from a Book when the entry is built and serves them as an IBookReader.
    /// </summary>
    public class BookEntry : IBookReader
      {
        #region Data fields

        private string _location;
        private string _publisherCode;
        private string _publisherDescription;
        private string _bookCode;
        private string _bookDescription;
        private TranslationCollection _bookDescriptionTranslations;
        private IList<string> _categoryCodes;

        private string _readerVersion;

        #endregion

        #region Constructors

        public BookEntry(Book book)
        {
          _location = book.Location;
          _publisherCode = book.PublisherCode;
          _publisherDescription = book.PublisherDescription;
          _bookCode = book.BookCode;
          _bookDescription = book.BookDescription;
          _bookDescriptionTranslations = book.BookDescriptionTranslations;
          _categoryCodes = book.CategoryCodes;

          // The viewer version comes from the book's provider at construction time.
          _readerVersion = book.Provider.ViewerVersion;
        }

        #endregion

        #region Public Methods & properties

        public Zallara.GalsaRen.Dom.Book DomBook
        {
          get { return new Zallara.GalsaRen.Dom.Book(this); }
        }

        public string Location
        {
          get { return _location; }
        }

        #region IPublisherDetailReader
        public string PublisherCode
        {
          get { return _publisherCode; }
        }

        public string PublisherDescription
        {
          get { return _publisherDescription; }
        }
        #endregion

        #region IBookDetailReader

        public string BookCode
        {
          get { return _bookCode; }
        }

        public string BookDescription
        {
          get { return _bookDescription; }
        }

        public TranslationCollection BookDescriptionTranslations
        {
          get { return _bookDescriptionTranslations; }
        }

        public IEnumerable<string> CategoryCodes
        {
          get { return _categoryCodes; }
        }
        #endregion

        #region IDomReader

        public string ReaderVersion
        {
          get { return _readerVersion; }
        }

        public IEnumerable<BaseException> Errors
        {
          get { return Zallara.GalsaRen.Common.Collections.CollectionsHelper.ZeroElementEnumerable<BaseException>(); }
        }
        #endregion

        #endregion

      }
  }
}
