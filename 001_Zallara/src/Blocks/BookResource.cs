using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using Zallara.GalsaRen.Common;
using Zallara.GalsaRen.Content;
using Zallara.GalsaRen.Dom.Reader;
using Archive;
using AttributeReaders;
using FileAccessChecks;

namespace Blocks
{
    /// <summary>
    /// Represents a Microsoft Compress Resource.
    /// </summary>
    class BookResource : ResourceBase, IResourceReader, IDomReader
    {
        private string cprBookFilepath;

        // Resource in a book, defined by the Resource Reference.
        private string resourceType;
        private string mimeType;
        private byte[] data;

        private BookHeader resourceManifest = new BookHeader();

        private CacheExpiryDependency cacheDependency;
        private string cacheKey;


        /// <summary>
        /// Initializes a new instance of the <see cref="BookResource"/> class.
        /// </summary>
        /// <param name="bookReader">The book reader.</param>
        /// <param name="pageReference">The page reference.</param>
        /// <param name="resourceReference">The resource reference.</param>
        /// <param name="resourceFileName">Name of the resource file.</param>
        public BookResource( BookHandle bookReader, string pageReference, string resourceReference, string resourceFileName )
        {
            // Check if resource reference contains an invalid path.
            if ( resourceFileName.Length > 0 && resourceFileName.IndexOfAny( Path.GetInvalidFileNameChars() ) == -1 )
            {
                try
                {
                    Zallara.GalsaRen.Provider.Persist.Book book = bookReader.ContentDetail;

                    using ( Stream resourceStream = book.OpenFile( resourceFileName ) )
                    {
                        if ( resourceStream != null )
                        {
                            cprBookFilepath = book.GetPhysicalPath( resourceFileName );
                            Initialize( new BinaryReader( resourceStream ) );
                        }
                    }
                }
                catch ( Zallara.GalsaRen.Exceptions.IOException e )
                {
                    Zallara.GalsaRen.Common.Tracing.TraceError( Zallara.GalsaRen.Provider.Tracing.TraceSwitch, e );
                }
            }

            // If the resource object is still null, create a zero byte object.
            if ( this.data == null )
            {
                cprBookFilepath = String.Empty;
                this.data = new byte[ 0 ];
                this.mimeType = String.Empty;
            }

            cacheKey = BuildResourceCacheKey( bookReader.PublisherCode, bookReader.BookCode, pageReference, resourceReference );
            // The entry depends on the owning book's cache key as well as on the resource's own
            // file, so it is dropped when either changes.
            cacheDependency = new CacheExpiryDependency( bookReader.CacheKey, DateTime.MaxValue, new string[] { cprBookFilepath } );
        }

        /// <summary>
        /// Initialize with specified binary reader
        /// </summary>
        /// <param name="reader"><MSCompressedFile></param>
        private void Initialize( BinaryReader reader )
        {
            // The header is read before the type field because both come from the same stream in
            // sequence.
            ReadManifestObject( reader );

            using ( BinaryReader resourceDetailReader = ReadType( reader ) )
            {
                // When no decompressed reader is returned, the remaining bytes of the original
                // stream are the data.
                ReadOriginal( resourceDetailReader ?? reader );
            }
        }

        /// <summary>
        /// Reads the manifest object.
        /// </summary>
        /// <param name="reader">The reader.</param>
        private void ReadManifestObject( BinaryReader reader )
        {
            // Read MSCompressedFile into a Resource Manifest.
            resourceManifest.ReadHeader( reader, cprBookFilepath );
        }

        /// <summary>
        /// Reads the type.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <returns></returns>
        private BinaryReader ReadType( BinaryReader reader )
        {
            BinaryReader resourceDetailReader = null;

            // Get type in CARC format.
            resourceType = new string( Encoding.ASCII.GetChars( reader.ReadBytes( 14 ) ) );
            int nullIndex = resourceType.IndexOf( '\0' );
            if ( nullIndex >= 0 )
            {
                resourceType = resourceType.Substring( 0, nullIndex );
            }

            mimeType = GetMimeType( resourceType );

            using ( BookPayload compressedStreamManager = new BookPayload() )
            {
                // Check if the resource is compressed or not
                compressedStreamManager.ReadHeader( reader, true );

                // Skip the next 8 bytes.
                reader.BaseStream.Seek( 8, SeekOrigin.Current );

                //Get Binary Reader of original/uncompress document
                resourceDetailReader = compressedStreamManager.OpenReader( reader );
            }

            return resourceDetailReader;
        }

