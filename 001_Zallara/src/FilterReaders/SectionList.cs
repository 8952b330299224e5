using System.Collections.Generic;
using System.IO;

namespace FilterReaders
{
    /// <summary>
    /// A list of Contents File Zoom Records in the Xfool volume
    /// </summary>
    internal class SectionList : List<Book.Section>
    {
        /// <summary>
        /// Read in the records from stream
        /// </summary>
        /// <param name="r">The stream to read from</param>
        /// <param name="numRecords">The number of records to read</param>
        public void ReadItems(BinaryReader r, int numRecords)
        {
            // Presizing to the record count avoids regrowth while reading; a negative count throws
            // here, and zero leaves the list empty.
            Capacity = numRecords;

            // The counter only counts down, so records are still added in stream order, each
            // constructor reading the next one.
            for (int i = numRecords; i > 0; i--)
                Add(new Book.Section(r));
        }

        /// <summary>
        /// Read in all string content for these records from the heap.
        /// </summary>
        /// <param name="heap"></param>
        public void ResolveStrings(FieldListReaders.CatalogIndex heap)
        {
            // Call this only after ReadItems, since each record keeps heap offsets until resolved.
            foreach (Book.Section zoomRecord in this)
            {
                zoomRecord.Resolve(heap);
            }
        }
    }
}
