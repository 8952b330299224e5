namespace Catalogue.Publishing
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using global::FieldListReaders;
    using global::Archive;

    internal class RecordList : List<IndexedRef>
    {
        public void ReadItems(BinaryReader h, int count)
        {
            // Example: 80 bytes left with a count of 1000 gives capacity 10, because each record
            // is 8 bytes.
            Capacity = InitialCapacity(h, count, 8);
            for (int i = count; i > 0; i--)
            {
                Add(new IndexedRef(h));
            }
        }

        private static int InitialCapacity(BinaryReader h, int count, int itemSize)
        {
            // Without seeking the remaining length is unknown, so the list grows as items are
            // added.
            if (count <= 0 || !h.BaseStream.CanSeek)
            {
                return 0;
            }

            long available = (h.BaseStream.Length - h.BaseStream.Position) / itemSize;
            return (int)Math.Min(count, Math.Max(available, 0L));
        }

        public void ResolveAll(CatalogIndex h)
        {
            foreach (IndexedRef item in this)
            {
                item.Resolve(h);
            }
        }
    }
}
