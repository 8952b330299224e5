using System.Diagnostics.CodeAnalysis;

namespace Blocks
{
	/// <summary>The compression applied to a bitmap</summary>
    [SuppressMessage("Microsoft.Naming", "CA1714:FlagsEnumsShouldHavePluralNames", Justification = "The plurality of the singular values is wrong")]
	internal enum Compression
	{
		/// <summary>Performs tiff-ccitt-group-4 compression</summary>
		Group4,

		/// <summary>No compression wanted</summary>
		None,

		/// <summary>Performs Runlength-encoding compression</summary>
		RunLength,

		/// <summary>Performs jpeg compression</summary>
		Jpeg
	}
}
