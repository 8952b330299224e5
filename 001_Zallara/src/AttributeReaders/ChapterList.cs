using System.Collections.Generic;
using System.IO;

namespace AttributeReaders
{
    /// <summary>
    /// Holds the chapter records in the order they appear in the stream.
    /// </summary>
    internal class ChapterList : List<Archive.Chapter>
    {
        ///<summary>
        /// Turns the raw bytes of the contents file into managable records.
        /// </summary>
        /// <param name="r">The stream to read from</param>
        /// <param name="numRecords">The number of records to read</param>
        public void ReadItems(BinaryReader r, int numRecords)
        {
            // Presize to the record count; a negative count throws and zero gives an empty list.
            Capacity = numRecords;
            for (int i = numRecords; i > 0; i--)
                Add(new Archive.Chapter(r));
        }

        /// <summary>
        /// Read  in all the heading records string content from the heap
        /// </summary>
        /// <param name="heap">The heap to read from</param>
        public void ResolveStrings(FieldListReaders.CatalogIndex heap)
        {
            // Strings are resolved in a second pass after all records have been read.
            foreach (Archive.Chapter r in this)
            {
                r.Resolve(heap);
            }
        }
    }
}
