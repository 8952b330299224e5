using System.IO;
using Zallara.GalsaRen.Dom.Searching;
using Zallara.GalsaRen.Common.Collections;
using Zallara.GalsaRen.Exceptions;

namespace EmbeddedData
{
    /// <summary>
    /// A search record.
    /// It contains three entries with name word offsets.
    /// If the record length is greater than 12 bytes there are four bytes of
    /// padding at the end of the record.
    /// </summary>
    internal class SearchRecord
    {
        /// <summary>
        /// Reads three 4-byte offsets, 12 bytes in all; for example, recordLength 16 also skips 4
        /// trailing bytes.
        /// </summary>
        public SearchRecord(BinaryReader content, int recordLength)
        {
            _nameOffset = content.ReadInt32();
            _descriptionOffset = content.ReadInt32();
            _searchOffset = content.ReadInt32();
            // Any length over 12 skips exactly 4 bytes, never more, so only 12- or 16-byte layouts
            // keep the stream aligned.
            if (recordLength > 12)
            {
                content.BaseStream.Seek(4, SeekOrigin.Current); // special padding
            }
        }

        private int _nameOffset;
        private int _descriptionOffset;
        private int _searchOffset;
        private string _name;
        private string _description;
        private string _search;

        public Zallara.GalsaRen.Dom.Searching.SearchSet DomSearchSet
        {
            get
            {
                // A new search set is built on every access; before ResolveStrings the three items
                // are null.
                return new App.Installer.SearchSetReader(_name, _description, _search).SearchSet;
            }
        }

        /// <summary>
        /// Load all the string content for this record into the record
        /// from the given heap reader.
        /// </summary>
        /// <param name="heap">heap reader</param>
        public void ResolveStrings(FieldListReaders.CatalogIndex heap)
        {
            _name = heap.GetString(_nameOffset);
            _description = heap.GetString(_descriptionOffset);
            _search = heap.GetString(_searchOffset);
        }
    }
}
