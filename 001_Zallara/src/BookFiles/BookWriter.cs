/*
 * Writes a book definition into targetDirectory/publisherCode/bookFileName as two files, a binary
 * book.bbi and a text book.def that holds the raw contents. book.bbi holds a version 3 "BBI"
 * header, a zero uint and then a payload block. The compressor of that payload receives a string
 * table followed by chunks for the publisher pair, the book file name and contents, an attribute
 * dictionary and the book code. Each chunk starts with a ushort type, a ushort record size and a
 * uint count of one.
 */
using System.IO;
using System.Text;

using Archive;
using Blocks;
using FieldListReaders;
using Zallara.GalsaRen.Content;

namespace BookFiles
{
	internal static class BookWriter
	{
		public static void WriteBook(Encoding encoding, string targetDirectory, string bookFileName, string bookContents, Zallara.GalsaRen.Provider.Persist.Book bookDoc)
		{
			// For example, target "out", publisher "P1" and file "b1" give the nested path out,
			// P1, b1.
			string bookDirectory=Path.Combine(Path.Combine(targetDirectory, bookDoc.PublisherCode), bookFileName);
			// Passed empty, so the attribute chunk carries no entries.
			System.Collections.Generic.Dictionary<string, string> properties=new System.Collections.Generic.Dictionary<string, string>();
			BookWriter.WriteBookDefinition(encoding, bookDirectory, bookFileName, bookContents, bookDoc.BookCode, bookDoc.PublisherCode, bookDoc.PublisherDescription, properties);
			WriteADaptedBookDefinition(encoding, bookDirectory, bookContents);
		}
		#region ADAPT

		private static void WriteBookDefinition(Encoding encoding, string bookDirectory, string bookFileName, string bookContents, string bookCode, string publisherCode, string publisherDescription, 
																							System.Collections.Generic.IDictionary<string, string> properties)
		{
			CatalogIndex index=new CatalogIndex(encoding);
			BookPayload payload=new BookPayload();

			SafeIO.CreateDirectory(bookDirectory);

			// FileMode.Create replaces an existing book.bbi.
			using (FileStream fileStream=new FileStream(Path.Combine(bookDirectory, "book.bbi"), FileMode.Create))
			{
				using (BinaryWriter binaryWriter=new BinaryWriter(fileStream))
				{
					WriteHeader(binaryWriter, 3);
					// The strings fill the payload's compressor before WriteBytes writes the
					// payload, so the header comes first in the file and the payload block follows
					// it.
					WriteBookStrings(payload.Compressor, index, bookFileName, bookContents, bookCode, publisherCode, publisherDescription, properties);
					WriteBytes(binaryWriter, payload);
					binaryWriter.Close();
				}
				fileStream.Close();
			}
		}
		private static void WriteHeader(BinaryWriter binaryWriter, int version)
		{
			BookHeader persistHeader=new BookHeader("BBI", version);
			persistHeader.WriteHeader(binaryWriter);
		}
		private static void WriteADaptedBookDefinition(Encoding encoding, string bookDirectory, string bookContents)
		{
			SafeIO.CreateDirectory(bookDirectory);

			// book.def is written in the given encoding and replaces any existing file.
			using (FileStream fileStream=new FileStream(Path.Combine(bookDirectory, "book.def"), FileMode.Create))
			{
				using (StreamWriter streamWriter=SafeIO.CreateStreamWriter(fileStream, encoding))
				{
					SafeIO.WriteLine(streamWriter, bookContents); 
				}
			}
		}
		#endregion

		private static void WriteBytes(BinaryWriter binaryWriter, BookPayload payload)
		{
			// A zero uint comes before the payload block.
			binaryWriter.Write((uint)0);
			payload.WriteBlock(binaryWriter, null);
		}
		private static void WriteBookStrings(BinaryWriter compressor, CatalogIndex index, string bookFileName, string bookContents, string bookCode, string publisherCode, string publisherDescription, 
																							System.Collections.Generic.IDictionary<string, string> properties)
		{
			using (MemoryStream memoryStream=new MemoryStream())
				{
					using (BinaryWriter binaryWriter=new BinaryWriter(memoryStream))
					{
						// Chunk type 5 carries the publisher code and description pair.
						binaryWriter.Write((ushort)5);
						binaryWriter.Write((ushort)TextPairRecord.PairSize);
						binaryWriter.Write((uint)1); //number of objects in this chunk

						TextPairRecord.Write(index, binaryWriter, publisherCode, publisherDescription);

						binaryWriter.Write((ushort)6);
						binaryWriter.Write((ushort)NameRecord.GetSize(bookFileName, bookContents, string.Empty));
						binaryWriter.Write((uint)1); //number of objects in this chunk
						NameRecord.Write(index, binaryWriter, bookFileName, bookContents, string.Empty);
            			// Four 0xFF bytes follow the name record in chunk types 6 and 16.
            			binaryWriter.Write((byte)0xFF);
            			binaryWriter.Write((byte)0xFF);
            			binaryWriter.Write((byte)0xFF);
            			binaryWriter.Write((byte)0xFF);					

						binaryWriter.Write((ushort)1);
						binaryWriter.Write((ushort)global::Book.DictionaryWriter.GetAttributesSize(properties));
						binaryWriter.Write((uint)1); //number of objects in this chunk
						global::Book.DictionaryWriter.WriteAttributes(index, binaryWriter, properties);

						binaryWriter.Write((ushort)16);
						binaryWriter.Write((ushort)NameRecord.GetSize(bookCode, string.Empty, string.Empty));
						binaryWriter.Write((uint)1); //number of objects in this chunk
						NameRecord.Write(index, binaryWriter, bookCode, string.Empty, string.Empty);
            			binaryWriter.Write((byte)0xFF);
            			binaryWriter.Write((byte)0xFF);
            			binaryWriter.Write((byte)0xFF);
            			binaryWriter.Write((byte)0xFF);	

						// The index is filled while the records are written, so the table can only
						// be written after all of them; buffering the chunks in memoryStream lets
						// their bytes follow the table in the compressor.
						index.WriteTable(compressor, BookHandle.BookStringNames.BookStrings);
						compressor.Write(((MemoryStream)binaryWriter.BaseStream).ToArray());
						}
				}
		}
	}
}
