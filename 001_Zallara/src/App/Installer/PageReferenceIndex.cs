using System;
using System.Collections.Generic;
using System.IO;
using Zallara.GalsaRen.Exceptions;

namespace App.Installer
{
    /// <summary>
    /// A lookup from page reference to file index
    /// </summary>
    internal class PageReferenceIndex : List<PageRecord>
    {
        /// <summary>
        /// Read in the records from stream
        /// </summary>
        /// <param name="r">The stream to read from</param>
        /// <param name="numRecords">The number of records to read</param>
        /// <param name="recordLength">The length of the records in the stream</param>
        public void ReadItems(BinaryReader r, int numRecords, int recordLength)
        {
            // Presize to the record count; a negative count throws and zero reads nothing.
            Capacity = numRecords;
            // Count is the number of records added so far, so each record gets its own zero-based
            // position, 0, 1, 2 and so on.
            for (int i = numRecords; i > 0; i--)
                Add(new PageRecord(r, recordLength, Count));
        }

        /// <summary>
        /// Resolve the records against the given lookups, build the lookup by
        /// page reference and append any exceptions through the given
        /// exceptions list.
        /// </summary>
        /// <param name="strings">The heap for the page references.</param>
        /// <param name="locationStrings">The heap for the location strings.</param>
        /// <param name="pageLocks">The text records of the volume.</param>
        /// <param name="optionPositions">The page context.</param>
        /// <param name="searches">The search records.</param>
        /// <param name="exceptions">The list to add exceptions to</param>
        public void ResolveReferences(FieldListReaders.CatalogIndex strings, FieldListReaders.CatalogIndex locationStrings, Catalogue.Publishing.TextRecordList pageLocks,
            Book.PageContext optionPositions, EmbeddedData.SearchList searches,
            List<BaseException> exceptions)
        {
            // Every record is resolved, even a duplicate, but only the first one with a given
            // reference goes into the map.
            foreach (PageRecord page in this)
            {
                page.Resolve(strings, locationStrings, pageLocks, 
                    optionPositions, searches);
                // Keys compare ordinal and ignore case, so "P1" and "p1" count as duplicates; a
                // later duplicate is reported, not thrown.
                if (!_map.ContainsKey(page.Reference))
                    _map.Add(page.Reference, page);
                else
                    exceptions.Add(new BookReadException(Localization.InstallerStrings.Exception_BookReader_DuplicatePageReference, new object[] { page.Reference }));
            }
        }

        /// <summary>
        /// Case-insensitive ordinal keys, so lookups ignore case but not culture.
        /// </summary>
        private Dictionary<string, PageRecord> _map = new Dictionary<string, PageRecord>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Get the page index for the given reference
        /// </summary>
        /// <param name="reference">The reference to find the index for</param>
        /// <returns>The page index or -1</returns>
        public int GetPageIndex(string reference)
        {
            // try to get it from the xfool map
            PageRecord tocRecord;
            // A reference that is not in the map, including one never resolved, gives -1 rather
            // than throwing.
            if (!_map.TryGetValue(reference, out tocRecord))
                // give up and go home.
                return -1;

            return tocRecord.PageIndex;
        }

        /// <summary>
        /// Get the file path for the given page.
        /// </summary>
        /// <param name="reference">The reference to the page</param>
        /// <returns>The file path to the document for the page.</returns>
        public string GetLocation(string reference)
        {
            // try to get it from the xfool map
            PageRecord tocRecord;
            // A missing reference gives an empty string rather than null or an exception.
            if (!_map.TryGetValue(reference, out tocRecord))
                // give up and go home.
                return string.Empty;

            return tocRecord.Location;
        }
    }
}
