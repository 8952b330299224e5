using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Text;
using Zallara.GalsaRen.Dom.Reader;
using Zallara.GalsaRen.Common;
using Zallara.GalsaRen.Content;
using Zallara.GalsaRen.Exceptions;
using Localization;
using Archive;
using AttributeReaders;
using Blocks;
using FieldListReaders;
using FileAccessChecks;

namespace Book
{
    /// <summary>
    /// Represents all contents of a GalsaRen book.
    /// </summary>
    class FileSystemBook : ResourceBase
    {
        private const int BOOK_MANIFEST_HEADER_LENGTH = 38; // bytes.

        private string book_catFilePath;
        private string bookDirectory;
        private string sfbFilePath;

        private CatalogIndex bookReader;

        private BookHeader bookManifest = new BookHeader();
        private FileIndex resourcesManifest = new FileIndex();

        private bool isSingleFileBook;

        private CacheExpiryDependency cacheDependency;
        private string cacheKey;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileSystemBook"/> class.
        /// </summary>
        /// <param name="directory">The directory.</param>
        /// <param name="encoding">The encoding.</param>
        /// <param name="ignoreNoSfb">if set to <c>true</c> [ignore no SFB].</param>
        public FileSystemBook( string directory, Encoding encoding, bool ignoreNoSfb )
        {
            // Create the book detail manifests (book.cat and book.sfb if present)
            bookReader = new CatalogIndex( encoding );

            bookDirectory = directory;
            book_catFilePath = Path.Combine( bookDirectory, "book.cat" );

            try
            {
                // Open the book.cat file and read the GalsaRen content.
                using ( Stream bookStream = SafeIO.OpenRead( book_catFilePath ) )
                {
                    // Parse failures are traced and swallowed, so the book is still built, with
                    // whatever manifests were read before the failure; a missing or unreadable
                    // book.cat leaves an empty file index.
                    Initialize( new BinaryReader( bookStream ) );
                }
            }
            catch ( EndOfStreamException e )
            {
                Zallara.GalsaRen.Common.Tracing.TraceError( Zallara.GalsaRen.Provider.Tracing.TraceSwitch, e );
            }
            catch ( BookReadException e )
            {
                Zallara.GalsaRen.Common.Tracing.TraceError( Zallara.GalsaRen.Provider.Tracing.TraceSwitch, e );
            }
            catch ( Zallara.GalsaRen.Exceptions.IOException e )
            {
                Zallara.GalsaRen.Common.Tracing.TraceError( Zallara.GalsaRen.Provider.Tracing.TraceSwitch, e );
            }

            if ( resourcesManifest.FindFile( "book.sfb" ) != null ||
                ( resourcesManifest.FileObjects.Count > 0 &&
                ( resourcesManifest.FileObjects[ 0 ].Position != -1 && ( ignoreNoSfb || SafeIO.FileExists( Path.Combine( bookDirectory, "book.sfb" ) ) ) ) ) )
            {
                sfbFilePath = Path.Combine( bookDirectory, "book.sfb" );
                isSingleFileBook = true;
            }

            cacheKey = BuildCacheKey( directory, encoding );

            // Only book.cat is watched, so the cache entry expires when the catalogue changes,
            // never by time.
            cacheDependency = new CacheExpiryDependency( DateTime.MaxValue, new string[] { book_catFilePath } );
        }

        /// <summary>
        /// Gets a value indicating whether this instance is single file book.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is single file book; otherwise, <c>false</c>.
        /// </value>
        public bool IsSingleFileBook
        {
            get
            {
                return isSingleFileBook;
            }
        }

        /// <summary>
        /// Gets the files.
        /// </summary>
        /// <value>The files.</value>
        public FileIndex Files
        {
            get
            {
                return resourcesManifest;
            }
        }

        #region Gets stream by file name.
        /// <summary>
        /// Gets stream by file name.
        /// </summary>
        /// <param name="fileName">The name of the resource file.</param>
        /// <returns>A stream representing the file name.</returns>
        public Stream OpenContent( string fileName )
        {
            Stream fileStream = null;

            if ( isSingleFileBook )
            {
                foreach ( FileIndex.FileObject bookFile in resourcesManifest.FileObjects )
                {
                    // Any directory part of the requested name is dropped and the comparison
                    // ignores case, so "img/A.PNG" matches an entry named "a.png".
                    if ( string.Equals( bookFile.Name, Path.GetFileName( fileName ), StringComparison.OrdinalIgnoreCase ) )
                    {
                        byte[] bytes = new byte[ bookFile.Length ];

                        using ( Stream sfbStream = SafeIO.OpenRead( sfbFilePath ) )
                        {
                            // Seek to the data start position in the .SFB file and read the data.
                            sfbStream.Position = BOOK_MANIFEST_HEADER_LENGTH + bookFile.Position;
                            // A single Read may return fewer bytes than requested, so reading goes
                            // on until the entry is full or the file ends.
                            int read = 0, count;
                            while ( read < bookFile.Length && ( count = sfbStream.Read( bytes, read, bookFile.Length - read ) ) > 0 )
                                read += count;

                            // Create a new memory stream and return it.
                            fileStream = new MemoryStream( bytes, false );
                        }
                        // Only the first entry whose name matches is served; later entries with
                        // the same name are never read. No match returns null.
                        break;
                    }
                }
            }
            else
            {
                fileName = Path.Combine( bookDirectory, fileName );
                // The combined path is resolved and must stay under the book folder, so names such
                // as "..\\other\\x" or absolute paths yield null instead of a stream.
                if ( IsInsideBookDirectory( fileName ) )
                {
                    try
                    {
                        fileStream = SafeIO.Open( fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite );
                    }
                    catch ( Zallara.GalsaRen.Exceptions.IOException e )
                    {
                        Zallara.GalsaRen.Common.Tracing.TraceError( Zallara.GalsaRen.Provider.Tracing.TraceSwitch, e );
                    }
                }
            }

            return fileStream;
        }

