/*
 * Declares two enums in separate namespaces with identical members and numeric values.
 */
namespace FieldListReaders
{
	internal enum ContentFormat
	{
		None = 0, Lzw = 1, Crusher = 2
	}
}

namespace BookFiles
{
	internal enum CompressionScheme
	{
		None = 0, Lzw = 1, Crusher = 2
	}
}
