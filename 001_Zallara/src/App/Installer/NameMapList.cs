/*
 * Reads fixed-size binary entry tables and turns their string ids into text. NameMapList loads
 * IndexedRef entries, resolves each against a CatalogIndex, and builds a case-insensitive map from
 * each entry's key to its Second value. Lookup returns the mapped value, or the input name itself
 * when there is no mapping. IndexedRecordList reads PageLink entries and resolves them against
 * both strings and pages. Read must come before Resolve, and Lookup only finds names once Resolve
 * has run.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Annotations;
using App.Installer;
using Catalogue.Publishing;
using FieldListReaders;

namespace App.Installer
{
    internal class NameMapList : List<Archive.IndexedRef>
    {
        public void Read(BinaryReader content, int count)
        {
            Capacity = count;
            for (int i = count; i > 0; i--)
            {
                Add(new Archive.IndexedRef(content));
            }
        }

        public void Resolve(CatalogIndex strings)
        {
            foreach (Archive.IndexedRef entry in this)
            {
                entry.Resolve(strings);
                // Keys compare with OrdinalIgnoreCase, so "Arial" and "ARIAL" share one slot, and
                // a later entry with the same key overwrites an earlier one.
                m_mapping[entry.key] = entry.Second;
            }
        }

        public string Lookup(string stName)
        {
            string name;

            if (!m_mapping.TryGetValue(stName, out name))
            {
                // An unmapped name, or any name before Resolve has filled the map, passes through
                // unchanged.
                return stName;
            }

            return name;
        }

        private Dictionary<string, string> m_mapping = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
    }
}

namespace Archive
{
    internal class IndexedRecordList : List<PageLink>
    {
        public void Read(BinaryReader content, int count, int version)
        {
            Capacity = count;
            for (int i = 0; i < count; ++i)
            {
                // Each PageLink also gets its zero-based position in the table.
                Add(new PageLink(content, version, i));
            }
        }

        public void Resolve(CatalogIndex strings, PageReferenceIndex pages)
        {
            foreach (PageLink entry in this)
            {
                entry.Resolve(strings, pages);
            }
        }
    }
}
