using System.Collections.Generic;
using System.IO;

namespace EmbeddedData
{
    /// <summary>
    /// Search records, read in stream order and resolved afterwards.
    /// </summary>
    internal class SearchList : List<FieldListReaders.OptionRecord>
    {
        /// <summary>
        /// Turns the raw bytes of the contents file into managable records.
        /// </summary>
        /// <param name="r">The stream to read from</param>
        /// <param name="numRecords">The number of records to read</param>
        public void ReadItems(BinaryReader r, int numRecords)
        {
            // Presize to the record count; a negative count throws and zero gives an empty list.
            Capacity = numRecords;
            for (int i = numRecords; i > 0; i--)
                Add(new FieldListReaders.OptionRecord(r));
        }

        /// <summary>
        /// Read  in all the heading records string content from the heap
        /// </summary>
        /// <param name="heap">The heap to read from</param>
        public void ResolveStrings(FieldListReaders.CatalogIndex heap)
        {
            // The heap must be loaded before this runs, because records hold only string offsets
            // until now.
            foreach (FieldListReaders.OptionRecord r in this)
            {
                r.Resolve(heap);
            }
        }
    }
}
