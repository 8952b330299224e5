/*
 * Builds readers for GTI entries, either read from a stream or, if none were read, taken from the
 * first catalogue record that has an empty type and a .gti name, then lets each reader add
 * embedded objects from the catalogue.
 */
using System;
using System.Collections.Generic;
using System.IO;

using BookFiles;
using EmbeddedData;

namespace Blocks
{
	internal class GtiEntryList : List<EmbeddedObjectReader>
	{
		public void LoadEntries( BinaryReader reader, int count )
		{
			this.Capacity = (int)Math.Max( (long)this.Count, Math.Min( (long)count, reader.BaseStream.Length - reader.BaseStream.Position ) );
			for( int i = count; i > 0; i-- )
			{
				this.Add( new EmbeddedObjectReader( reader ) );
			}
		}

		public void LoadGtiEntries( EmbeddedObjectList catalogue )
		{
			if( this.Count == 0 )
			{
				for( int i = 0; i < catalogue.Count; i++ )
				{
					EmbeddedObjectRecord o = catalogue[ i ];
					// A non-null empty Type is what ReadFromTable sets when the type string has no
					// comma.
					if( o.Type != null && o.Type.Length == 0 )
					{
						if( string.Equals( Path.GetExtension( o.Name ), ".gti", StringComparison.OrdinalIgnoreCase ) )
						{
							this.Add( new EmbeddedObjectReader( i ) );
							break;
						}
					}
				}
			}

			foreach( EmbeddedObjectReader reader in this )
			{
				reader.AddEmbeddedObjects( catalogue );
			}
		}
	}
}
