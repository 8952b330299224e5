/*
 * Reads embedded object records from a stream, resolves their names from a string table and
 * indexes them by name; Load, then ReadAll, must run before GetCName finds anything.
 */
using System;
using System.Collections.Generic;
using System.IO;

using EmbeddedData;
using FieldListReaders;
using Zallara.GalsaRen.Dom.Reader;

namespace Blocks
{
	internal class EmbeddedObjectList : List<EmbeddedObjectRecord>
	{
		public void Load( BinaryReader reader, int count, int recordLength )
		{
			// Preallocation is capped at the bytes left in the stream, so a corrupt count cannot
			// force a huge allocation, and never drops below Count.
			this.Capacity = (int)Math.Max( (long)this.Count, Math.Min( (long)count, reader.BaseStream.Length - reader.BaseStream.Position ) );
			for( int i = count; i > 0; i-- )
			{
				this.Add( new EmbeddedObjectRecord( reader, recordLength ) );
			}
		}

		public void ReadAll( CatalogIndex stringTable )
		{
			foreach( EmbeddedObjectRecord entry in this )
			{
				entry.ReadFromTable( stringTable );
				// Keys use forward slashes and ignore case, so "a\B" and "a/b" hit one entry; a
				// later duplicate replaces the earlier one.
				embeddedObjects[entry.Name.Replace( "\\", "/" ) ] = entry;
			}
		}

		public string GetCName( string filename )
		{
			IEmbeddedObjectReader reader;
			if( !this.embeddedObjects.TryGetValue( filename, out reader ) )
				return string.Empty;

			return reader.CName;
		}

		private Dictionary<string, IEmbeddedObjectReader> embeddedObjects = new Dictionary<string, IEmbeddedObjectReader>( StringComparer.OrdinalIgnoreCase );
	}
}
