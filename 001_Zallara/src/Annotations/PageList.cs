/*
 * Holds the page records of one block in stream order and exposes the first page's page number,
 * title and extra-field count as the block's values. ReadPages must run before ResolveAll, which
 * turns each page's string indexes into text; the string properties give null if read before that.
 * EntryRecord.ResolveReferences reads NumberOfExtraFields to learn how many field records each
 * entry owns.
 */
using System.Collections.Generic;
using System.IO;
using App.Installer;
using FieldListReaders;

namespace Annotations
{
    class PageList : List<PageInfoRecord>
    {
        #region Methods

        /// <summary>
        /// Reads the specified number of pages.
        /// </summary>
        /// <param name="content"></param>
        public void ReadPages(BinaryReader content, int entryCount, int version)
        {
            Capacity = entryCount;
            // Counting down only makes the loop run entryCount times; pages are still appended in
            // the order they are read.
            for (int i = entryCount; i > 0; --i)
            {
                Add(new PageInfoRecord(content, version));
            }
        }
        
        public void ResolveAll(CatalogIndex strings)
        {
            foreach (PageInfoRecord page in this)
            {
                page.Resolve(strings);
            }
        }

        /// <summary>
        /// An empty list gives an empty string instead of throwing, and pages after the first are
        /// never consulted.
        /// </summary>
        public string PageNumber
        {
            get
            {
                if (Count == 0)
                {
                    return string.Empty;
                }
                else
                {
                    return this[0].pageNumber;
                }
            }
        }

        public string PageTitle
        {
            get
            {
                if (Count == 0)
                {
                    return string.Empty;
                }
                else
                {
                    return this[0].pageTitle;

                }
            }
        }

        public int NumberOfExtraFields
        {
            get
            {
                if (Count == 0)
                {
                    return 0;
                }
                else
                {
                    return this[0].extraFieldCount;
                }
            }
        }

        #endregion
    }
}
