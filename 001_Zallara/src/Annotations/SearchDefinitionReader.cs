using System;
using System.Collections.Generic;
using Localization;
using Zallara.GalsaRen.Content;
using Zallara.GalsaRen.Content.File;
using Zallara.GalsaRen.Dom.Reader;
using Zallara.GalsaRen.Dom.Searching;
using Zallara.GalsaRen.Exceptions;

namespace Annotations
{
	/// <summary>
	/// Reads a search file definition
	/// </summary>
	internal class SearchDefinitionReader : ISearchKeyReader
	{
		#region Private fields

		private string _caption = string.Empty;
		private SearchMode _format;
		private string _nonNoises = string.Empty;

		private List<KeyValuePair<string, string>> _searchFields = new List<KeyValuePair<string, string>>();

		#endregion

		#region Public and static members

		/// <summary>
		/// Checks whether the content of the specified reader contains search file definition
		/// </summary>
		public static bool IsKeyRecord(Csv definitionReader)
		{
			// Only peeks at the current record; the reader is not advanced.
			return definitionReader.More && definitionReader.Record.UpperName == "KEY";
		}

		#endregion

		#region ISearchFileReader Members

		/// <summary>
		/// Performs the parsing of the supplied search file definition
		/// </summary>
		/// <param name="reader">Reader positioned at the search file definition</param>
		public void ReadDefinition(Csv reader)
		{
			// Order matters: a required KEY record, then an optional NON_NOISE_CHARACTERS record,
			// then any SEARCH_FIELD records. Each step consumes only its own records and stops at
			// the first other one.
			Read_DefinitionKey(reader);
			Read_NonNoiseCharacters(reader);
			Read_SearchFields(reader);
		}

		#endregion

		#region Private utility methods

		private void Read_DefinitionKey(Csv reader)
		{
			// A missing KEY record ends parsing with an exception.
			if (!reader.More || reader.Record.UpperName != "KEY")
			{
				throw new BookReadException(InstallerStrings.Exception_SearchReader_InvalidSearchDefinition);
			}

			this._caption = reader.Record.Field(0);
			// Any second field other than "LIST", ignoring case, an empty one included, gives
			// entry mode.
			if (string.Equals(reader.Record.Field(1), "LIST", StringComparison.OrdinalIgnoreCase))
			{
				this._format = SearchMode.List;
			}
			else
			{
				this._format = SearchMode.Entry;
			}

			reader.Next();
		}

		private void Read_NonNoiseCharacters(Csv reader)
		{
			if (reader.More && reader.Record.UpperName == "NON_NOISE_CHARACTERS")
			{
				this._nonNoises = reader.Record.Field(0);
				reader.Next();
			}
		}

		private void Read_SearchFields(Csv reader)
		{
			while (reader.More && reader.Record.UpperName == "SEARCH_FIELD")
			{
				// Names are lower-cased; an empty caption falls back to the name. Duplicate names
				// are kept.
				string fieldName = reader.Record.Field(0).ToLowerInvariant();
				string fieldCaption = reader.Record.Field(1);

				this._searchFields.Add(new KeyValuePair<string, string>(fieldName, string.IsNullOrEmpty(fieldCaption) ? fieldName : fieldCaption));

				reader.Next();
			}
		}

		#endregion

		#region ISearchKeyReader Members

		/// <summary>
		/// The title of the search key.
		/// </summary>
		public string Caption
		{
			get { return this._caption; }
		}

		public SearchFieldType FieldType
		{
			get
			{
				SearchFieldType type = SearchFieldType.Entry;

				switch (this._format)
				{
					case SearchMode.List:
						type = SearchFieldType.List;
						break;

					default:
						break;
				}

				return type;
			}
		}
		/// <summary>
		/// The non noise characters for this search file definition.
		/// </summary>
		public string NonNoiseCharacters
		{
			get { return this._nonNoises; }
		}

		/// <summary>
		/// A list of key pair values defining the names and captions of the search fields.  Key = Name and Value = Caption
		/// </summary>
		public IEnumerable<KeyValuePair<string, string>> SearchFields
		{
			get { return this._searchFields; }
		}

		public IEnumerable<BaseException> Errors
		{
			// Always empty; a new list is returned on each call.
			get { return new List<BaseException>(0); }
		}

		#endregion
	}

	internal enum SearchMode
	{
		Entry = 0, List = 1
	}

	internal enum IndexKind
	{
		PartsIndex = 0, EntryFieldIndex = 1, ListFieldIndex = 2, UniqueListFieldIndex = 3, HtmlIndex = 4
	}
}