        /// <summary>
        /// Determines whether the path lies within the book directory.
        /// </summary>
        /// <param name="path">The path to check.</param>
        /// <returns><c>true</c> if the path is inside the book directory; otherwise, <c>false</c>.</returns>
        private bool IsInsideBookDirectory( string path )
        {
            // An empty or null book folder is taken as the current directory.
            string basePath = Path.GetFullPath( string.IsNullOrEmpty( bookDirectory ) ? "." : bookDirectory );
            // The trailing separator keeps a sibling folder such as "Book2" from passing as inside
            // "Book" by prefix match.
            if ( !basePath.EndsWith( Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal ) )
            {
                basePath += Path.DirectorySeparatorChar;
            }

            return Path.GetFullPath( path ).StartsWith( basePath, StringComparison.OrdinalIgnoreCase );
        }
        #endregion
        /// <summary>
        /// Gets the path.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <returns></returns>
        public string GetPhysicalPath( string fileName )
        {
            string path;

            if ( isSingleFileBook )
            {
                // In archive mode every resource maps to the same book.sfb path, whatever name is
                // passed.
                path = sfbFilePath;
            }
            else
            {
                path = Path.Combine( bookDirectory, fileName );
            }

            return path;
        }

        /// <summary>
        /// Returns a string that can be used to uniquely identify this book.
        /// </summary>
        /// <param name="directory">The book directory.</param>
        /// <param name="encoding">The encoding.</param>
        /// <returns>A unique identifier for this book.</returns>
        public static string BuildCacheKey( string directory, Encoding encoding )
        {
            // The folder is upper-cased so paths differing only in case share one key; the code
            // page separates the same folder read with different encodings, e.g.
            // "...FileSystemBook;C:\\BOOKS\\A;1252".
            return typeof( FileSystemBook ).FullName + ";" + directory.ToUpperInvariant() + ";" + encoding.CodePage.ToString( CultureInfo.InvariantCulture );
        }

        /// <summary>
        /// Initialize the bookmanifest and resourcesmanifest objects and read the contents of the manifests.
        /// </summary>
        /// <param name="reader">The reader.</param>
        private void Initialize( BinaryReader reader )
        {
            // Check if the Book.cat file is a valid Book.cat file
            bookManifest.ReadHeader( reader, book_catFilePath );

            using ( BinaryReader catReader = ReadBookManifestHeader( reader ) )
            {
                // A null reader from the header means the content is plain text and is read
                // straight from the original stream.
                ReadManifestObject( catReader ?? reader );
                ReadResourceManifestObject( catReader ?? reader );
            }
        }
        /// <summary>
        /// Reads the BookManifest header.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <returns></returns>
        private static BinaryReader ReadBookManifestHeader( BinaryReader reader )
        {
            BinaryReader bookDetailReader = null;
            using ( BookPayload compressedStreamManager = new BookPayload() )
            {
                // Check if the Book.cat file is compressed or not
                ContentFormat contentType = compressedStreamManager.ReadHeader( reader );

                // Skip the version, reserved and number of primary objects
                reader.BaseStream.Seek( 6, SeekOrigin.Current );

                if ( contentType != ContentFormat.None )
                {
                    //Get Binary Reader of original/uncompress document
                    bookDetailReader = compressedStreamManager.OpenReader( reader );
                }
            }
            return bookDetailReader;
        }

        /// <summary>
        /// Reads the manifest object.
        /// </summary>
        /// <param name="reader">The reader.</param>
        private void ReadManifestObject( BinaryReader reader )
        {
            // Mount sections of the binary document
            short objectID = reader.ReadInt16();
            int rowSize = reader.ReadUInt16();
            int bytes = reader.ReadInt32();

            // The first object must have ID 1 (the catalogue); anything else means the file is not
            // a usable book.cat.
            if ( objectID != (short)BookHandle.BookStringNames.Catalog )
            {
                throw new BookReadException( InstallerStrings.Exception_ManifestReader_InvalidCatalog );
            }

            bookReader.ReadBlock( reader, bytes, rowSize );
        }

        /// <summary>
        /// Reads the resource manifest object.
        /// </summary>
        /// <param name="reader">The reader.</param>
        private void ReadResourceManifestObject( BinaryReader reader )
        {
            // Resources for this book exist
            if ( reader.BaseStream.Position < reader.BaseStream.Length )
            {
                short ResourceManifestObjectID = reader.ReadInt16();
                // The two bytes after the ID are skipped rather than read as a count.
                reader.BaseStream.Seek( 2, SeekOrigin.Current );
                int fileCount = reader.ReadInt32();

                // book.cat file is not valid
                if ( ResourceManifestObjectID != 2 )
                {
                    throw new BookReadException( InstallerStrings.Exception_ManifestReader_InvalidCatalog );
                }

                // The file index is read after the catalogue and receives it, so this order of
                // reads must be kept.
                resourcesManifest.ReadFileObjects( reader, fileCount, bookReader );
            }
        }

        /// <summary>
        /// Gets the DOM object.
        /// </summary>
        /// <returns>The DOM Object.</returns>
        public override Zallara.GalsaRen.Dom.IPersist DomObject
        {
            get
            {
                // A book folder has no DOM form of its own.
                return null;
            }
        }

        /// <summary>
        /// Returns the cached dependency for this object.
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
        /// The cache key is computed once in the constructor and stored, so reading it is only a
        /// field access.
        /// </summary>
        [SuppressMessage( "Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors" )]
        public override string CacheKey
        {
            get
            {
                return cacheKey;
            }
        }
    }
}
