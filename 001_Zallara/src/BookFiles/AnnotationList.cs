using System.Collections.Generic;
using System.IO;

namespace BookFiles
{
    /// <summary>
    /// Annotation records, resolved against both the string heap and the topic list.
    /// </summary>
    internal class AnnotationList : List<Annotations.A>
    {
        /// <summary>
        /// Turns the raw bytes of the contents file into managable records.
        /// </summary>
        /// <param name="r">The stream to read from</param>
        /// <param name="numRecords">The number of records to read</param>
        /// <param name="recordLength">The length of the records in the stream</param>
        public void ReadItems(BinaryReader r, int numRecords, int recordLength)
        {
            // Presize to the record count; a negative count throws and zero reads nothing.
            Capacity = numRecords;
            // Each record is given recordLength so it consumes its whole slot in the stream.
            for (int i = numRecords; i > 0; i--)
                Add(new Annotations.A(r, recordLength));
        }

        /// <summary>
        /// Read  in all the heading records string content from the heap
        /// </summary>
        /// <param name="heap">The heap to read from</param>
        /// <param name="terms">The topics to resolve against</param>
        public void ResolveAll(FieldListReaders.CatalogIndex heap, Catalogue.Publishing.TopicList terms)
        {
            // The topic list must already have its strings resolved before annotations are
            // resolved against it.
            foreach (Annotations.A r in this)
            {
                r.ut(heap, terms);
            }
        }
    }
}
