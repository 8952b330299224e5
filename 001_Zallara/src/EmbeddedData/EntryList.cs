namespace EmbeddedData
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using global::Headers;

    internal class EntryList : List<Padding>
    {
        /// <summary>
        /// Reads i items in sequence. A count of zero or less reads nothing.
        /// </summary>
        public void ReadItems(BinaryReader h, int i)
        {
            // Capacity is capped at the bytes left in the stream, so a huge count cannot
            // preallocate beyond the data.
            Capacity = InitialCapacity(h, i);
            for (int i1 = i; i1 > 0; i1--)
            {
                Add(new Padding(h));
            }
        }

        private static int InitialCapacity(BinaryReader h, int count)
        {
            if (count <= 0 || !h.BaseStream.CanSeek)
            {
                return 0;
            }

            long available = h.BaseStream.Length - h.BaseStream.Position;
            return (int)Math.Min(count, Math.Max(available, 0L));
        }
    }
}
