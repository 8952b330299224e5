using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Zallara.GalsaRen.Common.Collections;

namespace Zallara.GalsaRen.Provider.Persist
{
    /// <summary>
    /// Custom sorted & indexed Category collection
    /// </summary>
    public sealed class CategoryCollection : IPersistCategoryCollection
    {
        SortedDictionary<string, Category> m_categories;

        public CategoryCollection(SortedDictionary<string, Category> categories)
        {
            // The dictionary is kept by reference, so later changes made through the caller's
            // reference show up here.
            m_categories = categories;
        }

        internal Category this[string categoryCode]
        {
            get
            {
                Category retval;

                // An unknown code yields null rather than throwing; a null code still throws
                // ArgumentNullException from TryGetValue.
                if (! m_categories.TryGetValue(categoryCode, out retval))
                {
                    return null;
                }
                return retval;
            }
        }

        
        /// <summary>
        /// Returns true if the category code exists in the category collection
        /// </summary>
        /// <param name="categoryCode">Category code</param>
        /// <returns>True if it exists, false otherwise</returns>
        public bool Contains(string categoryCode)
        {
            return m_categories.ContainsKey(categoryCode);
        }

        /// <summary>
        /// This function returns an Enumerator that enumerates the collection, sorted by display language (without affecting the sorting within the category collection)
        /// </summary>
        /// <param name="languageCode">Must be a valid language code</param>
        /// <returns>Enumerator for the collection</returns>
        public IEnumerable<Category> GetSortedForLanguage(string languageCode)
        {
            // We need to sort based on the category description, but category code is the key for the list
            // So we insert all the values from the dictionary into a new temporary dictionary
            // and then enumerate the temporary dictionary on subsequent calls

            SortedDictionary<Category, object> sortedDictionary = new SortedDictionary<Category, object>(new LanguageComparer(languageCode));
            // This is an iterator method, so this snapshot is taken when enumeration starts, not
            // when GetSortedForLanguage is called, and it is rebuilt on every enumeration.
            foreach (Category c in m_categories.Values)
            {
                // The value is unused; the dictionary serves only as a sorted set of categories.
                sortedDictionary.Add(c, null);
            }

            // Yield return the result
            // The contract here: the IEnumerable will stay valid for multiple enumerations of the collection (and multiple threads), even if categories are removed / replaced etc
            // since we're not referencing the underlying collection inside the below code
            foreach (Category c in sortedDictionary.Keys)
            {
                yield return c;
            }
        }

        #region ICollection<IPersistCategory> Members

        /// <summary>
        /// The collection is read-only, so all mutators throw.
        /// </summary>
        public void Add(IPersistCategory item)
        {
            throw new NotSupportedException();
        }

        public void Clear()
        {
            throw new NotSupportedException();
        }

        public bool Contains(IPersistCategory item)
        {
            // Membership is by category code only, so a different instance with the same code
            // counts as contained.
            return m_categories.ContainsKey(item.CategoryCode);
        }

        public void CopyTo(IPersistCategory[] array, int arrayIndex)
        {
            List<IPersistCategory> l = new List<IPersistCategory>();
            foreach (Category c in m_categories.Values)
            {
                l.Add(c);
            }
            // Items are copied in key order; List.CopyTo throws if the array is too small from
            // arrayIndex.
            l.CopyTo(array,arrayIndex);
        }

        public int Count
        {
            get { return m_categories.Count; }
        }

        public bool IsReadOnly
        {
            get { return true; }
        }

        public bool Remove(IPersistCategory item)
        {
            throw new NotSupportedException();
        }

        #endregion

        #region IEnumerable<IPersistCategory> Members

        public IEnumerator<IPersistCategory> GetEnumerator()
        {
            return CollectionsHelper.Convert<Category, IPersistCategory>(m_categories.Values).GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return m_categories.Values.GetEnumerator();
        }

        #endregion

        class LanguageComparer : IComparer<Category>
        {
            string m_languageCode;

            public LanguageComparer(string languageCode)
            {
                m_languageCode = languageCode;
            }

            /// <summary>
            /// Descriptions are compared first, using the translation for m_languageCode if one
            /// exists and CategoryDescription otherwise; a null description sorts before any text.
            /// </summary>
            int IComparer<Category>.Compare(Category x, Category y)
            {
                string xString, yString;
                int descriptionComparison =
                    (string.Compare((x.CategoryDescriptionTranslations.TryGetValue(m_languageCode, out xString) ? xString : x.CategoryDescription),
                                   (y.CategoryDescriptionTranslations.TryGetValue(m_languageCode, out yString) ? yString : y.CategoryDescription),
                                   StringComparison.OrdinalIgnoreCase));

                if (descriptionComparison != 0)
                {
                    return descriptionComparison;
                }

                // The tie-break on code keeps two categories with equal descriptions from
                // comparing as equal, which would make SortedDictionary.Add throw for a duplicate
                // key.
                return (string.Compare(x.CategoryCode, y.CategoryCode, StringComparison.OrdinalIgnoreCase));
            }
        }

        #region IPersistCategoryCollection Members

        IPersistCategory IPersistCategoryCollection.this[string categoryCode]
        {
            get { return this[categoryCode]; }
        }

        IEnumerable<IPersistCategory> IPersistCategoryCollection.GetSortedForLanguage(string languageCode)
        {
            return CollectionsHelper.Convert<Category, IPersistCategory>(GetSortedForLanguage(languageCode));
        }

        #endregion
    }
}