        /// <summary>
        /// Reads the original.
        /// </summary>
        /// <param name="reader">The reader.</param>
        private void ReadOriginal( BinaryReader reader )
        {
            // Read all of the data in the compressed resource.
            if ( reader.BaseStream.Position < reader.BaseStream.Length )
            {
                // Everything from the current position to the end of the stream is the resource
                // body; an already-exhausted stream leaves data null.
                data = new byte[ reader.BaseStream.Length - reader.BaseStream.Position ];
                reader.Read( data, 0, data.Length );
            }
        }

        /// <summary>
        /// Gets the MIME type for a file name from its extension.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <returns>The MIME type, or an empty string if it is unknown.</returns>
        private static string GetMimeType( string fileName )
        {
            // Upper-casing makes the lookup case-insensitive, so ".Htm" and ".HTM" both map to
            // text/html.
            string extension = Path.GetExtension( fileName ).ToUpperInvariant();

            switch ( extension )
            {
                case ".HTML":
                case ".HTM":
                    return "text/html";
                case ".PDF":
                    return "application/pdf";
                case ".DOC":
                    return "application/msword";
                case ".XML":
                    return "text/xml";
            }

            // Look for an image decoder that handles this extension.
            foreach ( ImageCodecInfo codec in ImageCodecInfo.GetImageDecoders() )
            {
                foreach ( string pattern in codec.FilenameExtension.ToUpperInvariant().Split( ';' ) )
                {
                    if ( extension == Path.GetExtension( pattern ) )
                    {
                        return codec.MimeType;
                    }
                }
            }

            // Unknown extensions, and names without an extension, give an empty MIME type.
            return String.Empty;
        }

        /// <summary>
        /// Gets the DOM object.
        /// </summary>
        /// <returns>The DOM Object.</returns>
        public override Zallara.GalsaRen.Dom.IPersist DomObject
        {
            get
            {
                return new Zallara.GalsaRen.Dom.Resource( this );
            }
        }

        /// <summary>
        /// Gets the dependency.
        /// </summary>
        /// <returns>A cache dependency.</returns>
        public override CacheExpiryDependency CacheDependency
        {
            get
            {
                return cacheDependency;
            }
        }

        /// <summary>
        /// Gets the cache key.
        /// </summary>
        public override string CacheKey
        {
            get
            {
                return cacheKey;
            }
        }

        /// <summary>
        /// Generates a resource reference based on values supplied.
        /// </summary>
        /// <param name="publisherCode">The publisher code.</param>
        /// <param name="productCode">The product code.</param>
        /// <param name="pageReference">The page reference.</param>
        /// <param name="resourceReference">The resource reference.</param>
        /// <returns>Resource ID as a string.</returns>
        public static string BuildResourceCacheKey( string publisherCode, string productCode, string pageReference, string resourceReference )
        {
            return Zallara.GalsaRen.Dom.PersistIdentity.Resource( publisherCode, productCode, pageReference, resourceReference ).ToString();
        }

        /// <summary>
        /// Gets the data.
        /// </summary>
        /// <value></value>
        public byte[] Data
        {
            get
            {
                return data;
            }
        }

        /// <summary>
        /// Gets the MIME type for this resource.
        /// </summary>
        /// <value></value>
        public string MimeType
        {
            get
            {
                return mimeType;
            }
        }

        /// <summary>
        /// Date & time that this resource was published
        /// </summary>
        public DateTime PublishedDate
        {
            get
            {
                return resourceManifest.TimeStamp;
            }
        }

        /// <summary>
        /// Gets the number of errors encountered when parsing the resource.
        /// </summary>
        /// <value>The errors.</value>
        public IEnumerable<Zallara.GalsaRen.Exceptions.BaseException> Errors
        {
            get
            {
                // A new empty list is returned on every call; no parse errors are ever reported.
                return new List<Zallara.GalsaRen.Exceptions.BaseException>( 0 );
            }
        }
    }
}
