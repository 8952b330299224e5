using System.Collections.Generic;
using System.IO;
using System.Text;
using Annotations;
using App.Installer;
using Catalogue.Publishing;
using FieldListReaders;

namespace App.Installer
{
    /// <summary>
    /// After Resolve, keeps a case-insensitive map from each entry name to its definition.
    /// </summary>
    internal class NameMapList : List<LookupEntry>
    {
        public void Read(BinaryReader content, int tableNumber)
        {
            Capacity = tableNumber;
            for (int i = tableNumber; i > 0; i--)
            {
                Add(new LookupEntry(content));
            }
        }

        public void Resolve(CatalogIndex strings)
        {
            foreach (LookupEntry entry in this)
            {
                entry.Convert(strings);
                // On a duplicate name the later entry overwrites the earlier one.
                m_mapping[entry.m_entryName] = entry.m_defination;
            }
        }

        /// <summary>
        /// A name with no entry comes back unchanged, so callers always get a string.
        /// </summary>
        public string Lookup(string stName)
        {
            string name;

            if (!m_mapping.TryGetValue(stName, out name))
            {
                return stName;
            }

            return name;
        }

        private Dictionary<string, string> m_mapping = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
    }
}

namespace Archive
{
    internal class IndexedRecordList : List<RtfStylesheetEntry>
    {
        /// <summary>
        /// The position i is passed to each entry as it is read.
        /// </summary>
        public void Read(BinaryReader content, int tableIndex, int version)
        {
            Capacity = tableIndex;
            for (int i = 0; i < tableIndex; ++i)
            {
                Add(new RtfStylesheetEntry(content, version, i));
            }
        }

        public void Resolve(CatalogIndex strings, PageReferenceIndex entryDecoder)
        {
            foreach (RtfStylesheetEntry entry in this)
            {
                entry.Convert(strings, entryDecoder);
            }
        }
    }
}
