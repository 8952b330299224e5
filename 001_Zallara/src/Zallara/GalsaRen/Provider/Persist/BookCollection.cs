/*
 * Builds the set of book codes known to one publisher and hands out Book objects for them on
 * demand. The constructor merges two sources: the publisher's book list, read through
 * publisher.ReadBookList, and, for local libraries, the subfolders of publisher.Location that
 * contain a book.def file. It then builds a FileCache over those folders, which IsValid depends
 * on. bookCodes holds every known code with a null value until the indexer first creates that
 * Book, and bookRecords holds the list entry for codes that came from the list. Enumeration,
 * CopyTo and the sorted listing resolve books through the indexer, and access to both maps is
 * guarded by locking bookCodes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

using FileAccessChecks;
using Zallara.GalsaRen.Api;
using Zallara.GalsaRen.Common.Collections;
using Zallara.GalsaRen.Content;
using Zallara.GalsaRen.Content.File;
using Zallara.GalsaRen.Dom;
using Zallara.GalsaRen.ProviderApi;
using static Zallara.GalsaRen.Provider.Tracing;

using Dom = Zallara.GalsaRen.Dom;

namespace Zallara.GalsaRen.Provider.Persist {
    /// <summary>
    /// Collection of books.
    /// </summary>
    public sealed class BookCollection : IPersistBookCollection {
        /// <summary>
        /// Supplies the location, library and catalog reset used here, and is passed into every
        /// Book this collection creates.
        /// </summary>
        private Publisher publisher;
        /// <summary>
        /// The key set is the collection's content; a null value means that Book has not been
        /// created yet.
        /// </summary>
        private Dictionary<string, Book> bookCodes = new Dictionary<string, Book>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// List entries keyed by code; books found only as folders have no entry here.
        /// </summary>
        private Dictionary<string, BookEntry> bookRecords = new Dictionary<string, BookEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Every subfolder of the publisher location, filled only when the local folders were
        /// scanned and null otherwise; the values are unused placeholders.
        /// </summary>
        private Dictionary<string, object> dependencyDirectories;
        /// <summary>
        /// Created at the end of the constructor; IsValid reports false while it is still null.
        /// </summary>
        private FileCache dependencyCache;

        /// <summary>
        /// Full load: the folders are scanned only if the library is local, and the book list is
        /// always read.
        /// </summary>
        internal BookCollection(Publisher publisher) : this(publisher, false) {}

        /// <summary>
        /// With localOnly true, the folder scan runs whatever the library type and the book list is
        /// skipped, so only folders holding book.def become books.
        /// </summary>
        internal BookCollection(Publisher publisher, bool localOnly) {
            this.publisher = publisher;

            // With no manager the collection is treated as not syncing.
            bool syncing = publisher.Library.Manager != null && publisher.Library.Manager.Syncing;

            // Holds the caught failure so it can be traced after the try block; the collection
            // keeps whatever codes were added before it.
            Exception ex = null;
            try {
                // always load local books
                Dictionary<string, object> directories = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

                // first prepare list of all folders at the location of the publisher

                if (localOnly || publisher.Library.IsLocal) {
                    // let's prepare a set of dependency directories
                    dependencyDirectories = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

                    // Each folder goes into two sets: directories is trimmed as list entries claim
                    // folders, while dependencyDirectories keeps all of them for the cache.
                    string[] bookDirectories = SafeIO.GetDirectories(publisher.Location);

                    CollectionsHelper.ForEach(bookDirectories, delegate(string directory) {
                        directories[directory] = null;
                        this.dependencyDirectories[directory] = null;
                });
                }

                // Read the "Books" file from the library (defines books and categories) - if not local

                if (!localOnly) {
                    // A null result skips the list, leaving only folder-based books.
                    Csv bookFile = publisher.ReadBookList(publisher.Library.IsRemote);

                    if (bookFile != null) {
                        // A record is used only when its name is non-empty, made solely of word
                        // characters and hyphens (so "pump-02" passes and "pump.02" does not), and
                        // not already seen ignoring case. It is then kept if the library is
                        // remote, or if not syncing and the resolved library type is Simple, or if
                        // a folder of that name turned up in the scan.
                        while (bookFile.More) {
                            // Check for valid book
                            if (!String.IsNullOrEmpty(bookFile.Record.Name) &&
                                !Regex.IsMatch(bookFile.Record.Name, @"[^\w-]") && // must only contain valid chars
                                !bookCodes.ContainsKey(bookFile.Record.Name)) {
                                // include in the collection if:
                                // 1. It's a remote library (non-cached) or
                                // 2. We're not syncing and it's not a simple library or
                                // 3. it's local (i.e. not missing from the xml folder above)
                                if (publisher.Library.IsRemote
                                        || (!syncing
                                                && publisher.Library.ResolvedLibraryType == LibraryType.Simple
                                                || directories.ContainsKey(Path.Combine(publisher.Location, bookFile.Record.Name)))) {
                                    // Claiming the folder keeps the loop below from adding it a
                                    // second time; removing a folder that was never scanned does
                                    // nothing.
                                    directories.Remove(Path.Combine(publisher.Location, bookFile.Record.Name));
                                    // Null placeholder; the Book itself is created later by the
                                    // indexer.
                                    this.bookCodes.Add(bookFile.Record.Name, null);
                                    this.bookRecords.Add(bookFile.Record.Name, new BookEntry(bookFile.Record));
                                }
                            }
                            // Advances for every record, rejected ones included, so the loop
                            // reaches the end of the list.
                            bookFile.Next();
                        }
                    }
                }

                // There may also be books that are not defined in the "Books" file.

                foreach (string directory in directories.Keys) {
                    // The last path segment is the book code, e.g. a folder "<location>/pumps"
                    // gives "pumps".
                    string name = Path.GetFileName(directory);
                    // Folders named in the book list were already removed above, so this admits
                    // only unlisted folders that contain book.def; they get no BookEntry.
                    if (!bookCodes.ContainsKey(name) &&
                        SafeIO.FileExists(Path.Combine(directory, "book.def"))) {
                        bookCodes.Add(name, null);
                    }
                }

                // Runs even when no folders were scanned, so IsValid always has a cache to ask
                // once construction gets this far.
                BuildDependencyCache();
            }
            catch (Zallara.GalsaRen.Exceptions.IOException e) { ex = e; }
            catch (ArgumentException e) { ex = e; }
            // Only these two exception types are caught; they are traced at error level when
            // enabled and not rethrown, so a failed scan still leaves a usable, possibly empty
            // collection. Any other exception leaves the constructor.
            if (ex != null && TraceSwitch.TraceError) {
                Common.Tracing.TraceCall(System.Diagnostics.TraceLevel.Error, ex.Message);
            }
        }

        /// <summary>
        /// False when construction failed before the cache was built; otherwise whatever the
        /// cache's ValidateDirectory check returns.
        /// </summary>
        internal bool IsValid {
            get { return dependencyCache != null && dependencyCache.ValidateDirectory(String.Empty); }
        }

        /// <summary>
        /// Roots the scanned folder set at the publisher location; when no scan ran, the cache gets
        /// a null root map.
        /// </summary>
        private void BuildDependencyCache() {
            Dictionary<string, IDictionary<string, object>> folderRoot;
            if (dependencyDirectories != null) {
                folderRoot = new Dictionary<string, IDictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
                folderRoot.Add(publisher.Location, dependencyDirectories);
            }
            else {
                folderRoot = null;
            }
            this.dependencyCache = new FileCache(folderRoot, null);
        }

        /// <summary>
        /// Null when the folders were not scanned.
        /// </summary>
        internal IDictionary<string,object> DependencyDirectories {
            get { return this.dependencyDirectories; }
        }

        /// <summary>
        /// Returns null for an unknown code. A known code's Book is created on first use, and again
        /// whenever the stored one reports itself invalid, receiving its list entry or null for
        /// folder-only books; the new Book replaces the old one in bookCodes.
        /// </summary>
        internal Book this[string bookCode] {
            get {
                lock (bookCodes) {
                    Book book;
                    if (bookCodes.TryGetValue(bookCode, out book)) {
                        if (book == null || !book.IsValid) {
                            // (re)read from volume if not yet read or invalid
                            BookEntry bookRecord;
                            bookRecords.TryGetValue(bookCode, out bookRecord);
                            book = new Book(publisher, bookCode, bookRecord);
                            bookCodes[bookCode] = book;
                        }
                        return book;
                    }
                    return null;
                }
            }
        }

        /// <summary>
        /// Drops the code from both maps under the same lock, then resets the publisher's catalog;
        /// an unknown code is simply not found.
        /// </summary>
        internal void RemoveBook(string bookCode) {
            lock (bookCodes) {
                bookCodes.Remove(bookCode);
                bookRecords.Remove(bookCode);
                this.publisher.ResetCatalog();
            }
        }

        /// <summary>
        /// As an iterator, this sorts under the lock only on the first MoveNext, then yields from
        /// the finished sorted copy without holding the lock.
        /// </summary>
        internal IEnumerable<Book> EnumerateSortedBooks(string languageCode) {
            SortedDictionary<Book, object> bookList = new SortedDictionary<Book, object>(new BookLanguageComparer(languageCode));

            lock (bookCodes) {
                // Looping over a copy of the keys keeps the loop apart from the indexer's writes
                // into bookCodes; the indexer takes the same lock again, which a Monitor allows on
                // the same thread.
                foreach (string bookCode in new List<string>(this.bookCodes.Keys))
                    bookList.Add(this[bookCode], null);
            }

            foreach (Book book in bookList.Keys)
                yield return book;
        }
        #region ICollection<Book> Members

        /// <summary>
        /// The collection is read-only: codes come only from the constructor and leave only through
        /// RemoveBook.
        /// </summary>
        public void Add(IPersistBook item) {
            throw new NotSupportedException();
        }

        public void Clear() {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Matches by code alone, ignoring case.
        /// </summary>
        public bool Contains(IPersistBook item) {
            bool contains;
            lock (bookCodes) {
                contains = bookCodes.ContainsKey(item.BookCode);
            }
            return contains;
        }

        /// <summary>
        /// Goes through the enumerator, so every book is loaded and the array receives them in code
        /// order.
        /// </summary>
        public void CopyTo(IPersistBook[] array, int arrayIndex) {
            List<IPersistBook> l = new List<IPersistBook>();
            foreach (IPersistBook item in this) {
                l.Add(item);
            }
            l.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Counts codes, including books not created yet.
        /// </summary>
        public int Count {
            get {
                int count;
                lock (bookCodes) {
                    count = bookCodes.Count;
                }
                return count;
            }
        }

        public bool IsReadOnly {
            get { return true; }
        }

        public bool Remove(IPersistBook item) {
            throw new NotSupportedException();
        }

        #endregion

        #region IEnumerable<Book> Members

        /// <summary>
        /// The enumerator sorts a snapshot of the codes taken now; books are created only as
        /// Current is read, and later changes to the collection don't alter the codes it walks.
        /// </summary>
        public IEnumerator<IPersistBook> GetEnumerator() {
            lock (bookCodes) {
                return new BookCodeEnumerator(this, bookCodes);
            }
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            lock (bookCodes) {
                return new BookCodeEnumerator(this, bookCodes);
            }
        }

        #endregion

        #region IPersistBookCollection Members

        IPersistBook IPersistBookCollection.this[string bookCode] {
            get { return this[bookCode]; }
        }

        public bool Contains(string bookCode) {
            bool contains;
            lock (bookCodes) {
                contains = bookCodes.ContainsKey(bookCode);
            }
            return contains;
        }

        IEnumerable<IPersistBook> IPersistBookCollection.GetSortedForLanguage(string languageCode) {
            return CollectionsHelper.Convert<Book, IPersistBook>(EnumerateSortedBooks(languageCode));
        }

        #endregion

        /// <summary>
        /// Walks a sorted copy of book codes and resolves each one through books only when Current
        /// is read, so a code removed after the snapshot yields whatever the collection's indexer
        /// returns for it, which is null for BookCollection.
        /// </summary>
        internal class BookCodeEnumerator : IEnumerator<IPersistBook> {
            private IPersistBookCollection books;
            private IEnumerator<string> codes;

            internal BookCodeEnumerator(IPersistBookCollection books, IDictionary<string, object> bookCodes) {
                this.books = books;
                // crashing bug - sorting Dictionary<string, object> - can't keep Book objects in the Collection as criteria may change !
                this.codes = new SortedDictionary<string,object>(bookCodes, StringComparer.OrdinalIgnoreCase).Keys.GetEnumerator(); 
            }
            /// <summary>
            /// Same as the constructor above for a Book-valued map; only the keys are used.
            /// </summary>
            internal BookCodeEnumerator(IPersistBookCollection books, IDictionary<string, Book> bookCodes) {
                this.books = books;
                // crashing bug - sorting Dictionary<string, object> - can't keep Book objects in the Collection as criteria may change !
                this.codes = new SortedDictionary<string,Book>(bookCodes, StringComparer.OrdinalIgnoreCase).Keys.GetEnumerator(); 
            }
            #region IEnumerator<Book> Members

            IPersistBook IEnumerator<IPersistBook>.Current {
                get { return books[codes.Current]; }
            }

            #endregion

            #region IEnumerator Members

            /// <summary>
            /// The non-generic Current delegates to the generic one, so both resolve the book the
            /// same way.
            /// </summary>
            public object Current {
                get { return ((IEnumerator<IPersistBook>)this).Current; }
            }

            public bool MoveNext() {
                return codes.MoveNext();
            }

            public void Reset() {
                codes.Reset();
            }

            #endregion

            #region IDisposable Members

            /// <summary>
            /// Releases the code enumerator once; later calls skip the release.
            /// </summary>
            public void Dispose() {
                if (codes != null) {
                    codes.Dispose();
                    codes = null;
                }
                GC.SuppressFinalize(this);
            }

            #endregion
        }

        /// <summary>
        /// Orders books by their description in one language, ignoring a single leading '|' and
        /// letter case, then by book code. For example "|Pumps" and "pumps" compare equal, so the
        /// codes decide; a null description sorts before any text.
        /// </summary>
        internal class BookLanguageComparer : IComparer<Book> {
            private string languageCode;
            public BookLanguageComparer(string languageCode) { this.languageCode = languageCode; }

            #region IComparer<Book> Members

            int IComparer<Book>.Compare(Book book1, Book book2) {
                string b1 = book1.BookDescriptionTranslations[languageCode];
                string b2 = book2.BookDescriptionTranslations[languageCode];
                int compare = String.Compare(!String.IsNullOrEmpty(b1) && b1[0] == '|' ? b1.Substring(1) : b1,
                                             !String.IsNullOrEmpty(b2) && b2[0] == '|' ? b2.Substring(1) : b2,
                                                StringComparison.OrdinalIgnoreCase);
                if (compare != 0)
                    return compare;

                return String.Compare(book1.BookCode, book2.BookCode, StringComparison.OrdinalIgnoreCase);
            }

            #endregion
        }
        internal class BookEntry {
            public string Title;
            public string Category;
            public Zallara.GalsaRen.Dom.TranslationCollection translations;

            /// <summary>
            /// Field 0 is the title, field 1 the category, and field 3 the translations. For
            /// example, "en=Pumps, de=Pumpen" gives en→"Pumps" and de→"Pumpen". Parts without
            /// exactly one '=' are dropped, and the first entry for a language wins.
            /// </summary>
            public BookEntry(CsvRecord bookRecord) {
                this.Title = bookRecord.Field(0);
                this.Category = bookRecord.Field(1);
                this.translations = new TranslationCollection(this.Title);
                // Field 2 is not read here.
                string[] fieldParts = bookRecord.Field(3).Split(',');
                foreach (string f in fieldParts)
                {
                    string[] translation = f.Split('=');
                    if (translation.Length == 2)
                    {
                        // Both sides are trimmed, so " de = Pumpen" after a comma still gives
                        // de→"Pumpen".
                        string languageCode = translation[0].Trim();
                        if (!this.translations.Contains(languageCode))
                            this.translations[languageCode] = translation[1].Trim();
                    }
                }
            }
        }
    }
}
