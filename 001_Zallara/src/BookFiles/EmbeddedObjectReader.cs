/*
 * Selects a window of embedded objects from a matched list by start index and count and exposes
 * them as a DOM data object. The window comes from the stream, or from constructors that take the
 * whole list or everything from a start. EmbeddedObjects stays empty until AddEmbeddedObjects
 * fills it.
 */
using System.Collections.Generic;
using System.IO;
using Blocks;
using Zallara.GalsaRen.Common.Collections;
using Zallara.GalsaRen.Dom;
using Zallara.GalsaRen.Dom.EmbeddedObjects;
using Zallara.GalsaRen.Dom.Reader;
using Zallara.GalsaRen.Exceptions;

namespace BookFiles
{
    class EmbeddedObjectReader : IDataObjectReader, IDomReader
    {
        #region Fields
        private int index;
        private int count;
        private List<IEmbeddedObject> objects = new List<IEmbeddedObject>();
        #endregion

        #region Constructors
        public EmbeddedObjectReader(BinaryReader content)
        {
            // Skips 4 bytes, then reads a 16-bit start index and a 16-bit count.
            content.BaseStream.Seek(4, SeekOrigin.Current);
            index = content.ReadUInt16();
            count = content.ReadUInt16();
        }

        /// <summary>
        /// Covers the whole list, with index 0 and count int.MaxValue.
        /// </summary>
        public EmbeddedObjectReader()
        {
            count = int.MaxValue;
        }

        public EmbeddedObjectReader(int start)
        {
            index = start;
            // The count keeps index + count at int.MaxValue so the sum can't overflow: start 5
            // gives count int.MaxValue - 5.
            count = int.MaxValue - index;
        }

        #endregion

        #region Properties

        public DataObject DomDataObject
        {
            get
            {
                return new DataObject(this);
            }
        }

        #endregion

        public void AddEmbeddedObjects(EmbeddedObjectList matched)
        {
            // Copies matched[index] through matched[index + count - 1], clipped to the list's
            // size: index 3 and count 2 copy items 3 and 4. Each call appends.
            for (int i = index; i < matched.Count && i < index + count; i++)
            {
               objects.Add(matched[i].DomEmbeddedObject);
            }
        }

        #region IDataObjectReader Members

        public IEnumerable<IEmbeddedObject> EmbeddedObjects
        {
            get
            {
                return objects;
            }
        }

        public IEnumerable<BaseException> Errors
        {
            get { return CollectionsHelper.ZeroElementEnumerable<BaseException>(); }
        }

        #endregion
    }
}
