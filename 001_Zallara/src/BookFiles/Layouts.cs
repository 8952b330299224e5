/*
 * Reads fixed-size binary records for layouts, chapters, option definitions, values, options and
 * pages, each holding integer offsets that are later swapped for text through a CatalogIndex. Each
 * record is used in two steps. The constructor consumes its bytes from a BinaryReader at the
 * current position, then a Resolve or Load call looks up the strings, and only after that do the
 * properties and Dom getters return filled values. Several records change their byte layout with a
 * version number, with version 1 using 16-bit offsets. PageRecord ties the others together by
 * collecting OptionRecords through coordinate records, and lock texts, by its page index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Zallara.GalsaRen.Content.Layout;
using Zallara.GalsaRen.Dom.Reader;
using Book;
using Catalogue.Publishing;
using EmbeddedData;
using FieldListReaders;
using FilterReaders;

#region Layouts

namespace BookFiles
{
    // The description of a physical Layout in a file
    internal class LayoutRecord
    {
        private readonly int _groupNamesOffset;
        private readonly int _layoutInfoOffset;
        private readonly int _pageNamesOffset;
        private readonly int _layoutTextOffset;
        private string _layoutText;
        private string _pageNames;
        private string _groupNames;
        private string _layoutInfo;

        /// <summary>
        /// Reads three 32-bit offsets (layout text, page names, group names) and reads a fourth,
        /// for layout info, only when the record is longer than 12 bytes. Shorter records get -1 as
        /// the layout-info offset, and Resolve still passes that value to GetString.
        /// </summary>
        public LayoutRecord(BinaryReader content, int recordLength)
        {
            _layoutTextOffset = content.ReadInt32();
            _pageNamesOffset = content.ReadInt32();
            _groupNamesOffset = content.ReadInt32();
            if (recordLength > 12)
                _layoutInfoOffset = content.ReadInt32();
            else
                _layoutInfoOffset = -1;
        }

        /// <summary>
        /// Builds a new Layout on every read from the four resolved strings, so Resolve must have
        /// run first, since all four are null before that.
        /// </summary>
        public Zallara.GalsaRen.Dom.Layouts.Layout DomLayout
        {
            get { return new LayoutReader(_groupNames, _layoutText, _pageNames, _layoutInfo).Layout; }
        }

        public void Resolve(CatalogIndex stringsMap)
        {
            _pageNames = stringsMap.GetString(_pageNamesOffset);
            _groupNames = stringsMap.GetString(_groupNamesOffset);
            _layoutText = stringsMap.GetString(_layoutTextOffset);
            _layoutInfo = stringsMap.GetString(_layoutInfoOffset);
        }
    }
}

namespace Archive
{
    /// <summary>
    /// Holds one chapter text, stored as an unsigned 32-bit offset cast to int and filled in by
    /// Resolve.
    /// </summary>
    internal class Chapter
    {
        private readonly int _textOffset;
        public string Text;

        public Chapter(BinaryReader content)
        {
            _textOffset = (int) content.ReadUInt32();
        }

        public void Resolve(CatalogIndex stringsMap)
        {
            Text = stringsMap.GetString(_textOffset);
        }
    }
}

namespace Annotations
{
    /// <summary>
    /// Reads an option definition and, in Load, turns it into a Range, Select or Switch definition,
    /// handing itself to that definition as the source of name, description, type and values.
    /// </summary>
    internal class OptionDefinitionRecord : IOptionDefinitionReader, IDomReader
    {
        private string _name;
        private int _nameOffset;

        private string _description;
        private int _descriptionOffset;

        private int _valueOffset;
        private int _valueCount;

        private int _typeInt;
        public Zallara.GalsaRen.Dom.Filtering.OptionDefinition Definition;
        private System.Collections.Generic.List<string> localvalues = new System.Collections.Generic.List<string>();

        /// <summary>
        /// Version 1 stores five signed 16-bit fields with the type third. Every other version
        /// stores name and description as unsigned 32-bit offsets followed by three unsigned 16-bit
        /// fields with the type last, so the read order differs between the branches.
        /// </summary>
        public OptionDefinitionRecord(BinaryReader content, int version)
        {
            if (version == 1)
            {
                _nameOffset = content.ReadInt16();
                _descriptionOffset = content.ReadInt16();
                _typeInt = content.ReadInt16();
                _valueOffset = content.ReadInt16();
                _valueCount = content.ReadInt16();
            }
            else
            {
                _nameOffset = (int)content.ReadUInt32();
                _descriptionOffset = (int)content.ReadUInt32();
                _valueOffset = content.ReadUInt16();
                _valueCount = content.ReadUInt16();
                _typeInt = content.ReadUInt16();
            }
        }

        /// <summary>
        /// Load must follow construction, and the value list passed in should already have its
        /// valueText resolved, since Select and Switch copy that text. Only indexes in
        /// [valueOffset, valueOffset + valueCount) that also lie inside the list are taken: offset
        /// 3 and count 4 on a five-entry list yield entries 3 and 4. A type code outside the three
        /// cases leaves Definition unassigned.
        /// </summary>
        public void Load(CatalogIndex stringsMap, TopicList valuelist)
        {
            _name = stringsMap.GetString(_nameOffset);
            _description = stringsMap.GetString(_descriptionOffset);
            switch ((OptionType)_typeInt)
            {
                // Range definitions take no values from the list, so Values stays empty for them.
                case OptionType.Range:
                    this.Definition = new Zallara.GalsaRen.Dom.Filtering.RangeOptionDefinition(this);
                    break;
                case OptionType.Select:
                    for (int i = _valueOffset; (i < valuelist.Count) && (i < _valueOffset + _valueCount); i++)
                        localvalues.Add(valuelist[i].valueText);
                    this.Definition = new Zallara.GalsaRen.Dom.Filtering.SelectOptionDefinition(this);
                    break;
                case OptionType.Switch:
                    for (int i = _valueOffset; (i < valuelist.Count) && (i < _valueOffset + _valueCount); i++)
                        localvalues.Add(valuelist[i].valueText);
                    this.Definition = new Zallara.GalsaRen.Dom.Filtering.SwitchOptionDefinition(this);
                    break;
            }
        }

        public string Name { get { return this._name; } }

        public string Description { get { return this._description; } }

        public OptionType Type { get { return (OptionType)this._typeInt; } }

        /// <summary>
        /// Empty until Load has run a Select or Switch case.
        /// </summary>
        public System.Collections.Generic.IEnumerable<string> Values { get { return localvalues; } }

        /// <summary>
        /// Always an empty sequence for this record.
        /// </summary>
        public System.Collections.Generic.IEnumerable<Zallara.GalsaRen.Exceptions.BaseException> Errors
        {
            get { return Zallara.GalsaRen.Common.Collections.CollectionsHelper.ZeroElementEnumerable<Zallara.GalsaRen.Exceptions.BaseException>(); }
        }

    }
}

namespace Catalogue.Publishing
{
    /// <summary>
    /// One value text for option definitions: version 1 stores a signed 16-bit offset, other
    /// versions a signed 32-bit one.
    /// </summary>
    internal class ValueRecord
    {
        private int _textOffset;
        public string valueText;

        public ValueRecord(BinaryReader content, int version)
        {
            if (version == 1)
                _textOffset = content.ReadInt16();
            else
                _textOffset = content.ReadInt32();
        }

        public void Resolve(CatalogIndex stringsmap)
        {
            this.valueText = stringsmap.GetString(_textOffset);
        }
    }
}

namespace FieldListReaders
{
    /// <summary>
    /// One option as stored for pages: three 32-bit offsets for name, lower value and upper value,
    /// then an unsigned 16-bit type code, 14 bytes in all.
    /// </summary>
    internal class OptionRecord : IOptionReader, IDomReader
    {
        private string _name;
        private readonly int _nameOffset;
        private string _lowerValue;
        private readonly int _lowerValueOffset;
        private string _upperValue;
        private readonly int _upperValueOffset;
        private readonly OptionType _type;

        public OptionRecord(BinaryReader content)
        {
            _nameOffset = content.ReadInt32();
            _lowerValueOffset = content.ReadInt32();
            _upperValueOffset = content.ReadInt32();
            _type = (OptionType)content.ReadUInt16();
        }

        /// <summary>
        /// Any type code other than Range or Select, including unknown codes, yields a
        /// SwitchOption, and a new object is built on every read.
        /// </summary>
        public Zallara.GalsaRen.Dom.Filtering.Option DomOption
        {
            get
            {
                switch (_type)
                {
                    case OptionType.Range:
                        return new Zallara.GalsaRen.Dom.Filtering.RangeOption(this);
                    case OptionType.Select:
                        return new Zallara.GalsaRen.Dom.Filtering.SelectOption(this);
                    default:
                        return new Zallara.GalsaRen.Dom.Filtering.SwitchOption(this);
                }
            }
        }

        public void Resolve(CatalogIndex stringsMap)
        {
            _name = stringsMap.GetString(_nameOffset);
            _lowerValue = stringsMap.GetString(_lowerValueOffset);
            _upperValue = stringsMap.GetString(_upperValueOffset);
        }

        public string Name { get { return _name; } }

        public OptionType Type { get { return _type; } }

        public string LowerValue { get { return _lowerValue; } }

        public string UpperValue { get { return _upperValue; } }

        /// <summary>
        /// For Range and Select this is the resolved lower value. For Switch the raw lower-value
        /// offset serves as the flag instead of text: 0 gives "off" and any other offset gives
        /// "on", so this works even before Resolve.
        /// </summary>
        public string Value
        {
            get
            {
                if (_type != OptionType.Switch)
                    return _lowerValue;
                return _lowerValueOffset != 0 ? "on" : "off";
            }
        }

        public System.Collections.Generic.IEnumerable<Zallara.GalsaRen.Exceptions.BaseException> Errors
        {
            get { return Zallara.GalsaRen.Common.Collections.CollectionsHelper.ZeroElementEnumerable<Zallara.GalsaRen.Exceptions.BaseException>(); }
        }
    }
}

namespace App.Installer
{
    /// <summary>
    /// Reads one page entry and, once resolved, gives its reference, number, title, group,
    /// location, options and lock texts to the Dom page it builds.
    /// </summary>
    internal class PageRecord : IPageReader, IDomReader
    {
        /// <summary>
        /// Maps each collected OptionRecord to a new Dom option on every enumeration, and is empty
        /// until Resolve has gathered them.
        /// </summary>
        public System.Collections.Generic.IEnumerable<Zallara.GalsaRen.Dom.Filtering.Option>  Options
        {
            get
            {
                foreach (OptionRecord o in foundoptions)
                    yield return o.DomOption;
            }
        }

        private readonly int _pageIndex;

        private readonly int _pageNameOffset;
        private string _reference;

        private readonly int _explicitNumberOffset;
        private readonly bool _explicitNumberInStrings;
        private string _explicitNumber;

        private readonly int _titleOffset;
        private string _title;

        private readonly int _groupIdOffset;
        /// <summary>
        /// True only for version 1, and in later versions the stored group id is a number rather
        /// than a string offset.
        /// </summary>
        private readonly bool _groupIdInStrings;
        private string _groupId;

        private readonly int _locationOffset;
        private string _location;

        private System.Collections.Generic.List<string> _securitylocks;

        private System.Collections.Generic.List<OptionRecord> foundoptions;

        /// <summary>
        /// Handles three layouts. Version 1 is 24 bytes: 8 ASCII location bytes, four 16-bit
        /// offsets and four skipped 16-bit fields. Version 2 is 22 bytes: three 32-bit offsets, a
        /// 16-bit group id and 8 ASCII location bytes. Later versions are 18 bytes, with a 32-bit
        /// location offset in place of the inline text.
        /// </summary>
        public PageRecord(BinaryReader content, int version, int pageIndex)
        {
            foundoptions = new List<OptionRecord>();
            _pageIndex = pageIndex;

            if (version == 1)
            {
                // The inline location is fixed-width ASCII padded at the end with spaces or NULs,
                // which are trimmed.
                string text = new string(Encoding.ASCII.GetChars(content.ReadBytes(8)));
                _location = text.TrimEnd(' ', '\0');

                _pageNameOffset = content.ReadInt16();
                _groupIdOffset = content.ReadInt16();
                _explicitNumberOffset = content.ReadInt16();
                _titleOffset = content.ReadInt16();

                // These four 16-bit fields are read only to advance the stream to the next record.
                content.ReadInt16();
                content.ReadInt16();
                content.ReadInt16();
                content.ReadInt16();

                _groupIdInStrings = true;
                _explicitNumberInStrings = true;
                return;
            }

            _pageNameOffset = content.ReadInt32();
            _explicitNumberOffset = content.ReadInt32();
            _titleOffset = content.ReadInt32();
            // A signed read, so a stored -1, which Resolve treats as no group, keeps its value.
            _groupIdOffset = content.ReadInt16();

            if (version == 2)
            {
                string text = new string(Encoding.ASCII.GetChars(content.ReadBytes(8)));
                _location = text.TrimEnd(' ', '\0');
            }
            else
            {
                _locationOffset = content.ReadInt32();
            }

            _explicitNumberInStrings = true;
        }

        public Zallara.GalsaRen.Dom.Page DomPage
        {
            get { return new Zallara.GalsaRen.Dom.Page(this); }
        }

        /// <summary>
        /// Runs after construction and before the properties are read. Each call appends the
        /// matching options again, so a second call would list them twice.
        /// </summary>
        public void Resolve(CatalogIndex stringsMap, CatalogIndex charStringsMap, TextRecordList lockTexts, PageContext optionPositions, SearchList options)
        {
            _reference = stringsMap.GetString(_pageNameOffset);
            _title = stringsMap.GetString(_titleOffset);
            // Version 1 looks the group id up in the strings. Later versions use the stored number
            // itself as text, so 42 becomes "42", and -1 becomes an empty string.
            _groupId = _groupIdInStrings ? stringsMap.GetString(_groupIdOffset) : _groupIdOffset == -1 ? string.Empty : _groupIdOffset.ToString(CultureInfo.InvariantCulture);
            // Every version stores an explicit number offset into the strings, so the explicit
            // number is read from there.
            _explicitNumber = _explicitNumberInStrings ? stringsMap.GetString(_explicitNumberOffset) : _location;
            // Only versions after 2 still have a null _location here, so only they look it up, and
            // they use the character strings map rather than the main one.
            _location = _location == null ? charStringsMap.GetString(_locationOffset) : _location;

            // Each coordinate pairs a page index (Row) with an option index (Column). A page
            // collects every option whose row equals its own index, in coordinate-list order, and
            // skips columns past the end of the option list.
            foreach (CoordinateRecord position in optionPositions)
                if (position.Row == _pageIndex && position.Column < options.Count)
                    foundoptions.Add(options[position.Column]);

            // Copies the lock texts for this page into a new list.
            _securitylocks = new System.Collections.Generic.List<string>(lockTexts.GetTextsForPage(_pageIndex));
        }

        public string Reference { get { return _reference; } }

        public string ExplicitNumber{ get { return _explicitNumber; } }

        public string Title{ get { return _title; } }

        public string GroupId { get { return _groupId; } }

        public string Location { get { return _location; } }

        public int PageIndex { get { return _pageIndex; } }

        public System.Collections.Generic.IEnumerable<string> SecurityLocks { get { return _securitylocks; } }

        public System.Collections.Generic.IEnumerable<Zallara.GalsaRen.Exceptions.BaseException> Errors
        {
            get { return Zallara.GalsaRen.Common.Collections.CollectionsHelper.ZeroElementEnumerable<Zallara.GalsaRen.Exceptions.BaseException>(); }
        }
    }
}

#endregion
