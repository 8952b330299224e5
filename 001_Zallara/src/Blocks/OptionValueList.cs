using System.Collections.Generic;
using System.IO;

namespace Blocks
{
    /// <summary>
    /// Option records, each exactly 10 bytes in the stream.
    /// </summary>
    internal class OptionValueList : List<Headers.OptionValue>
    {
        /// <summary>
        /// Turns the raw bytes of the contents file into managable records.
        /// </summary>
        /// <param name="r">The stream to read from</param>
        /// <param name="numRecords">The number of records to read</param>
        public void ReadItems(BinaryReader r, int numRecords)
        {
            // Presize to the record count; a negative count throws before reading.
            Capacity = numRecords;
            for (int i = numRecords; i > 0; i--)
                Add(new Headers.OptionValue(r));
        }

        /// <summary>
        /// Read  in all the heading records string content from the heap
        /// </summary>
        /// <param name="heap">The heap to read from</param>
        public void ResolveStrings(FieldListReaders.CatalogIndex heap)
        {
            // After this pass every option has Name and Value set and can build a filter.
            foreach (Headers.OptionValue r in this)
            {
                r.Resolve(heap);
            }
        }
    }
}
