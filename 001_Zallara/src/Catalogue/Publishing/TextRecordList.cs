using System.Collections.Generic;
using System.IO;
using System.Collections;

namespace Catalogue.Publishing
{
    /// <summary>
    /// List of <seealso cref="BookFiles.ReferenceRecord">Xfool Corpus Record</seealso>
    /// </summary>
    internal class TextRecordList : List<BookFiles.ReferenceRecord>
    {
        /// <summary>
        /// Reads data from a file stream and adds [numRecords] <seealso cref="BookFiles.ReferenceRecord">Xfool Corpus Record</seealso>
        /// </summary>
        /// <param name="r">binaryreader</param>
        /// <param name="numRecords">number of records</param>
        public void ReadItems(BinaryReader r, int numRecords)
        {
            // Presize to the record count; a negative count throws before any read.
            Capacity = numRecords;

            // Records keep stream order, so page texts come back in file order.
            for (int i = numRecords; i > 0; i--)
                Add(new BookFiles.ReferenceRecord(r));
        }

        /// <summary>
        /// Read in all the string content for these records from the heap.
        /// </summary>
        /// <param name="heap"></param>
        public void ResolveStrings(FieldListReaders.CatalogIndex heap)
        {
            // Must run before GetTextsForPage, which returns the resolved text field.
            foreach (BookFiles.ReferenceRecord corpusRecord in this)
            {
                corpusRecord.Resolve(heap);
            }
        }

        /// <summary>
        /// Selects the texts of all records for the given page and returns them in an enumerable
        /// </summary>
        /// <param name="pageIndex">The page to select the texts for</param>
        /// <returns>an enumerable of strings</returns>
        public IEnumerable<string> GetTextsForPage(int pageIndex)
        {
            // Every record is scanned on each call, so the cost grows with the total number of
            // records; a page with no records yields nothing.
            foreach (BookFiles.ReferenceRecord corpusRecord in this)
                if (corpusRecord.pageIndex == pageIndex)
                    yield return corpusRecord.referenceText;
        }
    }
}
