using System.Collections.Generic;
using System.IO;

namespace Blocks
{
    /// <summary>
    /// A list of <see cref="BookFiles.LayoutRecord">Xfool heading records</see> in the contents
    /// file.
    /// </summary>
    internal class BlockList : List<BookFiles.LayoutRecord>
    {
        /// <summary>
        /// Turns the raw bytes of the contents file into managable records.
        /// </summary>
        /// <param name="r">The stream to read from</param>
        /// <param name="numRecords">The number of records to read</param>
        /// <param name="recordLength">The length of the records in the stream</param>
        public void ReadItems(BinaryReader r, int numRecords, int recordLength)
        {
            // Presize to the record count; a negative count throws before anything is read from
            // the stream.
            Capacity = numRecords;
            // Each record reads itself and is given recordLength, so the stream stays aligned with
            // the next record.
            for (int i = numRecords; i > 0; i--)
                Add(new BookFiles.LayoutRecord(r, recordLength));
        }

        /// <summary>
        /// Read  in all the heading records string content from the heap
        /// </summary>
        /// <param name="heap">The heap to read from</param>
        public void ResolveStrings(FieldListReaders.CatalogIndex heap)
        {
            // String offsets read earlier are only turned into text here, so the heap must already
            // be loaded.
            foreach (BookFiles.LayoutRecord r in this)
            {
                r.Resolve(heap);
            }
        }
    }
}
