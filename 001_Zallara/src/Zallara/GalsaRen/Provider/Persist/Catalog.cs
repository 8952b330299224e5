/*
 * Arranges a publisher's books into a tree of categories and runs prepare, sync, expand and
 * compress passes over it. The constructor walks each book's CategoryCodes, creating Category
 * nodes level by level; Category derives from Catalog, so every node keeps its own books and
 * subcategories in case-insensitive sorted maps. Each public pass hands a step to the manager's
 * RunLogged, and the step recurses through the tree: a node's own books first, then each
 * subcategory, stopping early once the provider is cancelled or working offline.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using Zallara.GalsaRen.Api;
using Dom = Zallara.GalsaRen.Dom;
using Zallara.GalsaRen.ProviderApi;
using static Zallara.GalsaRen.Provider.Tracing;
using Zallara.GalsaRen.Common.Collections;

namespace Zallara.GalsaRen.Provider.Persist {
    /// <summary>
    /// Root catalog.
    /// </summary>
    public class Catalog : IPersistCatalog {
        /// <summary>
        /// Created on the first read of Books and reused afterwards.
        /// </summary>
        private CategoryBookCollection llBooks;
        private CategoryCollection llCategories;
        /// <summary>
        /// Books placed directly at this node, sorted by code ignoring case.
        /// </summary>
        private SortedDictionary<string, Book> books = new SortedDictionary<string, Book>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Child categories by code; deeper levels live inside each Category.
        /// </summary>
        private SortedDictionary<string, Category> categories = new SortedDictionary<string, Category>(StringComparer.OrdinalIgnoreCase);
        private Publisher publisher;

        /// <summary>
        /// Builds the root node; two books with the same code, ignoring case, at one node would
        /// make books.Add throw.
        /// </summary>
        internal Catalog(IPersistBookCollection books, Publisher publisher) {
            this.publisher = publisher;
            foreach (Book book in books) {
                AddBook(0, book, publisher);
            }
        }

        /// <summary>
        /// Empty node, filled later by its parent's AddBook.
        /// </summary>
        internal Catalog(Publisher publisher) {
            this.publisher = publisher;
        }

        /// <summary>
        /// Books in catalog.
        /// </summary>
        public CategoryBookCollection Books {
            // Copies the book codes present at the first access.
            get {
                if (this.llBooks == null)
                    this.llBooks = new CategoryBookCollection(publisher, this.books.Keys);
                return this.llBooks;
            }
        }

        /// <summary>
        /// Categories in catalog.
        /// </summary>
        public CategoryCollection Categories {
            get {
                if (this.llCategories == null)
                    this.llCategories = new CategoryCollection(this.categories);
                return this.llCategories;
            }
        }

        /// <summary>
        /// Process catalog: prepare books and categories.
        /// </summary>
        /// <returns>true if prepared successfully.</returns>
        public bool Prepare() {
            // Returns whatever RunLogged reports for the step.
            return publisher.Library.Manager.RunLogged("Preparing", new Manager.TaskStep(PrepareStep));
        }

        /// <summary>
        /// Syncronize catalog: content, books and categories.
        /// </summary>
        /// <returns>true if synchronized successfully.</returns>
        public bool Sync() {
            // The summary is written whether or not the sync succeeded.
            bool isValid = publisher.Library.Manager.RunLogged("Synchronizing", new Manager.TaskStep(this.SyncStep));
            publisher.Library.Manager.WriteSyncSummary();
            return isValid;
        }

        /// <summary>
        /// Removes depth-first: each subcategory runs this same method, saving the book list
        /// itself, before this node's own books are removed and the list is saved again.
        /// </summary>
        public void Remove() {
            foreach (Category category in this.categories.Values) {
                category.Remove();
            }
            this.categories.Clear();
            foreach (Book book in this.books.Values) {
                book.Remove();
            }
            this.books.Clear();
            this.publisher.SaveBookList();
        }

        /// <summary>
        /// Descends one category level per call. For CategoryCodes ["Pumps", "Valves"], level 0
        /// finds or creates Pumps here, Pumps handles level 1 and creates Valves, and at level 2
        /// the count is reached so Valves stores the book. A book with no codes lands on the root.
        /// </summary>
        private void AddBook(int level, Book book, Publisher publisher) {
            if (level >= book.CategoryCodes.Count) {
                books.Add(book.BookCode, book);
            } else {
                string categoryCode = book.CategoryCodes[level];
                Category category;
                if (!this.categories.TryGetValue(categoryCode, out category)) {
                    category = new Category(categoryCode, publisher);
                    this.categories.Add(categoryCode, category);
                }
                category.AddBook(level + 1, book, publisher);
            }
        }

        internal bool PrepareAllBooks() {
            bool isValid = true;

            // process books
            foreach (Book book in this.books.Values) {
                if (publisher.Provider.Cancelled || publisher.Provider.WorkOffline)
                    break;
                // &= evaluates both sides, so later books are still prepared after one fails.
                isValid &= book.PrepareBook();
            }

            // process categories
            foreach (Category category in this.categories.Values) {
                if (publisher.Provider.Cancelled || publisher.Provider.WorkOffline)
                    break;
                isValid &= category.PrepareAllBooks();
            }

            // A cancel or offline switch during the pass makes the result false even if every step
            // that ran succeeded.
            return isValid && !publisher.Provider.Cancelled && !publisher.Provider.WorkOffline;
        }

        internal bool SyncAllBooks() {
            bool isValid = true;

            // process books
            foreach (Book book in this.books.Values) {
                if (publisher.Provider.Cancelled || publisher.Provider.WorkOffline)
                    break;
                isValid &= book.SyncBook();
            }

            // process categories
            foreach (Category category in this.categories.Values) {
                if (publisher.Provider.Cancelled || publisher.Provider.WorkOffline)
                    break;
                isValid &= category.SyncAllBooks();
            }

            return isValid && !publisher.Provider.Cancelled && !publisher.Provider.WorkOffline;
        }

        /// <summary>
        /// Expands the specified Publisher
        /// </summary>
        public bool Expand()
        {
            return this.publisher.Library.Manager.RunLogged("Expanding", new Manager.TaskStep(ExpandStep));
        }

        /// <summary>
        /// When called through Expand, fileProvider is publisher.Provider, so both loops check the
        /// same flags.
        /// </summary>
        internal bool ExpandAllBooks(FileProvider fileProvider, ReportingLevel reportingLevel) {
            bool isValid = true;

            // expand books
            foreach (Book book in this.books.Values) {
                if (fileProvider.Cancelled || fileProvider.WorkOffline)
                    break;
                isValid &= book.QueueExpandTask(fileProvider, reportingLevel, true);
            }

            // expand categories
            foreach (Category category in this.categories.Values) {
                if (publisher.Provider.Cancelled || this.publisher.Provider.WorkOffline)
                    break;
                isValid &= category.ExpandAllBooks(fileProvider, reportingLevel);
            }

            return isValid && !fileProvider.Cancelled && !fileProvider.WorkOffline;
        }

        /// <summary>
        /// Compresses the specified Publisher
        /// </summary>
        public bool Compress()
        {
            return publisher.Library.Manager.RunLogged("Compressing", new Manager.TaskStep(this.CompressStep));
        }

        /// <summary>
        /// Same order and stop rules as ExpandAllBooks.
        /// </summary>
        internal bool CompressAllBooks(FileProvider fileProvider, ReportingLevel reportingLevel)
        {
            bool isValid = true;

            // compress books
            foreach (Book book in this.books.Values)
            {
                if (fileProvider.Cancelled || fileProvider.WorkOffline)
                    break;
                isValid &= book.QueueCompressTask(fileProvider, reportingLevel);
            }

            // compress categories
            foreach (Category category in this.categories.Values)
            {
                if (fileProvider.Cancelled || fileProvider.WorkOffline)
                    break;
                isValid &= category.CompressAllBooks(fileProvider, reportingLevel);
            }

            return isValid && !fileProvider.Cancelled && !fileProvider.WorkOffline;
        }

        #region IPersistCatalog Members

        IPersistBookCollection IPersistCatalog.Books {
            get { return Books; }
        }

        IPersistCategoryCollection IPersistCatalog.Categories {
            get { return Categories; }
        }

        #endregion

        private bool PrepareStep() {
            return this.PrepareAllBooks();
        }

        /// <summary>
        /// Books are synced only after the content sync succeeds, and the book list and publisher
        /// listing are written only when both succeed.
        /// </summary>
        private bool SyncStep() {
            bool isValid = publisher.SyncContent(true);
            if (isValid)
                isValid = this.SyncAllBooks();
            if (isValid) {
                publisher.SaveBookList();
                publisher.Library.WritePublisherListing();
            }
            return isValid;
        }

        private bool ExpandStep() {
            return this.ExpandAllBooks(publisher.Provider, publisher.Library.Manager.ReportingLevel);
        }

        private bool CompressStep() {
            return this.CompressAllBooks(publisher.Provider, publisher.Library.Manager.ReportingLevel);
        }
    }
}
