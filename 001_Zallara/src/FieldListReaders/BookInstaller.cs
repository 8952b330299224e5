using System;
using System.Collections.Generic;
using BookFiles;
using Localization;
using Zallara.GalsaRen;
using Zallara.GalsaRen.Common;
using Zallara.GalsaRen.Dom;
using Zallara.GalsaRen.Exceptions;
using Zallara.GalsaRen.Provider;
using Zallara.GalsaRen.Provider.Persist;

namespace FieldListReaders
{
    using Book = Zallara.GalsaRen.Provider.Persist.Book;
    using Library = Zallara.GalsaRen.Provider.Persist.Library;
    using Publisher = Zallara.GalsaRen.Provider.Persist.Publisher;

    /// <summary>
    /// An installer for downloading books, which are needed by an application.
    /// </summary>
    internal class BookInstaller : InstallerBase
    {
        /// <summary>
        /// Decided once in the constructor from the library type, so callers cannot turn a full
        /// download on for every library type.
        /// </summary>
        private bool m_fullDownload;

        /// <summary>
        /// Creates a new BookInstaller object.
        /// </summary>
        /// <param name="provider">The provider associated with this install operation.</param>
        /// <param name="destinationLibrary">The destinationLibrary that the installation will be applied to</param>
        /// <param name="sourceBooks">The books that need to be found and installed.</param>
        /// <param name="fullDownload">Specifies whether to download all revisions.</param>
        public BookInstaller(FileProvider provider, Library destinationLibrary,
                IList<Book> sourceBooks, bool fullDownload)
            : base(provider, destinationLibrary, sourceBooks)
        {
            // Mobile libraries do a full download only on request, ReadOnlyClient and Mini
            // libraries always do, and every other type never does.
            if ((destinationLibrary.ResolvedLibraryType == LibraryType.Mobile && fullDownload == true) ||
                destinationLibrary.ResolvedLibraryType == LibraryType.ReadOnlyClient ||
                destinationLibrary.ResolvedLibraryType == LibraryType.Mini)
            {
                this.m_fullDownload = true;
            }
        }

        #region InstallerBase overriden methods

        /// <summary>
        /// Publisher level files are always updated by downloading man.def and, for a full download, any additional files.
        /// </summary>
        protected override void SyncPublisher(Publisher pub, Publisher editablePub)
        {
            // AbsoluteUri throws for a relative Uri, so the publisher's SyncUri must be absolute.
            Uri uri = pub.SyncUri;
            this.BeginUnit(pub.PublisherCode, pub.PublisherDescription, string.Empty, string.Empty, 
                uri.AbsoluteUri, editablePub.Location, false);

            // Each pass reruns the whole publisher sync, man.def included; it repeats only while
            // ShouldRetry asks for a retry after an IOException.
            while (true)
            {
                try
                {
                    this.InitStageProgress(this.m_fullDownload ? pub.AdditionalFiles.Count + 1 : 1);
                    // man.def is fetched for every library type; the additional files follow only
                    // in full-download mode.
                    editablePub.CheckPublisherFile(uri, "man.def");
                    this.NextStageProgress();

                    // IF EBMB, then download all the additionalfiles as well.
                    if (this.m_fullDownload)
                    {
                        foreach (string addnFile in pub.AdditionalFiles)
                        {
                            editablePub.CheckPublisherFile(uri, addnFile);
                            this.NextStageProgress();
                        }

                        // Set only after every additional file has been checked, so an IOException
                        // part way through leaves the previous time in place.
                        editablePub.LastVerifiedTime = DateTime.UtcNow;
                    }
                }
                catch (IOException ioex)
                {
                    if (this.ShouldRetry(ioex))
                    {
                        continue;
                    }
                }

                break;
            }
        }

