/*
 * Reads one fixed-size entry record from a binary stream in either of two layouts and keeps only
 * integer indexes into a shared string table. ResolveReferences must then run once the string
 * table, option list, page list, field records and field names are loaded. Until then every string
 * property is null, and enumerating Options fails on the null option list. After resolving, the
 * record is the data source behind a DOM Entry, supplying its strings, its extra fields and the
 * options tied to its position.
 */
using System;
using System.IO;
using System.Globalization;
using System.Collections.Generic;
using Annotations;
using EmbeddedData;
using FieldListReaders;
using FilterReaders;
using Zallara.GalsaRen.Common.Collections;
using Zallara.GalsaRen.Dom;
using Zallara.GalsaRen.Dom.Reader;
using Zallara.GalsaRen.Dom.Filtering;
using Zallara.GalsaRen.Exceptions;

namespace App.Installer
{

    class EntryRecord : IEntryReader, IDomReader
    {
        #region Fields

        /// <summary>
        /// Position of this record in its list; Options uses it to select the options that refer to
        /// this entry.
        /// </summary>
        private int entryIndex;
        private int itemIdIndex;
        private int partNumberIndex;
        private int descriptionIndex;
        private int alternateCodeIndex;
        private int linkPublisherCodeIndex;
        private int linkBookCodeIndex;
        private int linkPageReferenceIndex;
        private int linkItemIdIndex;
        private int weightIndex;
        private int unitsIndex;
        /// <summary>
        /// Raw quantity as stored; ResolveReferences converts it into quantityString instead of
        /// looking it up in the string table.
        /// </summary>
        private int quantityCode;
        private int formatIndex;
        /// <summary>
        /// Index of this entry's first extra field record; a negative value means the entry has no
        /// extra fields.
        /// </summary>
        private int fieldStart;
        private int parentTag;
        /// <summary>
        /// Not read from the stream; both layouts set it to -1, so TagNumber always returns -1.
        /// </summary>
        private int tag;
        string itemId;
        string partNumber;
        string description;
        string alternateCode;
        string linkPublisherCode;
        string linkBookCode;
        string linkPageReference;
        string linkItemId;
        string weight;
        string units;
        string format;
        string quantityString;

        private Annotations.RecordList options;
        
        private List<Field> fieldsField = new List<Field>();
        #endregion

        #region Constructors

        public EntryRecord(BinaryReader content, int version, int entryIndex)
        {
            this.entryIndex = entryIndex;
            switch (version)
            {
                // Version 1 layout is 26 bytes of 16-bit values, with 2 padding bytes before the
                // item id and again before the alternate code. Link item id, format and field
                // start are absent here and set to -1, so such entries get no extra fields.
                case 1:
                    {
                        content.BaseStream.Seek(2, SeekOrigin.Current);
                        this.itemIdIndex = content.ReadUInt16();
                        this.partNumberIndex = content.ReadUInt16();
                        this.descriptionIndex = content.ReadUInt16();
                        this.quantityCode = content.ReadInt16();
                        this.unitsIndex = content.ReadUInt16();
                        this.weightIndex = content.ReadUInt16();
                        this.parentTag = content.ReadInt16();
                        this.tag = -1;
                        content.BaseStream.Seek(2, SeekOrigin.Current);
                        this.alternateCodeIndex = content.ReadUInt16();
                        this.linkPublisherCodeIndex = content.ReadUInt16();
                        this.linkBookCodeIndex = content.ReadUInt16();
                        this.linkPageReferenceIndex = content.ReadUInt16();
                        this.linkItemIdIndex = -1;
                        this.formatIndex = -1;
                        this.fieldStart = -1;
                        break;
                    }
                // Every other version is 60 bytes: 4 padding bytes, thirteen 32-bit values, a
                // 16-bit parent tag and 2 more padding bytes.
                default:
                    {
                        content.BaseStream.Seek(4, SeekOrigin.Current);
                        this.itemIdIndex = content.ReadInt32();
                        this.partNumberIndex = content.ReadInt32();
                        this.descriptionIndex = content.ReadInt32();
                        this.alternateCodeIndex = content.ReadInt32();
                        this.linkPublisherCodeIndex = content.ReadInt32();
                        this.linkBookCodeIndex = content.ReadInt32();
                        this.linkPageReferenceIndex = content.ReadInt32();
                        this.linkItemIdIndex = content.ReadInt32();
                        this.weightIndex = content.ReadInt32();
                        this.unitsIndex = content.ReadInt32();
                        this.quantityCode = content.ReadInt32();
                        this.formatIndex = content.ReadInt32();
                        this.fieldStart = content.ReadInt32();
                        // Read unsigned here, so the parent tag ranges 0 to 65535, while version 1
                        // reads it signed.
                        this.parentTag = content.ReadUInt16();
                        this.tag = -1;
                        content.BaseStream.Seek(2, SeekOrigin.Current);
                        break;
                    }
            }
        }

        #endregion
        
        #region Properties

