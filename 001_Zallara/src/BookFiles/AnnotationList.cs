using System.Collections.Generic;
using System.IO;

namespace BookFiles
{
    /// <summary>
    /// Annotation records, resolved against both the string heap and the topic list.
    /// </summary>
    internal class AnnotationList : List<Annotations.OptionDefinitionRecord>
    {
        /// <summary>
        /// Turns the raw bytes of the contents file into managable records.
        /// </summary>
        /// <param name="r">The stream to read from</param>
        /// <param name="numRecords">The number of records to read</param>
        /// <param name="version">The version of the book file (the record layout follows it)</param>
        public void ReadItems(BinaryReader r, int numRecords, int version)
        {
            // Presize to the record count; a negative count throws and zero reads nothing.
            Capacity = numRecords;
            // Each record is given the version, which selects its 10- or 14-byte layout.
            for (int i = numRecords; i > 0; i--)
                Add(new Annotations.OptionDefinitionRecord(r, version));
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
            foreach (Annotations.OptionDefinitionRecord r in this)
            {
                r.Load(heap, terms);
            }
        }
    }
}
