/*
 * Loads a string block and an entry block from a stream into three parallel lists exposed through
 * FieldIndex, where each entry gives a 16-bit integer value and a key looked up in the string
 * table. ValueStrings holds one null per entry only so that it stays as long as the other lists.
 */
using System.IO;
using System.Collections.Generic;
using System.Text;
using App.Installer;
using FieldListReaders;
using Headers;

namespace Catalogue.Publishing
{
    internal class KeyValueReader : FieldIndex
    {
        private int entryCount;

        private CatalogIndex common;

        private List<string> keys;
        private List<string> valueStrings;
        private List<int> valueInts;

        public KeyValueReader(Encoding encoding)
        {
            common = new CatalogIndex(encoding);
        }
        
        public override List<string> Keys
        {
            get { return keys; }
        }

        public override List<string> ValueStrings
        {
            get { return valueStrings; }
        }

        public override List<int> ValueInts
        {
            get { return valueInts; }
        }

        public override void Load(BinaryReader content, PageReferenceIndex references)
        {
            // The string block must come before the entry block, since keys are resolved while
            // entries are read; each tag check consumes 2 bytes.
            if (content.BaseStream.Position < content.BaseStream.Length && content.ReadInt16() == 2)
            {
                int rowSize = content.ReadUInt16();
                int length = content.ReadInt32();
                common.ReadBlock(content, length, rowSize);
            }

            if (content.BaseStream.Position < content.BaseStream.Length && content.ReadInt16() == 1)
            {
                content.BaseStream.Seek(2, SeekOrigin.Current);
                entryCount = content.ReadInt32();
                // Each entry is 6 bytes (a 16-bit value and a 32-bit string index), so a count
                // beyond the remaining bytes is rejected.
                if (entryCount < 0 || entryCount > (content.BaseStream.Length - content.BaseStream.Position) / 6)
                    throw new InvalidDataException();
                keys = new List<string>(entryCount);
                valueStrings = new List<string>(entryCount);
                valueInts = new List<int>(entryCount);
                for (int i = 0; i < entryCount; i++)
                {
                    valueInts.Add((int)content.ReadUInt16());
                    keys.Add(common.GetString(content.ReadInt32()));
                    valueStrings.Add(null);
                }
                // Returning here skips the fallback below, which leaves empty lists when the entry
                // block is absent, so callers never get null.
                return;
            }

            keys = new List<string>();
            valueStrings = new List<string>();
            valueInts = new List<int>();
        }
    }
}
