using System.Collections.Generic;
using System.IO;
using FieldListReaders;
using Zallara.GalsaRen.Common.Collections;
using Zallara.GalsaRen.Dom;
using Zallara.GalsaRen.Dom.Attributes;
using Zallara.GalsaRen.Dom.Reader;
using Zallara.GalsaRen.Exceptions;
using Zallara.GalsaRen.Provider.Content.File;

namespace Book
{
    /// <summary>
    /// Implements Load Field generalString record.
    /// </summary>
    internal class DictionaryWriter : IFieldReader, IDomReader
    {
        #region Fields

        string _name;
        int _nameOffset;
        string _value;
        int _valueOffset;
        int _languageOffset;

        public GeneralStringClassType classType;
        public string extraText;

        #endregion

        #region Public Constructors

        /// <summary>
        /// Create a DictionaryWriter object.
        /// </summary>
        /// <param name="content">Buffer containing the Compiled File that is capable of serving input.</param>
        /// <param name="recordLength">Number of bytes in this CMF Record.</param>
        public DictionaryWriter(BinaryReader content, int recordLength)
        {
            // With recordLength 10, only the language offset falls back to -1. With 8, the class
            // type also falls back to 0. An offset of -1 is not in the table, so it resolves to an
            // empty string.
            _nameOffset = recordLength > 0 ? content.ReadInt32() : -1;
            _valueOffset = recordLength > sizeof(int) ? content.ReadInt32() : -1;
            classType = recordLength > sizeof(int) + sizeof(int) ? (GeneralStringClassType)content.ReadUInt16() : 0;
            _languageOffset = recordLength > sizeof(int) + sizeof(int) + sizeof(short) ? content.ReadInt32() : -1;
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Must run after the string table has been read. Offsets that are not found become empty
        /// strings, never null.
        /// </summary>
        public void ResolveStrings(CatalogIndex association)
        {
            _name = association.GetString(_nameOffset);
            _value = association.GetString(_valueOffset);
            extraText = association.GetString(_languageOffset);
        }

        /// <summary>
        /// Call only after ResolveStrings, since _name is null until then.
        /// </summary>
        public void LowercaseName()
        {
            _name = _name.ToLowerInvariant();
        }

        /// <summary>
        /// Writes 10 bytes per pair: name offset, value offset and class type 1. No language offset
        /// is written, so reading with recordLength 10 gives -1 for it. Null attributes write
        /// nothing.
        /// </summary>
        public static void WriteAttributes(CatalogIndex association, BinaryWriter binaryWriter, IDictionary<string, string> attributes)
        {
            if (attributes != null)
            {
                foreach (KeyValuePair<string, string> pair in attributes)
                {
                    binaryWriter.Write(association.AddString(pair.Key));
                    binaryWriter.Write(association.AddString(pair.Value));
                    binaryWriter.Write((short)GeneralStringClassType.General);
                }
            }
        }

        /// <summary>
        /// For example, 3 attributes take 30 bytes. This matches WriteAttributes. Attributes must
        /// not be null here.
        /// </summary>
        public static int GetAttributesSize(IDictionary<string, string> attributes)
        {
            return (sizeof(int) + sizeof(int) + sizeof(short)) * attributes.Count;
        }
        #endregion


        #region Public Methods/Properties

        /// <summary>
        /// A Field object constructed from this reader.
        /// </summary>
        public Field DomField
        {
            get { return new Field(this); }
        }

        /// <summary>
        /// An Attribute object constructed from this reader.
        /// </summary>
        public Attribute DomAttribute
        {
            get { return new Attribute(this); }
        }


        public string Name
        {
            get { return _name; }   
        }

        public string Value
        {
            get { return _value; }   
        }

        /// <summary>
        /// Any errors caused during the retrieval of the DomObject (Field/Attribute) or its children.
        /// Always returns zero, as GeneralString elements don't have any children.
        /// </summary>
        /// <returns>A zero element Enumerable.</returns>
        public IEnumerable<BaseException> Errors { get { return CollectionsHelper.ZeroElementEnumerable<BaseException>();} }
        #endregion
    }
}
