/*
 * Parses one note from a Csv record stream into public fields, moving the stream forward as it
 * reads. IsNoteHeader tells a caller whether the stream sits on a note's "=" record. ReadNote then
 * reads that record, an optional "a" record and any run of ">" records, calling csv.Next after
 * each one. The stream is left on the first record that belongs to no note. The raw content of
 * each record goes to RawData in read order, and the data lines, with continued lines joined, go
 * to Body.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Zallara.GalsaRen.Content.File;
using Zallara.GalsaRen.Dom.Notes;
using Archive;
using FieldListReaders;

namespace Headers
{
    /// <summary>
    /// Reads one note of a note file as NoteFileWriter writes it: the "=" record, the "a" record
    /// and the "&gt;" data lines (a line whose second field is "1" continues on the next one).
    /// </summary>
    internal class NoteParser
    {
        /// <summary>
        /// Finished data lines, filled by ReadNote with one entry for each line that ends a
        /// continuation chain.
        /// </summary>
        private readonly List<string> _body = new List<string>();
        private readonly List<string> _rawData = new List<string>();

        /// <summary>
        /// Checks More before reading Record, so a stream that has ended is never read.
        /// </summary>
        public static bool IsNoteHeader(Csv csv)
        {
            return csv.More && csv.Record.Name == SearchTokens.EqualsSign;
        }

        /// <summary>
        /// Expects csv to sit on a "=" record, as IsNoteHeader checks; this first record is
        /// consumed without testing its name.
        /// </summary>
        public void ReadNote(Csv csv)
        {
            CsvRecord record = csv.Record;
            _rawData.Add(record.Content);
            // A field that fails to parse leaves Id at 0, because TryParse sets its out argument
            // to the default on failure; Height and Width below behave the same way.
            int.TryParse(Field(record, 0), NumberStyles.Integer, CultureInfo.InvariantCulture, out Id);
            string scopeKey = Field(record, 2);
            // Field 1 names the kind of scope and decides which of PartNumber, ItemId or
            // PictureNumber takes field 2; any other code leaves all three at their defaults.
            switch (Field(record, 1))
            {
                case SearchTokens.PnCode: PartNumber = scopeKey; break;
                case SearchTokens.EnCode: ItemId = scopeKey; break;
                case SearchTokens.PiCode: int.TryParse(scopeKey, NumberStyles.Integer, CultureInfo.InvariantCulture, out PictureNumber); break;
            }
            // Field 3 must match SearchTokens.DateTimeFormat exactly; an empty or malformed stamp
            // gives DateTime.MinValue.
            if (!DateTime.TryParseExact(Field(record, 3), SearchTokens.DateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out TimeStamp))
                TimeStamp = DateTime.MinValue;
            int.TryParse(Field(record, 4), NumberStyles.Integer, CultureInfo.InvariantCulture, out Height);
            int.TryParse(Field(record, 5), NumberStyles.Integer, CultureInfo.InvariantCulture, out Width);
            HideCaption = Field(record, 6) == SearchTokens.OneText;
            csv.Next();

            // Set before the optional record, so a note without an "a" record reports Unknown.
            AnnotationType = FieldKind.Unknown;
            if (csv.More && csv.Record.Name == SearchTokens.LetterA)
            {
                record = csv.Record;
                _rawData.Add(record.Content);
                AnnotationType = ReadType(Field(record, 0));
                Category = Field(record, 2);
                Behaviour = ReadBehaviour(Field(record, 3));
                IsListNote = Field(record, 4) == SearchTokens.OneText;
                LanguageCode = Field(record, 5);
                Group = Field(record, 6);
                csv.Next();
            }
            else
            {
                _rawData.Add(string.Empty);
            }

            StringBuilder line = null;
            // Consumes every consecutive ">" record; the first record with another name ends the
            // note and stays current for the caller.
            while (csv.More && csv.Record.Name == SearchTokens.GreaterThanSign)
            {
                record = csv.Record;
                _rawData.Add(record.Content);
                if (line == null)
                    line = new StringBuilder();
                line.Append(Field(record, 0));
                // A field 1 equal to OneText marks a line that continues. For example, ">" records
                // with fields ("Hello ", OneText) and then ("world", "0") give the single body
                // line "Hello world".
                if (Field(record, 1) != SearchTokens.OneText)
                {
                    _body.Add(line.ToString());
                    line = null;
                }
                csv.Next();
            }
            // A chain whose last record still says OneText is added here instead of being dropped.
            if (line != null)
                _body.Add(line.ToString());
        }

        /// <summary>
        /// Turns a missing field into an empty string, so the comparisons and parses above never
        /// see null.
        /// </summary>
        private static string Field(CsvRecord record, int index)
        {
            return record.Field(index) ?? string.Empty;
        }

        private static FieldKind ReadType(string code)
        {
            // The code is upper-cased with the invariant culture before the comparison; an empty
            // or unmatched code gives Unknown.
            switch (code.ToUpperInvariant())
            {
                case SearchTokens.TxtCode: return FieldKind.Text;
                case SearchTokens.RefCode: return FieldKind.CrossReference;
                case SearchTokens.OptCode: return FieldKind.Filter;
                case SearchTokens.AdrCode: return FieldKind.Hyperlink;
                case SearchTokens.BmkCode: return FieldKind.Bookmark;
                case SearchTokens.MapCode: return FieldKind.FieldMapping;
                case SearchTokens.MacCode: return FieldKind.Macro;
                case SearchTokens.RedCode: return FieldKind.Redline;
                case SearchTokens.DdeCode: return FieldKind.ProgramExecution;
                case SearchTokens.ValCode: return FieldKind.Value;
                default: return FieldKind.Unknown;
            }
        }

        private static NoteBehaviour ReadBehaviour(string code)
        {
            // Matched exactly, with no case folding; any other value, including an empty field,
            // gives NotList.
            switch (code)
            {
                case SearchTokens.OneDigit: return NoteBehaviour.OnList;
                case SearchTokens.TwoDigit: return NoteBehaviour.OffList;
                case SearchTokens.ThreeDigit: return NoteBehaviour.CommentForList;
                default: return NoteBehaviour.NotList;
            }
        }

        public FieldKind AnnotationType;
        public int Id;
        public DateTime TimeStamp;
        /// <summary>
        /// The string fields start empty, so a note that lacks the matching field or record gives
        /// empty text and not null.
        /// </summary>
        public string PartNumber = string.Empty;
        public string ItemId = string.Empty;
        public int PictureNumber;
        public bool HideCaption;
        public int Height;
        public int Width;
        public string Category = string.Empty;
        public NoteBehaviour Behaviour;
        public bool IsListNote;
        public string LanguageCode = string.Empty;
        public string Group = string.Empty;

        /// <summary>The data lines, continuation lines joined.</summary>
        public IList<string> Body { get { return _body; } }

        /// <summary>The records as read: "=", "a", then the data lines.</summary>
        public IList<string> RawData { get { return _rawData; } }
    }
}
