/*
 * Provides three FieldIndex implementations with parallel Keys, ValueInts and ValueStrings lists.
 * EmptyLookupTable reads nothing and keeps empty lists. EncodedLookup and IndexedLookup read an
 * optional string block tagged 2, then an optional entry table tagged 1, resolving keys through a
 * CatalogIndex built with the constructor's encoding; they differ in entry layout and in what
 * ValueInts holds. Their lists are null until Load runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using App.Installer;
using FieldListReaders;
using Headers;

namespace Book
{
	internal class EmptyLookupTable : FieldIndex
	{
		public override List<string> Keys
		{
			get { return keys; }
		}

		public override List<int> ValueInts
		{
			get { return valueInts; }
		}

		public override List<string> ValueStrings
		{
			get { return valueStrings; }
		}

		/// <summary>
		/// Ignores both arguments, so the lists stay empty.
		/// </summary>
		public override void Load( BinaryReader reader, PageReferenceIndex index )
		{
		}

		private List<string> keys = new List<string>( );
		private List<int> valueInts = new List<int>( );
		private List<string> valueStrings = new List<string>( );
	}
}

namespace EmbeddedData
{
	internal class EncodedLookup : FieldIndex
	{
		public EncodedLookup( Encoding encoding )
		{
			stringMap = new CatalogIndex( encoding );
		}

		public override List<string> Keys
		{
			get { return keys; }
		}

		public override List<string> ValueStrings
		{
			get { return valueStrings; }
		}

		public override List<int> ValueInts
		{
			get { return valueInts; }
		}

		public override void Load( BinaryReader reader, PageReferenceIndex index )
		{
			// A tag is read only while bytes remain; a tag other than 2 is still consumed, so the
			// next check reads the two bytes after it.
			if( reader.BaseStream.Position < reader.BaseStream.Length && reader.ReadInt16( ) == 2 )
			{
				int size = reader.ReadUInt16( );
				int stringStreamByteSize = reader.ReadInt32( );
				stringMap.ReadBlock( reader, stringStreamByteSize, size );
			}

			if( reader.BaseStream.Position < reader.BaseStream.Length && reader.ReadInt16( ) == 1 )
			{
				reader.BaseStream.Seek( 2, SeekOrigin.Current ); // reserved
				int count = reader.ReadInt32( );
				// Each entry takes four bytes, so capacity is bounded by remaining bytes divided
				// by 4: count 1000 with 40 bytes left preallocates 10. A negative count gives 0
				// and the loop does not run.
				int capacity = (int)Math.Max( 0L, Math.Min( (long)count, ( reader.BaseStream.Length - reader.BaseStream.Position ) / 4 ) );
				keys = new List<string>( capacity );
				valueStrings = new List<string>( capacity );
				valueInts = new List<int>( capacity );

				for( int i = count; i > 0; i-- ) // data entries
				{
					// Each entry is a 16-bit value, then a 16-bit string-block offset for the key;
					// null ValueStrings keep the three lists aligned.
					valueInts.Add( reader.ReadUInt16( ) );
					valueStrings.Add( null );
					keys.Add( stringMap.GetString( reader.ReadUInt16( ) ) );
				}
			}
			else
			{
				// Without an entry table the lists are reset to empty, even when a string block
				// was read.
				keys = new List<string>( );
				valueStrings = new List<string>( );
				valueInts = new List<int>( );
			}
		}

		private CatalogIndex stringMap;
		private List<string> keys;
		private List<string> valueStrings;
		private List<int> valueInts;

	}
}

namespace BookFiles
{
	internal class IndexedLookup : FieldIndex
	{
		public IndexedLookup( Encoding encoding )
		{
			stringMap = new CatalogIndex( encoding );
		}

		public override List<string> Keys
		{
			get { return keys;}
		}

		public override List<string> ValueStrings
		{
			get { return valueStrings; }
		}

		public override List<int> ValueInts
		{
			get { return valueInts; }
		}

		public override void Load( BinaryReader reader, PageReferenceIndex index )
		{
			if( reader.BaseStream.Position < reader.BaseStream.Length && reader.ReadInt16( ) == 2 )
			{
				int size = reader.ReadUInt16( );
				int stringStreamByteSize = reader.ReadInt32( );
				stringMap.ReadBlock( reader, stringStreamByteSize, size );
			}

			if( reader.BaseStream.Position < reader.BaseStream.Length && reader.ReadInt16( ) == 1 )
			{
				reader.BaseStream.Seek( 2, SeekOrigin.Current ); // reserved
				int count = reader.ReadInt32( );
				int capacity = (int)Math.Max( 0L, Math.Min( (long)count, ( reader.BaseStream.Length - reader.BaseStream.Position ) / 4 ) );
				keys = new List<string>( capacity );
				valueStrings = new List<string>( capacity );
				valueInts = new List<int>( capacity );

				for( int i = 0; i < count; i++ ) // data entries
				{
					// Each entry is only a 32-bit string offset, and ValueInts holds the entry's
					// position, so entry 3 gets value 3.
					int pos = reader.ReadInt32( );
					keys.Add( stringMap.GetString( pos ) );
					valueStrings.Add( null );
					valueInts.Add( i );
				}
			}
			else
			{
				keys = new List<string>( );
				valueStrings = new List<string>( );
				valueInts = new List<int>( );
			}
		}

		private CatalogIndex stringMap;
		private List<string> keys;
		private List<string> valueStrings;
		private List<int> valueInts;
		
	}
}
