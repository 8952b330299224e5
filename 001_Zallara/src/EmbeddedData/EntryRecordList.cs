/*
 * Reads a run of entry records from a stream, then resolves them all against the same shared
 * tables, so ReadEntries must come first.
 */
using System.Collections.Generic;
using System.IO;
using Annotations;
using App.Installer;
using FieldListReaders;

namespace EmbeddedData
{
    class EntryRecordList : List<EntryRecord>
    {
        #region Methods

        /// <summary>
        /// Reads the specified number of entries.
        /// </summary>
        /// <param name="reader"></param>
        public void ReadEntries(BinaryReader reader, int entryCount, int version)
        {
            Capacity = entryCount;
            for (int i = 0; i < entryCount; i++)
            {
                // Each entry gets its position i, which later selects the options that refer to
                // it.
                Add(new EntryRecord(reader, version, i));
            }
        }

        public void ResolveAll(CatalogIndex strings, Annotations.RecordList options, PageList pages, IndexedEntryList fieldRecords, AttributeReaders.RecordList fieldNames)
        {
            foreach (EntryRecord entry in this)
            {
                // Every entry shares the same tables and field name list but takes its own slice
                // of field records.
                entry.ResolveReferences(strings, options, pages, fieldRecords, fieldNames);
            }
            
        }
        #endregion
        
    }
}
