/*
 * Reads one option record from the stream as two heap offsets and a flag, later swaps the offsets
 * for strings from the heap, and exposes name, value and flag through the reader interfaces so a
 * Filter can be built from it. Resolve must run before Name or Value return text.
 */
using System.Collections.Generic;
using System.IO;
using Zallara.GalsaRen.Dom.Filtering;
using Zallara.GalsaRen.Dom.Reader;
using Zallara.GalsaRen.Exceptions;

namespace Headers
{
    internal class OptionValue : IOptionValueReader, IDomReader
    {
        /// <summary>
        /// Create the reader off the content
        /// </summary>
        /// <param name="content"></param>
        public OptionValue(BinaryReader content)
        {
            // Each record takes exactly 10 bytes, read in this order: 4, 4, then 2; changing any
            // width shifts every following record that OptionValueList reads.
            _optionNameOffset = content.ReadInt32();
            _optionValueOffset = content.ReadInt32();

            _isFixed = content.ReadUInt16();
        }

        /// <summary>
        /// A filter built from this option value
        /// </summary>
        public Filter DomFilter
        {
            get
            {
                return new Filter(this);
            }
        }

        private string _optionName;
        private string _optionValue;
        private int _optionNameOffset;
        private int _optionValueOffset;
        private int _isFixed;

        public void Resolve(FieldListReaders.CatalogIndex heap)
        {
            // Until this runs, Name and Value stay null.
            _optionName = heap.GetString(_optionNameOffset);
            _optionValue = heap.GetString(_optionValueOffset);
        }

        public string Name
        {
            get
            {
                return _optionName;
            }
        }

        public string Value
        {
            get
            {
                return _optionValue;
            }
        }

        public bool Fixed
        {
            get
            {
                // Any nonzero value counts as fixed, so 1 and 0xFFFF both give true.
                return (_isFixed != 0);
            }
        }

        public System.Collections.Generic.IEnumerable<BaseException> Errors
        {
            get
            {
                // This reader reports no errors.
                return Zallara.GalsaRen.Common.Collections.CollectionsHelper.ZeroElementEnumerable<BaseException>();
            }
        }
    }
}
