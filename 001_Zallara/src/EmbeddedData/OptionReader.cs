/*
 * Reads one option record from a binary stream and turns it into a DOM option. The constructor
 * stores only numeric string indices, so ResolveStrings must run before Name, LowerValue,
 * UpperValue or Value return text. Kind and Index say which element the option belongs to, and
 * OverlayReader matches on them.
 */
using System.Collections.Generic;
using System.IO;
using Zallara.GalsaRen.Common.Collections;
using Zallara.GalsaRen.Dom.Filtering;
using Zallara.GalsaRen.Dom.Reader;
using Zallara.GalsaRen.Exceptions;
namespace EmbeddedData
{
    internal class OptionReader : IOptionReader
    {
        private string name;
        private int nameIndex;
        private OptionType type;
        private string lowerValue;
        private int lowerValueIndex;
        private string upperValue;
        private int upperValueIndex;
        private string value;
        public OptionReader.ReferenceKind Kind;
        public int Index;
        /// <summary>
        /// Both layouts skip two leading bytes. Version 1 stores the name and bound indices as
        /// 16-bit values, a 14-byte record, while every other version uses 32-bit values, a 20-byte
        /// record. Index is unsigned 16-bit in both, so it ranges from 0 to 65535.
        /// </summary>
        public OptionReader(BinaryReader content, int versionNumber)
        {
            switch(versionNumber)
            {
                case 1:
                    content.BaseStream.Seek(2, SeekOrigin.Current);
                    this.Kind = (OptionReader.ReferenceKind)content.ReadInt16();
                    this.Index = content.ReadUInt16();
                    this.nameIndex = content.ReadUInt16();
                    this.type = (OptionType)content.ReadInt16();
                    this.lowerValueIndex = content.ReadUInt16();
                    this.upperValueIndex = content.ReadUInt16();
                    break;
                default:
                    content.BaseStream.Seek(2, SeekOrigin.Current);
                    this.Kind = (OptionReader.ReferenceKind)content.ReadInt16();
                    this.Index = content.ReadUInt16();
                    this.nameIndex = content.ReadInt32();
                    this.type = (OptionType)content.ReadInt16();
                    this.lowerValueIndex = content.ReadInt32();
                    this.upperValueIndex = content.ReadInt32();
                    break;
            }
        }
        /// <summary>
        /// Each read builds a new object. Any type other than Range or Select, including values
        /// outside the enum, becomes a SwitchOption.
        /// </summary>
        public Option DomOption
        {
            get
            {
                return
                    this.type == OptionType.Range ? new RangeOption(this) :
                    this.type == OptionType.Select ? new SelectOption(this) as Option :
                    new SwitchOption(this);
            }
        }
        /// <summary>
        /// For a switch, Value is "off" when the lower index is 0 and "on" otherwise, so lower
        /// index 5 gives "on". For the other types, Value is the same string as LowerValue.
        /// </summary>
        public void ResolveStrings(FieldListReaders.CatalogIndex index)
        {
            this.name = index.GetString(this.nameIndex);
            this.lowerValue = index.GetString(this.lowerValueIndex);
            this.upperValue = index.GetString(this.upperValueIndex);
            this.value = this.type == OptionType.Switch ?
                this.lowerValueIndex == 0 ? "off" :
                "on" :
                index.GetString(this.lowerValueIndex);
        }
        public string Name { get { return this.name; } }
        public OptionType Type { get { return this.type; } }
        public string LowerValue { get { return this.lowerValue; } }
        public string UpperValue { get { return this.upperValue; } }
        public string Value { get { return this.value; } }
        public IEnumerable<BaseException> Errors { get { return CollectionsHelper.ZeroElementEnumerable<BaseException>(); } }
        /// <summary>
        /// The constructor casts the stored 16-bit number straight to this enum, so a number not
        /// listed here is kept as it is and never matches a named kind.
        /// </summary>
        public enum ReferenceKind : int
        {
            List = 1,
            Zone = 2,
            Entry = 3,
            Overlay = 4,
            Picture = 9,
        }
    }
}
