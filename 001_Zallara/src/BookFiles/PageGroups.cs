/*
 * Holds small record readers and list wrappers for page references, text pairs, option coordinates
 * and skipped blocks, plus the field index readers. Each list's ReadRecords or ReadOptions reads
 * count records back to back from the current stream position, and Resolve then looks up their
 * strings. FieldIndex.Create picks a reader from the file version and index kind. The Load of
 * NamedFieldIndex and of StandardFieldIndex fills three parallel lists of equal length: keys,
 * value strings and value numbers.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using Annotations;
using App.Installer;
using Book;
using BookFiles;
using Catalogue.Publishing;
using EmbeddedData;
using FieldListReaders;
using FilterReaders;
using Headers;

#region PageGroups

namespace BookFiles
{
	/// <summary>
	/// Pairs a reference text with a page index, and only the text needs Resolve.
	/// </summary>
	internal class ReferenceRecord
	{
		private readonly int _textOffset;
		public string referenceText;
		public int pageIndex;

		public ReferenceRecord(BinaryReader content)
		{
			_textOffset = content.ReadInt32();
			// Six bytes: a 32-bit text offset and an unsigned 16-bit page index.
			pageIndex = content.ReadUInt16();
		}

		public void Resolve(CatalogIndex stringsMap)
		{
			referenceText = stringsMap.GetString(_textOffset);
		}
	}

	/// <summary>
	/// Two strings stored as offsets, 16-bit each in version 1 and 32-bit each otherwise.
	/// </summary>
	internal class TextPairRecord
	{
		private readonly int _firstOffset;
		private readonly int _secondOffset;
		public string firstText;
		public string secondText;

		public TextPairRecord(BinaryReader content, int Version)
		{
			if (Version == 1)
			{
				_firstOffset = content.ReadInt16();
				_secondOffset = content.ReadInt16();
			}
			else
			{
				_firstOffset = content.ReadInt32();
				_secondOffset = content.ReadInt32();
			}
		}

		public void Resolve(CatalogIndex stringsMap)
		{
			firstText = stringsMap.GetString(_firstOffset);
			secondText = stringsMap.GetString(_secondOffset);
		}

		/// <summary>
		/// Adds each string to the strings map and writes the value AddString returns, first string
		/// then second.
		/// </summary>
		public static void Write(CatalogIndex stringsMap, BinaryWriter writer, string first, string second)
		{
			writer.Write(stringsMap.AddString(first));
			writer.Write(stringsMap.AddString(second));
		}

		/// <summary>
		/// Byte size of one pair in the 32-bit layout, two 4-byte offsets.
		/// </summary>
		public static int PairSize = 8;
	}
}

namespace FilterReaders
{
	internal class CoordinateRecord
	{
		public int Column;
		public int Row;

		/// <summary>
		/// Column comes first in the stream, then Row, each an unsigned 16-bit value in the range 0
		/// to 65535.
		/// </summary>
		public CoordinateRecord(BinaryReader content)
		{
			Column = content.ReadUInt16();
			Row = content.ReadUInt16();
		}
	}

	/// <summary>
	/// Reads count SearchRecords in stream order, passing each the record length, then resolves all
	/// their strings in one pass.
	/// </summary>
	internal class OptionList : System.Collections.Generic.List<SearchRecord>
	{
		public void ReadOptions(BinaryReader content, int count, int recordLength)
		{
			Capacity = count;

			for (int i = count; i > 0; i--)
			{
				Add(new SearchRecord(content, recordLength) );
			}
		}

		public void Resolve(CatalogIndex stringsMap)
		{
			foreach (SearchRecord O in this)
			{
				O.ResolveStrings(stringsMap);
			}
		}
	}
}

namespace Book
{
	/// <summary>
	/// The coordinate list that PageRecord.Resolve scans to attach options to pages.
	/// </summary>
	internal class PageContext : System.Collections.Generic.List<CoordinateRecord>
	{
		public void ReadRecords(BinaryReader content, int count)
		{
			Capacity = count;

			for (int i = count; i > 0; i--)
			{
				Add(new CoordinateRecord(content) );
			}
		}
	}

	/// <summary>
	/// Consumes a 6-byte record without keeping any of it.
	/// </summary>
	internal class Block
	{
		public Block(BinaryReader content)
		{
			content.BaseStream.Seek(6, SeekOrigin.Current);
		}
	}
}

namespace App.Installer
{
	internal class TextPairList : System.Collections.Generic.List<TextPairRecord>
	{
		public void ReadRecords(BinaryReader content, int count, int Version)
		{
			Capacity = count;

			for (int i = count; i > 0; i--)
			{
				Add(new TextPairRecord(content, Version) );
			}
		}

		public void Resolve(CatalogIndex stringsMap)
		{
			foreach (TextPairRecord O in this)
			{
				O.Resolve(stringsMap);
			}
		}
	}

	/// <summary>
	/// Field index for version-1 files, where each 16-byte entry holds offsets for part number,
	/// description, page name and sort name into a string block.
	/// </summary>
	internal class NamedFieldIndex : FieldIndex
	{
		private CatalogIndex _strings;
		private string _fieldName;
		private List<string> _keys = new List<string>();
		private List<string> _valueStrings = new List<string>();
		private List<int> _valueInts = new List<int>();

		public NamedFieldIndex(Encoding encoding, string fieldName)
		{
			_strings = new CatalogIndex(encoding);
			_fieldName = fieldName;
		}

		public override List<string> Keys { get { return _keys; } }

		public override List<string> ValueStrings { get { return _valueStrings; } }

		public override List<int> ValueInts { get { return _valueInts; } }

		public override void Load(BinaryReader reader, PageReferenceIndex pages)
		{
			int count = reader.ReadInt32();
			int length = reader.ReadInt32();
			// Rejects a count that could not fit in the remaining bytes at 16 per entry, before
			// the array is allocated.
			if (count < 0 || count > (reader.BaseStream.Length - reader.BaseStream.Position) / 16)
				throw new InvalidDataException("Field index entry count is out of range.");
			SortEntry[] entries = new SortEntry[count];

			// the string block follows the fixed size entries
			long start = reader.BaseStream.Position;
			// Reading the strings first lets the entry loop resolve page and name offsets at once,
			// after which the stream is rewound to the first entry. When the loop ends the stream
			// stands at the start of the string block, not past it.
			reader.BaseStream.Position = start + count * 16L;
			_strings.ReadBlock(reader, length, 1);
			reader.BaseStream.Position = start;

			for (int i = 0; i < count; i++)
			{
				int partNumber = reader.ReadInt32();
				int description = reader.ReadInt32();
				int page = reader.ReadInt32();
				int name = reader.ReadInt32();
				// An entry whose part number is -1 keeps default values: zero offsets, sort order
				// 0 and a null name. It is still sorted and emitted.
				if (partNumber != -1)
				{
					entries[i].descriptionOffset = description;
					entries[i].partNumberOffset = partNumber;
					entries[i].sortOrder = pages.GetPageIndex(_strings.GetString(page));
					entries[i].sortName = _strings.GetString(name);
				}
			}

			// Orders by page index, then by name ignoring case, so pages 5 "b", 2 "z", 5 "A" sort
			// as 2 "z", 5 "A", 5 "b".
			Array.Sort(entries, new KeyComparer());

			// The field name decides what each sorted entry contributes. "PART NUMBER" and
			// "DESCRIPTION" use that text as both key and value string. Any other name uses the
			// sort name as key and the page index as value number.
			switch (_fieldName.ToUpperInvariant())
			{
				case "PART NUMBER":
					foreach (SortEntry entry in entries)
					{
						_keys.Add(_strings.GetString(entry.partNumberOffset));
						_valueStrings.Add(_strings.GetString(entry.partNumberOffset));
						_valueInts.Add(0);
					}
					return;
				case "DESCRIPTION":
					foreach (SortEntry entry in entries)
					{
						_keys.Add(_strings.GetString(entry.descriptionOffset));
						_valueStrings.Add(_strings.GetString(entry.descriptionOffset));
						_valueInts.Add(0);
					}
					return;
				default:
					foreach (SortEntry entry in entries)
					{
						_keys.Add(entry.sortName);
						_valueStrings.Add(null);
						_valueInts.Add(entry.sortOrder);
					}
					return;
			}
		}

		private sealed class KeyComparer : IComparer<SortEntry>
		{
			public int Compare(SortEntry x, SortEntry y)
			{
				int result = x.sortOrder - y.sortOrder;
				if (result == 0)
					result = string.Compare(x.sortName, y.sortName, StringComparison.OrdinalIgnoreCase);
				return result;
			}
		}

		private struct SortEntry
		{
			public int partNumberOffset;
			public int descriptionOffset;
			public int sortOrder;
			public string sortName;
		}
	}
}

namespace Headers
{
	/// <summary>
	/// Base for field index readers, whose three lists are read after Load.
	/// </summary>
	internal abstract class FieldIndex
	{
		public abstract List<string> Keys { get; }

		public abstract List<string> ValueStrings { get; }

		public abstract List<int> ValueInts { get; }

		public abstract void Load(BinaryReader reader, PageReferenceIndex pages);

		/// <summary>
		/// Version 1 always gets NamedFieldIndex whatever the kind. Otherwise the kind chooses the
		/// reader, with parts indexes split between version 2 and later versions, and unknown kinds
		/// falling back to StandardFieldIndex.
		/// </summary>
		public static FieldIndex Create(Encoding encoding, int version, IndexKind kind, string fieldName)
		{
			if (version == 1)
				return new NamedFieldIndex(encoding, fieldName);

			switch (kind)
			{
				case IndexKind.PartsIndex:
					if (version == 2)
						return new FieldTable(encoding, fieldName);
					return new EncodedLookup(encoding);
				case IndexKind.ListFieldIndex:
					return new KeyValueReader(encoding);
				case IndexKind.UniqueListFieldIndex:
					return new IndexedLookup(encoding);
				case IndexKind.HtmlIndex:
					return new IndexTableReader(encoding);
				default:
					return new StandardFieldIndex(encoding);
			}
		}
	}
}

namespace FieldListReaders
{
	/// <summary>
	/// Reads an optional string block and an optional key table, each introduced by a 16-bit tag.
	/// </summary>
	internal class StandardFieldIndex : FieldIndex
	{
		private int _count;
		private CatalogIndex _strings;
		private List<string> _keys;
		private List<string> _valueStrings;
		private List<int> _valueInts;

		public StandardFieldIndex(Encoding encoding)
		{
			_strings = new CatalogIndex(encoding);
		}

		public override List<string> Keys { get { return _keys; } }

		public override List<string> ValueStrings { get { return _valueStrings; } }

		public override List<int> ValueInts { get { return _valueInts; } }

		public override void Load(BinaryReader reader, PageReferenceIndex pages)
		{
			// Tag 2 starts a string block with a 16-bit character type and a 32-bit length.
			// Whenever data remains the tag's two bytes are consumed, whether or not it matches.
			if (reader.BaseStream.Position < reader.BaseStream.Length && reader.ReadInt16() == 2)
			{
				int charType = reader.ReadUInt16();
				int length = reader.ReadInt32();
				_strings.ReadBlock(reader, length, charType);
			}

			// Tag 1 starts the key table: two padding bytes, a 32-bit count, then that many 32-bit
			// key offsets into the string block. Every value string is null and every value number
			// is 0.
			if (reader.BaseStream.Position < reader.BaseStream.Length && reader.ReadInt16() == 1)
			{
				// next two bytes are padding
				reader.BaseStream.Seek(2, SeekOrigin.Current);
				_count = reader.ReadInt32();
				// Bounds the count by the remaining bytes at 4 per key before any list is sized.
				if (_count < 0 || _count > (reader.BaseStream.Length - reader.BaseStream.Position) / 4)
					throw new InvalidDataException("Field index key count is out of range.");
				_keys = new List<string>(_count);
				_valueStrings = new List<string>(_count);
				_valueInts = new List<int>(_count);

				for (int i = _count; i > 0; i--)
				{
					_keys.Add(_strings.GetString(reader.ReadInt32()));
					_valueStrings.Add(null);
					_valueInts.Add(0);
				}
				return;
			}

			// Without a key table, all three lists are empty rather than null.
			_keys = new List<string>();
			_valueStrings = new List<string>();
			_valueInts = new List<int>();
		}
	}
}

#endregion
