// Stand-in for the viewer engine's CSV text files (Zallara.GalsaRen.Content.File.Csv, CsvRecord): one
// record per line, "name,field0,field1,...". Fields holding a comma, quote or line break, or with outer
// spaces, are written in double quotes with inner quotes doubled.
using System;
using System.Collections.Generic;
using System.Text;

namespace Zallara.GalsaRen.Content.File
{
    /// <summary>
    /// Records of a CSV text. Read: More/Record/Next walk the records. Write: fill Record and call Next to
    /// commit it, or Add whole records; Content gives the text and RecordIndex the records committed.
    /// </summary>
    public class Csv
    {
        private const string NewLine = "\r\n";
        private readonly List<CsvRecord> _records = new List<CsvRecord>();
        private CsvRecord _pending;
        private int _index;

        public Csv()
        {
        }

        /// <summary>Parses text; blank lines are skipped. trimFields trims spaces around unquoted fields.</summary>
        public Csv(string content, bool trimFields)
        {
            foreach (string line in (content ?? string.Empty).Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None))
                if (line.Trim().Length > 0)
                    _records.Add(new CsvRecord(line, trimFields));
        }

        public bool More
        {
            get { return _index < _records.Count; }
        }

        /// <summary>The current record; after the last one, the record being built.</summary>
        public CsvRecord Record
        {
            get
            {
                if (_index < _records.Count)
                    return _records[_index];
                return _pending ?? (_pending = new CsvRecord());
            }
        }

        public int RecordIndex
        {
            get { return _index; }
        }

        public void Next()
        {
            if (_index >= _records.Count)
            {
                _records.Add(_pending ?? new CsvRecord());
                _pending = null;
            }
            _index++;
        }

        public void Add(CsvRecord record)
        {
            _records.Add(record);
            _index = _records.Count;
        }

        /// <summary>Every record as a line, each ended by CR LF.</summary>
        public string Content
        {
            get
            {
                StringBuilder text = new StringBuilder();
                foreach (CsvRecord record in _records)
                    text.Append(record.Content).Append(NewLine);
                return text.ToString();
            }
        }
    }

    /// <summary>A record: its name (first field) and the fields after it.</summary>
    public class CsvRecord
    {
        private readonly List<string> _fields = new List<string>();
        private string _name;
        private string _line;

        public CsvRecord()
        {
        }

        /// <summary>Parses one line; Content keeps the line as given until the record is changed.</summary>
        public CsvRecord(string line, bool trimFields)
        {
            _line = line ?? string.Empty;
            List<string> parts = Split(_line, trimFields);
            _name = parts[0];
            _fields.AddRange(parts.GetRange(1, parts.Count - 1));
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; _line = null; }
        }

        public string UpperName
        {
            get { return _name == null ? string.Empty : _name.ToUpperInvariant(); }
            set { Name = value; }
        }

        /// <summary>The field after the name at index; null when absent.</summary>
        public string this[int index]
        {
            get { return index >= 0 && index < _fields.Count ? _fields[index] : null; }
        }

        /// <summary>The field after the name at index; empty when absent.</summary>
        public string Field(int index)
        {
            return this[index] ?? string.Empty;
        }

        public void AddField(string value)
        {
            _fields.Add(value ?? string.Empty);
            _line = null;
        }

        /// <summary>The record as one line; a null name is left out.</summary>
        public string Content
        {
            get
            {
                if (_line != null)
                    return _line;
                StringBuilder text = new StringBuilder();
                if (_name != null)
                    text.Append(Quote(_name));
                for (int i = 0; i < _fields.Count; i++)
                {
                    if (i > 0 || _name != null)
                        text.Append(',');
                    text.Append(Quote(_fields[i]));
                }
                return text.ToString();
            }
        }

        public override string ToString()
        {
            return Content;
        }

        private static string Quote(string value)
        {
            if (value.Length == 0 || (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 && value.Trim().Length == value.Length))
                return value;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        private static List<string> Split(string line, bool trimFields)
        {
            List<string> parts = new List<string>();
            StringBuilder field = new StringBuilder();
            bool quoted = false, wasQuoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (quoted)
                {
                    if (c != '"')
                        field.Append(c);
                    else if (i + 1 < line.Length && line[i + 1] == '"')
                        field.Append(line[++i]);
                    else
                        quoted = false;
                }
                else if (c == '"' && field.ToString().Trim().Length == 0)
                {
                    field.Length = 0;
                    quoted = wasQuoted = true;
                }
                else if (c == ',')
                {
                    parts.Add(Finish(field, trimFields, wasQuoted));
                    wasQuoted = false;
                }
                else if (!wasQuoted || !char.IsWhiteSpace(c))
                {
                    field.Append(c);
                }
            }
            parts.Add(Finish(field, trimFields, wasQuoted));
            return parts;
        }

        private static string Finish(StringBuilder field, bool trimFields, bool wasQuoted)
        {
            string value = field.ToString();
            field.Length = 0;
            return trimFields && !wasQuoted ? value.Trim() : value;
        }
    }
}
