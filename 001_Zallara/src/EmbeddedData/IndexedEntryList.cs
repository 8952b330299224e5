/*
 * Reads count field records in order from a stream into this list, preallocating no more than the
 * bytes left.
 */
using System;
using System.Collections.Generic;
using System.IO;

using FilterReaders;

namespace EmbeddedData
{
	internal class IndexedEntryList : List<FieldRecord>
	{
		public void Load( BinaryReader reader, int count )
		{
			this.Capacity = (int)Math.Max( (long)this.Count, Math.Min( (long)count, reader.BaseStream.Length - reader.BaseStream.Position ) );
			for( int i = count; i > 0; i-- )
			{
				this.Add( new FieldRecord( reader ) );
			}
		}
	}
}