        /// <summary>
        /// Builds a new DOM wrapper on each access; the wrapper reads this record through its
        /// IDomReader members.
        /// </summary>
        public Entry DomEntry
        {
            get
            {
                return new Entry(this);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Resolves every string index through the shared table, keeps the option list for Options,
        /// collects the extra fields and converts the quantity code.
        /// </summary>
        public void ResolveReferences(CatalogIndex strings, Annotations.RecordList options, PageList pages, IndexedEntryList fieldRecords, AttributeReaders.RecordList fieldNames)
        {
            this.itemId = strings.GetString(itemIdIndex);
            this.linkPublisherCode = strings.GetString(linkPublisherCodeIndex);
            this.linkBookCode = strings.GetString(linkBookCodeIndex);
            this.linkPageReference = strings.GetString(linkPageReferenceIndex);
            this.linkItemId = strings.GetString(linkItemIdIndex);
            this.partNumber = strings.GetString(partNumberIndex);
            this.description = strings.GetString(descriptionIndex);
            this.weight = strings.GetString(weightIndex);
            this.alternateCode = strings.GetString(alternateCodeIndex);
            this.units = strings.GetString(unitsIndex);
            this.format = strings.GetString(formatIndex);
            
            this.options = options;
            
            // Extra fields sit in consecutive slots from fieldStart, one per field declared by the
            // first page: with fieldStart 10 and three declared fields, records 10, 11 and 12 are
            // used, named by fieldNames[0] to fieldNames[2].
            if (fieldStart >= 0)
            {
                for (int j = 0; j < pages.NumberOfExtraFields; j++)
                {
                    int fieldIndex = j + fieldStart;
                    
                    // Slots past the end of the field record list are skipped, so an entry can end
                    // up with fewer fields than declared.
                    if (fieldIndex < fieldRecords.Count)
                    {
                        FieldRecord fieldRecord = fieldRecords[fieldIndex];
                        
                        // A position j beyond the field name list gives the field an empty name.
                        fieldRecord.Resolve(strings, j < fieldNames.Count ? fieldNames[j].text : string.Empty);
                        
                        fieldsField.Add(fieldRecord.DomField);
                    }
                }
            }
            
            // 0 to 9999 print as the number in the current culture and -1 means no quantity. Codes
            // -3 to -54 map to single letters, and anything else, including -2 and 10000 or more,
            // prints as "?".
            if (quantityCode >= 0 && quantityCode < 10000)
            {
                quantityString = quantityCode.ToString(CultureInfo.CurrentCulture);
            }
            else if (quantityCode == -1)
            {
                quantityString = string.Empty;
            }
            else if (quantityCode <= -3 && quantityCode >= -28)
            {
                // Subtracting the negative code adds its magnitude to '>': -3 gives 'A' and -28
                // gives 'Z'.
                quantityString = new string((char)('>' - quantityCode), 1);
            }
            else if (quantityCode <= -29 && quantityCode >= -54)
            {
                // The same shift from 'D': -29 gives 'a' and -54 gives 'z'.
                quantityString = new string((char)('D' - quantityCode), 1);
            }
            else
            {
                quantityString = "?";
            }
        }

        public int TagNumber
        {
            get { return tag; }
        }

        public int ParentTagNumber
        {
            get { return parentTag; }
        }

        public string ItemId
        {
            get { return itemId; }
        }

        public string LinkPublisherCode
        {
            get { return linkPublisherCode; }
        }

        public string LinkBookCode
        {
            get { return linkBookCode; }
        }

        public string LinkPageReference
        {
            get { return linkPageReference; }
        }

        public string LinkItemId
        {
            get { return linkItemId; }
        }

        public string PartNumber
        {
            get { return partNumber; }
        }

        public string Description
        {
            get { return description; }
        }

        public string Weight
        {
            get { return weight; }
        }

        public string AlternateCode
        {
            get { return alternateCode; }
        }

        public string Units
        {
            get { return units; }
        }

        public string Format
        {
            get { return format; }
        }

        public string Quantity
        {
            get { return quantityString; }
        }

        #endregion
    
        #region IDomReader Members

        /// <summary>
        /// Returns the list filled by ResolveReferences, which is empty before it runs.
        /// </summary>
        public IEnumerable<Field> Fields
        {
            get
            {
                return this.fieldsField;
            }
        }

        /// <summary>
        /// Lazily queries the resolved option list for Entry-kind options at this record's index;
        /// each enumeration queries again.
        /// </summary>
        public IEnumerable<Option> Options
        {
            get
            {
                foreach (Option option in options.OptionsFor(OptionReader.ReferenceKind.Entry, entryIndex))
                {
                    yield return option;
                }
            }
        }

        /// <summary>
        /// Entries report no errors; this always yields an empty sequence.
        /// </summary>
        public IEnumerable<BaseException> Errors
        {
            get { return CollectionsHelper.ZeroElementEnumerable<BaseException>(); }
        }

        #endregion
    }
}
