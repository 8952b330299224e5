/*
 * A read-only view over a fixed set of book codes, such as one catalog node's books, that fetches
 * the Book objects from publisher.Books only when they are asked for. The codes are copied at
 * construction. Contains and Count look only at that copy, while the indexer, enumerator and
 * sorted listing resolve each code through the publisher's collection.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Zallara.GalsaRen.Api;
using Zallara.GalsaRen.ProviderApi;
using Zallara.GalsaRen.Common.Collections;

namespace Zallara.GalsaRen.Provider.Persist {
    /// <summary>
    /// Collection of books in a specific category.
    /// </summary>
    public class CategoryBookCollection : IPersistBookCollection {
        private Dictionary<string, object> bookCodes;
        private Publisher publisher;

        public CategoryBookCollection(Publisher publisher, ICollection<string> bookCodes) {
            this.publisher = publisher;
            // Case-insensitive like the other book maps; codes that differ only by case would make
            // Add throw.
            this.bookCodes = new Dictionary<string, object>(bookCodes.Count, StringComparer.OrdinalIgnoreCase);
            CollectionsHelper.ForEach(bookCodes, delegate(string b) { this.bookCodes.Add(b, null); });
        }

        #region ICollection<IPersistBook> Members

        public void Add(IPersistBook item) {
            throw new NotSupportedException();
        }

        public void Clear() {
            throw new NotSupportedException();
        }

        public bool Contains(IPersistBook item) {
            return this.bookCodes.ContainsKey(item.BookCode);
        }

        /// <summary>
        /// Fills the array in the dictionary's key order, unlike enumeration, which sorts the
        /// codes.
        /// </summary>
        public void CopyTo(IPersistBook[] array, int arrayIndex) {
            List<IPersistBook> l = new List<IPersistBook>();
            foreach (string s in this.bookCodes.Keys) {
                l.Add(this[s]);
            }
            l.CopyTo(array, arrayIndex);
        }

        public int Count {
            get { return this.bookCodes.Count; }
        }

        public bool IsReadOnly {
            get { return true; }
        }

        public bool Remove(IPersistBook item) {
            throw new NotSupportedException();
        }

        #endregion

        #region IEnumerable<IPersistBook> Members

        /// <summary>
        /// Reuses BookCollection's enumerator over a sorted snapshot of these codes, resolving each
        /// through publisher.Books.
        /// </summary>
        public IEnumerator<IPersistBook> GetEnumerator() {
            return new BookCollection.BookCodeEnumerator(this.publisher.Books, this.bookCodes);
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator() {
            return new BookCollection.BookCodeEnumerator(this.publisher.Books, this.bookCodes);
        }

        #endregion

        #region IPersistBookCollection Members

        /// <summary>
        /// Null for codes outside this set, even when the publisher knows them.
        /// </summary>
        public IPersistBook this[string bookCode] {
            get {
                IPersistBook b = null;
                if (this.bookCodes.ContainsKey(bookCode))
                    b = this.publisher.Books[bookCode];
                return b;
            }
        }

        public bool Contains(string bookCode) {
            return this.bookCodes.ContainsKey(bookCode);
        }

        /// <summary>
        /// Same ordering as BookCollection's sorted listing; the sort runs on the first MoveNext
        /// and takes no lock.
        /// </summary>
        public IEnumerable<IPersistBook> GetSortedForLanguage(string languageCode) {
            SortedDictionary<Book, object> bl = new SortedDictionary<Book, object>(new BookCollection.BookLanguageComparer(languageCode));
            foreach (string book in this.bookCodes.Keys)
                bl.Add(this.publisher.Books[book], null);

            foreach (Book book in bl.Keys)
                yield return book;
        }
        #endregion
    }
}
