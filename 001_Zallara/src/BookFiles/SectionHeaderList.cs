using System.Collections.Generic;
using System.IO;

namespace BookFiles
{
    /// <summary>
    /// A list of Contents Xfool Records in the Xfool volume
    /// </summary>
    internal class SectionHeaderList : List<FilterReaders.SectionHeader>
    {
        /// <summary>
        /// Read in the records from stream
        /// </summary>
        /// <param name="r">The stream to read from</param>
        /// <param name="numRecords">The number of records to read</param>
        /// <param name="version">The volume version of this book.</param>
        public void ReadItems(BinaryReader r, int numRecords, int version)
        {
            // Presize to the record count; a negative count throws before reading.
            Capacity = numRecords;

            // Each header advances the stream by 4 or 8 bytes, depending on the value passed as
            // its second argument.
            for (int i = numRecords; i > 0; i--)
                Add(new FilterReaders.SectionHeader(r, version));
        }
    }
}
