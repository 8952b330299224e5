/*
 * Holds one embedded object's string-table offsets, read from a 4- or 8-byte record, and once
 * ReadFromTable runs, exposes its type, file name and display name and maps the type to a DOM
 * embedded object. ReadFromTable must come first, since the strings are null until then.
 */
using System.Collections.Generic;
using System.IO;

using FieldListReaders;
using Zallara.GalsaRen.Common.Collections;
using Zallara.GalsaRen.Dom.EmbeddedObjects;
using Zallara.GalsaRen.Dom.Reader;
using Zallara.GalsaRen.Exceptions;

namespace EmbeddedData
{
	internal class EmbeddedObjectRecord : IEmbeddedObjectReader, IDomReader
	{
		private const string TYPE_URLFILTER = "URLFILTER";
		private const string TYPE_WEBSITE = "WEBSITE";
		private const string TYPE_WEBLOGIN = "WEBLOGIN";

		private string type;
		private string filename;
		private string cName;
		private int nameOffset;
		private int fileTypeOffset;

		public EmbeddedObjectRecord( BinaryReader content, int recordLength )
		{
			// Any length other than 4 reads a second offset for the type string; the 4-byte form
			// sets it to -1.
			if( recordLength == 4 )
			{
				nameOffset = content.ReadInt32( );
				fileTypeOffset = -1;
			}
			else
			{
				nameOffset = content.ReadInt32( );
				fileTypeOffset = content.ReadInt32( );
			}
		}

		public IEmbeddedObject DomEmbeddedObject
		{
			get
			{
				// Matching ignores case; an empty or unknown type yields a plain EmbeddedFile.
				switch( type.ToUpperInvariant( ) )
				{
					case TYPE_URLFILTER:
						return new EmbeddedUrlFilter( this );
					case TYPE_WEBSITE:
						return new EmbeddedWebsiteLink( this );
					case TYPE_WEBLOGIN:
						return new EmbeddedWebLogOn( this );
					default:
						return new EmbeddedFile( this );
				}
			}
		}

		public void ReadFromTable( CatalogIndex stringTable )
		{
			string fileType = stringTable.GetString( fileTypeOffset );
			// The string splits at its first comma: "WEBSITE,home.url" gives type WEBSITE and name
			// home.url, with CName from nameOffset; without a comma the type is empty and both
			// names come from nameOffset.
			int firstComma = fileType.IndexOf( ',' );
			if( firstComma >= 0 )
			{
			    type = fileType.Substring( 0, firstComma );
				filename = fileType.Substring( firstComma + 1 );
				cName = stringTable.GetString( nameOffset );
			}
			else
			{
				type = string.Empty;
				filename = stringTable.GetString( nameOffset );
				cName = stringTable.GetString( nameOffset );
			}
		}

		#region IEmbeddedObjectReader Members

		public string Name
		{
			get { return filename; }
		}

		public string CName
		{
			get { return cName; }
		}

		public string Type
		{
			get { return type; }
		}

		public IEnumerable<BaseException> Errors
		{
			get { return CollectionsHelper.ZeroElementEnumerable<BaseException>( ); }
		}

		#endregion
	}
}
