/*
 * Holds one extra field: a 4-byte string index read from the stream and resolved later into the
 * field's value, plus a name supplied by the caller. EntryRecord picks the name by the field's
 * position and wraps the record as a DOM Field. Name and Value are null until Resolve runs.
 */
using System.Collections.Generic;
using System.Text;
using System.IO;

using FieldListReaders;
using Zallara.GalsaRen.Common.Collections;
using Zallara.GalsaRen.Dom;
using Zallara.GalsaRen.Dom.Reader;
using Zallara.GalsaRen.Exceptions;

namespace FilterReaders
{
    sealed class FieldRecord : IFieldReader, IDomReader
    {
        #region Fields

        private string nameString;
        private int valueOffset;
        private string valueString;

        #endregion

        #region Constructors
        public FieldRecord(BinaryReader content)
        {
            this.valueOffset = content.ReadInt32();
        }

        #endregion

        #region Properties

        public Zallara.GalsaRen.Dom.Field DomField
        {
            get
            {
                return new Zallara.GalsaRen.Dom.Field(this);
            }
        }
        #endregion

        #region Methods

        public void Resolve(CatalogIndex strings, string tagFieldName)
        {
            // The name is stored as given; only the value goes through the string table.
            nameString = tagFieldName;
            valueString = strings.GetString(valueOffset);
        }
        
        public string Name
        {
            get { return nameString; }
        }

        public string Value
        {
            get { return valueString; }
        }

        #endregion
    
        #region IFieldReader Members

        public IEnumerable<BaseException> Errors
        {
            // Fields report no errors; this always yields an empty sequence.
            get { return CollectionsHelper.ZeroElementEnumerable<BaseException>(); }
        }

        #endregion
    }
}
