/*
 * Turns one binary field section into three parallel lists (keys, string values and int values)
 * that line up entry by entry. Load reads an optional string block tagged 2, then an optional
 * hierarchy tagged 1. It sorts the entries by rank and then by text, and fills the lists according
 * to the field name given to the constructor. The string block must come first, because
 * ReadHierarchy resolves each entry's text while it reads. Load only appends to the lists, so a
 * second call adds more entries to them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using App.Installer;
using FieldListReaders;
using Headers;

namespace Book
{

    internal class FieldTable : FieldIndex
    {

        private int mEntries;
        private TableEntry[] mHierarchyEntries;
        private CatalogIndex mStringBlock;
        private string mFieldName;

        private List<string> mKeys = new List<string>();
        private List<string> mValueStrings = new List<string>();
        private List<int> mValueInts = new List<int>();



        /// <param name="fieldName">Decides which values are listed.</param>
        public FieldTable(Encoding encoding, string fieldName)
        {

            mStringBlock = new CatalogIndex(encoding);
            mFieldName = fieldName;
        }

        /// <summary>
        /// The names of the keys in the class
        /// </summary>
        public override List<string> Keys
        {
            get { return mKeys; }
        }

        /// <summary>
        /// The keys will match up with the keys field.
        /// </summary>
        public override List<string> ValueStrings
        {
            get { return mValueStrings; }
        }

        /// <summary>
        /// Will match up with the keys field.
        /// </summary>
        public override List<int> ValueInts
        {
            get { return mValueInts; }
        }


        public override void Load(BinaryReader bi, PageReferenceIndex references)
        {
            // A tag is read whenever data remains, even when it is not 2. The second check
            // therefore reads the next two bytes, and a hierarchy can only be found after the
            // string-section check.
            if (bi.BaseStream.Position < bi.BaseStream.Length && bi.ReadInt16() == 2)
            {
                ReadSavedStrings(bi);
            }

            if (bi.BaseStream.Position < bi.BaseStream.Length && bi.ReadInt16() == 1)
            {
                ReadHierarchy(bi);
            }

            // Without a table section the lists are empty, as in the other field indexes.
            if (mHierarchyEntries == null)
                mHierarchyEntries = new TableEntry[0];

            // The sort puts entries in rank order, and entries of equal rank are ordered by text;
            // ranks 2, 1, 1 with texts "b", "c" and "A" end up as (1,"A"), (1,"c"), (2,"b").
            Array.Sort(mHierarchyEntries, new EntryComparer());


            // The field name is matched without regard to case, so "part number" picks the first
            // branch.
            switch (mFieldName.ToUpperInvariant())
            {

                case "PART NUMBER":
                    foreach (TableEntry entry in mHierarchyEntries)
                    {
                        // For part numbers, the key and the string value are the same catalog
                        // string, and the int value is 0.
                        mKeys.Add(mStringBlock.GetString((int)entry.NameOffset));
                        mValueStrings.Add(mStringBlock.GetString((int)entry.NameOffset));
                        mValueInts.Add(0);
                    }
                    break;

                case "DESCRIPTION":
                    foreach (TableEntry entry in mHierarchyEntries)
                    {
                        mKeys.Add(mStringBlock.GetString((int)entry.DescriptionOffset));
                        mValueStrings.Add(mStringBlock.GetString((int)entry.DescriptionOffset));
                        mValueInts.Add(0);
                    }
                    break;

                // For any other field name, the key is the entry text, the string value is null
                // and the int value is the rank.
                default:
                    // These are all ints
                    foreach (TableEntry entry in mHierarchyEntries)
                    {
                        mKeys.Add(entry.Text);
                        mValueStrings.Add(null);
                        mValueInts.Add((int)entry.Rank);
                    }
                    break;
            }


        }


        #region Private methods

        /// <summary>
        /// Add string to stringBlock
        /// </summary>
        private void ReadSavedStrings(BinaryReader r)
        {
            // The row size is read as 16 bits and the chunk size as 32 bits; both go to the
            // catalog reader.
            int rowSize = r.ReadUInt16();
            int chunkSize = r.ReadInt32();

            mStringBlock.ReadBlock(r, chunkSize, rowSize);
        }


        /// <summary>
        /// Read in the structure
        /// </summary>
        private void ReadHierarchy(BinaryReader reader)
        {
            // Two bytes after the tag are skipped before the entry count.
            reader.BaseStream.Seek(2, SeekOrigin.Current);
            mEntries = reader.ReadInt32();

            // Each entry takes 14 bytes: two name/description offsets, the rank and the text offset.
            long remaining = reader.BaseStream.Length - reader.BaseStream.Position;
            // 4+4+2+4 gives 14 bytes per entry. With 70 bytes remaining, at most 5 entries fit, so
            // a count of 6 or a negative count throws before the array is allocated.
            if (mEntries < 0 || mEntries > remaining / 14)
            {
                throw new InvalidDataException("The hierarchy entry count does not match the data in the section.");
            }

            mHierarchyEntries = new TableEntry[mEntries];



            for (int i = 0; i < mEntries; ++i)
            {
                mHierarchyEntries[i].NameOffset = reader.ReadUInt32();
                mHierarchyEntries[i].DescriptionOffset = reader.ReadUInt32();
                // Rank is stored in only 16 bits, so its value always lies between 0 and 65535.
                mHierarchyEntries[i].Rank = reader.ReadUInt16();
                // The text offset is resolved right away, so the catalog must already hold the
                // string block.
                mHierarchyEntries[i].Text = mStringBlock.GetString(reader.ReadInt32());
            }
        }

        #endregion



        #region Item Nested Class

        internal struct TableEntry
        {
            /// <summary>
            /// The string index in the stringblock of the part number
            /// </summary>
            public uint NameOffset;

            public uint DescriptionOffset;

            public uint Rank;

            public string Text;

        }

        #endregion



        #region EntryComparer nested class

        private sealed class EntryComparer : IComparer<TableEntry>
        {

            int IComparer<TableEntry>.Compare(TableEntry lhs, TableEntry rhs)
            {
                // Compare by rank.
                int retVal = (int)(lhs.Rank - rhs.Rank);

                if (retVal == 0) // Rank is the same
                {
                    // Sort alphabetically by Text
                    retVal = String.Compare(lhs.Text, rhs.Text, StringComparison.OrdinalIgnoreCase);

                }

                return retVal;
            }
        }
        #endregion


    }
}
