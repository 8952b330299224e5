using System.Collections.Generic;
using System.IO;
namespace Catalogue.Publishing
{
    /// <summary>
    /// A list of <see cref="ValueRecord">Xfool Terms Records</see>.
    /// </summary>
    internal class TopicList : List<ValueRecord>
    {
        /// <summary>
        /// Reads the given number of terms records from the given
        /// textstream
        /// </summary>
        /// <param name="r">The textstream to read from</param>
        /// <param name="numRecords">The number of records to read from the stream</param>
        /// <param name="recordLength">The length of the records to read from the stream.</param>
        public void ReadItems(BinaryReader r, int numRecords, int recordLength)
        {
            // Presize to the record count; a negative count throws before any read.
            Capacity = numRecords;

            // Each record reads exactly one slot of recordLength bytes, in stream order.
            for (int i = numRecords; i > 0; i--)
                Add(new ValueRecord(r, recordLength));
        }

        /// <summary>
        /// Read in all the terms strings for these records from the given heap.
        /// </summary>
        /// <param name="heap">The heap to read from</param>
        public void ResolveStrings(FieldListReaders.CatalogIndex heap)
        {
            // Must run before annotations are resolved, since they look up these topics.
            foreach (ValueRecord r in this)
            {
                r.Resolve(heap);
            }
        }
    }
}