        /// <summary>
        /// Book level files are updated by downloading the book.def, book.cat and CGM files, based
        /// on the book revision and book type. (EBMB/EBKS).
        /// </summary>
        protected override void SyncBook(Book book, Book editableBook)
        {
            Uri uri = book.SyncUri;
            this.BeginUnit(book.Publisher.PublisherCode, book.Publisher.PublisherDescription, 
                book.BookCode, book.BookDescription, uri.AbsoluteUri, editableBook.Location, false);

            // '102' is for 101 revisions + 1 cat file. 
            this.InitStageProgress(102);
            // book.def is the only file fetched outside full-download mode.
            editableBook.DownloadBookFile(uri, "book.def", false, this.OnBookDefDownload);
            this.NextStageProgress();

            // If we are running in EBMB mode then we should download the CATALOG.cat and also all the .cgm files
            // for missing revisions too.
            if (this.m_fullDownload)
            {
                // First download the catalog.cat
                editableBook.DownloadBookFile(uri, "book.cat", false,
                    this.OnCatalogCatDownload);

                // Now use the book to go through all the EditToken's in the catalog.cat and try to download each of the
                // CGM file.
                editableBook.SyncBookFiles(uri, true, 
                    Translator.TranslateProperty("Description_BooksInstaller_Downloading", InstallerStrings.Description_BooksInstaller_Downloading),
                    this.OnRevisionDownload);
            }

            this.NextStageProgress();
        }

        /// <summary>
        /// All three download callbacks come here, so retry handling is the same for book.def,
        /// book.cat and revision files.
        /// </summary>
        private void validateProgressEvent(LibraryProgressEventArgs eventArgs)
        {
            if (eventArgs.Exception != null)
            {
                eventArgs.Retry = this.ShouldRetry(eventArgs.Exception);
            }
            else
            {
                // Basically doing: eventArgs.Retry = base.ShouldRetry(eventArgs.ProgressPercentage),
                // except that we need to weight it correctly to the total progress we are reporting 
                // before resending the event. The total progress is 102, for the 101 revisions and
                // the 1 catalog.cat.
                eventArgs.Retry = this.ShouldRetry(eventArgs.ProgressPercentage * 100 / 102);
            }
        }

        #endregion

        #region Static Methods

        /// <summary>
        /// Retrieve a list of the requested books based on the input.
        /// </summary>
        /// <param name="destinationLibrary">Destination Libary</param>
        /// <param name="books">List of key-value pairs where the Key is the PublisherCode and the Value is the BookCode</param>
        public static IList<Book> BuildBooks(Library destinationLibrary, IList<KeyValuePair<string, string>> books)
        {
            // A null list gives an empty result, never null.
            List<Book> retValue = new List<Book>();

            // Duplicate pairs are not merged, so each one yields its own Book.
            if (books != null)
            {
                // Dictionary of all Publishers used in this list
                IDictionary<String, Publisher> publishers = new Dictionary<String, Publisher>(StringComparer.OrdinalIgnoreCase);

                // Go through all books and use this information to build our unique list of publishers and add our original book codes to this same item.
                Publisher pub;
                // Publisher codes are matched ignoring case, so "ab" and "AB" share one Publisher
                // instance.
                foreach (KeyValuePair<String, String> bookCode in books)
                {
                    // Pairs with a null publisher or book code are skipped silently.
                    if (bookCode.Key != null && bookCode.Value != null)
                    {
                        // Find the publisher for this item
                        if (!publishers.TryGetValue(bookCode.Key, out pub))
                        {
                            pub = new Publisher(destinationLibrary, bookCode.Key, null);
                            publishers[pub.PublisherCode] = pub;
                        }

                        // Add the original book code to this publisher
                        retValue.Add(new Book(pub, bookCode.Value, (BookCollection.BookEntry)null));
                    }
                }
            }

            return retValue;
        }

        #endregion

        #region Event Handlers/Callbacks

        private void OnBookDefDownload(object pendingSyncUnit, LibraryProgressEventArgs e)
        {
            this.validateProgressEvent(e);
        }

        private void OnCatalogCatDownload(object pendingSyncUnit, LibraryProgressEventArgs e)
        {
            this.validateProgressEvent(e);
        }

        private void OnRevisionDownload(object pendingSyncUnit, LibraryProgressEventArgs e)
        {
            this.validateProgressEvent(e);
        }

        #endregion
    }
}
