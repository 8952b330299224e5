using System.Collections.Generic;
using System.IO;

namespace Annotations
{
    /// <summary>
    /// Block records with no string resolving step; they hold only data read from the stream.
    /// </summary>
    internal class BlockRecordList : List<Book.Block>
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
            // Each block reads itself from the stream, one after another in order.
            for (int i = numRecords; i > 0; i--)
                Add(new Book.Block(r));
        }
    }
}
