namespace Catalogue.Publishing
{
	/// <summary>
	/// Contains the field name constants that are used in the delimited files.
	/// </summary>
	internal static class CsvTokens
	{
		/// <summary>
		/// Used with the invariant culture, so day and month names are English abbreviations.
		/// </summary>
		public const string DateFormat = "ddd MMM dd HH:mm:ss yyyy";
		public const string AnnoCategoryTag = "ANNO_CAT";
		public const string TimestampTag = "TIMESTAMP";
		public const char FieldSeparator = ',';
	}
}
