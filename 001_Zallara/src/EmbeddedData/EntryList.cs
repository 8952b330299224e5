/*
 * Reads count Padding items in sequence into the list, first sizing its capacity from what the
 * stream has left.
 */
namespace EmbeddedData
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using global::Headers;

    internal class EntryList : List<Padding>
    {
        /// <summary>
        /// Reads count items in sequence. A count of zero or less reads nothing.
        /// </summary>
        public void ReadItems(BinaryReader reader, int count)
        {
            Capacity = InitialCapacity(reader, count);
            for (int i = count; i > 0; i--)
            {
                Add(new Padding(reader));
            }
        }

        private static int InitialCapacity(BinaryReader reader, int count)
        {
            if (count <= 0 || !reader.BaseStream.CanSeek)
            {
                return 0;
            }

            // Counts bytes left, not items, as the cap; an unseekable stream or a count of zero or
            // less gives capacity 0.
            long available = reader.BaseStream.Length - reader.BaseStream.Position;
            return (int)Math.Min(count, Math.Max(available, 0L));
        }
    }
}
