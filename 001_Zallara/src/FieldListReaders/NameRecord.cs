/*
 * Reads and writes name records that refer to strings by id in a CatalogIndex. A NameRecord's
 * layout depends on the format version: version 1 holds two 16-bit ids and 2 skipped bytes (6
 * bytes in all), and any other version holds two 32-bit ids and 4 skipped bytes (12 bytes). The
 * list classes read count entries one after another from the current stream position, then Resolve
 * swaps ids for strings. Padding steps over 8 bytes.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Catalogue.Publishing;
using FieldListReaders;

namespace FieldListReaders
{
    internal class NameRecord
    {
        private int m_nameId;
        private int m_valueId;
        public string Name;
        public string Value;

        public NameRecord(BinaryReader content, int version)
        {
            if (version == 1)
            {
                // Each id is read as a signed 16-bit value and widened to int.
                m_nameId = content.ReadInt16();
                m_valueId = content.ReadInt16();
                content.BaseStream.Seek(2, SeekOrigin.Current);
            }
            else
            {
                m_nameId = content.ReadInt32();
                m_valueId = content.ReadInt32();
                content.BaseStream.Seek(4, SeekOrigin.Current);
            }
        }

        public void Resolve(CatalogIndex strings)
        {
            // Name and Value stay null until this runs, and ids are kept so resolution needs no
            // second pass over the stream.
            Name = strings.GetString(m_nameId);
            Value = strings.GetString(m_valueId);
        }

        public static void Write(CatalogIndex strings, BinaryWriter writer, string family, string shortName,
                                 string style)
        {
            if (!string.IsNullOrEmpty(family))
            {
                // Empty or null strings are skipped entirely, so the output holds between zero and
                // three ids in family, shortName, style order.
                writer.Write(strings.AddString(family));
            }
            if (!string.IsNullOrEmpty(shortName))
            {
                writer.Write(strings.AddString(shortName));
            }
            if (!string.IsNullOrEmpty(style))
            {
                writer.Write(strings.AddString(style));
            }
        }

        public static int GetSize(string family, string shortName, string style)
        {
            // The base of 4 is counted whatever the strings are, and each non-empty string adds 4
            // more. With family and style set and shortName empty, the size is 4 + 4 + 4 = 12.
            int size = 4;

            if (!string.IsNullOrEmpty(family))
            {
                size += 4;
            }
            if (!string.IsNullOrEmpty(shortName))
            {
                size += 4;
            }
            if (!string.IsNullOrEmpty(style))
            {
                size += 4;
            }

            return size;
        }
    }
}

namespace FilterReaders
{
    internal class NameRecordList : List<NameRecord>
    {
        public void Read(BinaryReader content, int count, int version)
        {
            // Unlike the other lists, Capacity is not set ahead, so the list grows as records are
            // added.
            for (int i = 0; i < count; ++i)
            {
                Add(new NameRecord(content, version));
            }
        }

        public void Resolve(CatalogIndex strings)
        {
            foreach (NameRecord entry in this)
            {
                entry.Resolve(strings);
            }
        }
    }
}

namespace AttributeReaders
{
    internal class RecordList : List<StringRef>
    {
        public void Read(BinaryReader content, int count)
        {
            Capacity = count;
            for (int i = count; i > 0; i--)
            {
                Add(new StringRef(content));
            }
        }

        public void Resolve(CatalogIndex strings)
        {
            foreach (StringRef entry in this)
            {
                entry.Resolve(strings);
            }
        }
    }
}

namespace Headers
{
    internal class Padding
    {
        public Padding(BinaryReader content)
        {
            // The bytes are skipped without being read, so a Padding must be created exactly where
            // those 8 bytes sit in the stream.
            content.BaseStream.Seek(8, SeekOrigin.Current);
        }
    }
}
