using System.Collections.Generic;

namespace Book
{
	/// <summary>
	/// The kinds of resource images defined and interpreted by the binary files.
	/// </summary>
	internal enum ImageKind { Raster = 0, Vector = 1 }

	internal class LookupTables
	{
		/// <summary>
		/// Static field without initializer; null until something assigns it.
		/// </summary>
		internal static Dictionary<string, int> FieldIndexes;
	}
}
