/*
 * Loads a lookup table from three tagged blocks in a fixed order (strings, rows, cells) and
 * flattens it into three parallel lists exposed through FieldIndex. Each row names a key string
 * and a contiguous run of cells, and each cell pairs a value index with a number. Load groups
 * cells by key and value index and comma-joins the numbers of a repeated pair, so Keys[i],
 * ValueInts[i] and ValueStrings[i] describe one distinct pair. The lists are null until Load has
 * run.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using App.Installer;
using FieldListReaders;
using Headers;

namespace Book
{
    internal class IndexTableReader : FieldIndex
    {
        private uint dataCount;
        private int entryCount;
        private CatalogIndex common;
        private IndexRow[] entries;
        private IndexCell[] data;
        private List<string> keys;
        private List<string> valueStrings;
        private List<int> valueInts;

        public IndexTableReader(Encoding encoding)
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
            // Each check reads a 2-byte tag and loads the block only on a match; the tag is
            // consumed either way, and a block is skipped at end of stream.
            if (content.BaseStream.Position < content.BaseStream.Length && content.ReadInt16() == 109)
                Header(content);

            if (content.BaseStream.Position < content.BaseStream.Length && content.ReadInt16() == 3)
                Entry(content);

            if (content.BaseStream.Position < content.BaseStream.Length && content.ReadInt16() == 4)
                Data(content);

            // Maps key text to value index to joined numbers; cap counts distinct (key, value
            // index) pairs to size the output lists.
            Dictionary<string, Dictionary<int, string>> kvs = new Dictionary<string, Dictionary<int, string>>();
            int cap = 0;
            
            // Without a row block entryCount stays 0 and the loop is skipped.
            for (int i = 0; i < entryCount; ++i)
            {
                IndexRow ei = entries[i];
                
                string key = common.GetString((int)ei.stringIndex);
                Dictionary<int, string> map;

                // Rows with the same key text share one map, so their pairs merge instead of
                // repeating.
                if (!kvs.TryGetValue(key, out map))
                {
                    map = new Dictionary<int, string>();
                    kvs.Add(key, map);
                }

                // The run is clipped to the cells actually read, so a missing cell block
                // (dataCount 0) gives no values for any key.
                for (uint end = Math.Min(ei.start + ei.count, dataCount), j = ei.start;j < end;j++)
                {
                    IndexCell di = data[j];
                    string value = di.number.ToString(CultureInfo.InvariantCulture);
                    string originalValue;

                    // Cells (5, 1), (5, 2) and (7, 3) under key "K" give {5: "1,2", 7: "3"} and
                    // add 2 to cap.
                    if (map.TryGetValue(di.valueIndex, out originalValue))
                    {
                        map[di.valueIndex] = (originalValue + "," + value);
                    }
                    else
                    {
                        map[di.valueIndex] = value;
                        ++cap;
                    }
                }
            }

            keys = new List<string>(cap);
            valueStrings = new List<string>(cap);
            valueInts = new List<int>(cap);

            // That example flattens to Keys ["K", "K"], ValueInts [5, 7], ValueStrings ["1,2",
            // "3"], in dictionary enumeration order.
            foreach (KeyValuePair<string, Dictionary<int, string>> pair in kvs)
            {
                foreach(KeyValuePair<int, string> p in pair.Value)
                {
                    keys.Add(pair.Key);
                    valueInts.Add(p.Key);
                    valueStrings.Add(p.Value);
                }
            }
        }

        /// <summary>
        /// The row size and total length are handed to the string table, which reads the block
        /// itself.
        /// </summary>
        private void Header(BinaryReader content)
        {
            int rowSize = content.ReadUInt16();
            int length = content.ReadInt32();
            common.ReadBlock(content, length, rowSize);
        }

        private void Entry(BinaryReader content)
        {
            content.BaseStream.Seek(2, SeekOrigin.Current);
            entryCount = content.ReadInt32();
            // Each row is three 32-bit values (12 bytes), so a count larger than the remaining
            // bytes allow is rejected before allocating.
            if (entryCount < 0 || entryCount > (content.BaseStream.Length - content.BaseStream.Position) / 12)
                throw new InvalidDataException();
            entries = new IndexRow[entryCount];
            for (int i = 0; i < entryCount; i++)
            {
                entries[i].stringIndex = content.ReadUInt32();
                entries[i].count = content.ReadUInt32();
                entries[i].start = content.ReadUInt32();
            }
        }

        private void Data(BinaryReader content)
        {
            content.BaseStream.Seek(2, SeekOrigin.Current);
            dataCount = content.ReadUInt32();
            // Each cell is two 16-bit values (4 bytes); the same bound stops a corrupt count from
            // allocating a huge array.
            if (dataCount > (content.BaseStream.Length - content.BaseStream.Position) / 4)
                throw new InvalidDataException();
            data = new IndexCell[dataCount];
            for (ulong i = 0; i < dataCount; i++)
            {
                data[i].valueIndex = content.ReadUInt16();
                data[i].number = content.ReadUInt16();
            }
        }

        #region Nested Structs
        internal struct IndexRow
        {
            public uint stringIndex;
            public uint count;
            public uint start;
        }

        internal struct IndexCell
        {
            public ushort valueIndex;
            public ushort number;
        }
        #endregion
    }
}
