/*
 * Reads count eight-byte IndexedRef items into the list, then ResolveAll fills in their strings in
 * list order.
 */
namespace Catalogue.Publishing
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using global::FieldListReaders;
    using global::Archive;

    internal class RecordList : List<IndexedRef>
    {
        public void ReadItems(BinaryReader reader, int count)
        {
            Capacity = InitialCapacity(reader, count, 8);
            for (int i = count; i > 0; i--)
            {
                Add(new IndexedRef(reader));
            }
        }

        private static int InitialCapacity(BinaryReader reader, int count, int itemSize)
        {
            if (count <= 0 || !reader.BaseStream.CanSeek)
            {
                return 0;
            }

            // Capacity is capped by whole items left in the stream, e.g. 20 bytes left gives 2. It
            // is only a starting size; the loop still reads count items.
            long available = (reader.BaseStream.Length - reader.BaseStream.Position) / itemSize;
            return (int)Math.Min(count, Math.Max(available, 0L));
        }

        public void ResolveAll(CatalogIndex strings)
        {
            foreach (IndexedRef item in this)
            {
                item.Resolve(strings);
            }
        }
    }
}
