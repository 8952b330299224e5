using System;
using System.IO;
using System.Text;
using Zallara.GalsaRen.Content;
using Archive;
using Blocks;
using FieldListReaders;
using PersistBook = Zallara.GalsaRen.Provider.Persist.Book;

namespace Headers
{
    /// <summary>
    /// Builds a book folder's book.cat: a v3 BookHeader, a stored payload holding the file-name
    /// table (id 1) and the file index (id 2), as Book.FileSystemBook reads them. Packed, each
    /// file gets its position in book.sfb; loose, every position is -1.
    /// </summary>
    internal sealed class ManifestWriter : IDisposable
    {
        private readonly string _location;
        private readonly bool _packed;
        private readonly Encoding _encoding;

        public ManifestWriter(string location, bool packed, Encoding encoding)
        {
            _location = location;
            _packed = packed;
            _encoding = encoding;
        }

        public void Build()
        {
            CatalogIndex strings = new CatalogIndex(_encoding);
            FileIndex files = new FileIndex();
            string[] paths = SafeIO.GetFiles(_location);
            Array.Sort(paths, StringComparer.OrdinalIgnoreCase);

            int position = 0;
            foreach (string path in paths)
            {
                string name = Path.GetFileName(path);
                // The manifest, the packed file and the book definition stay outside the index.
                if (string.Equals(name, PersistBook.CatalogFileName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, PersistBook.SingleFileName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, PersistBook.DefinitionFileName, StringComparison.OrdinalIgnoreCase))
                    continue;

                int length = (int)SafeIO.GetFileLength(path);
                // A book file's own header time is what a sync compares; other files use their
                // write time.
                DateTime time = PersistBook.ReadStoredTimeStamp(path);
                if (time == DateTime.MinValue)
                    time = SafeIO.GetLastWriteTime(path);
                files.AddFile(new FileIndex.FileObject(name, strings.AddString(name), length, _packed ? position : -1, time));
                if (_packed)
                    position += length;
            }

            using (BookPayload payload = new BookPayload())
            {
                strings.WriteTable(payload.Compressor, BookHandle.BookStringNames.Catalog);
                files.Write(payload.Compressor);
                payload.Compressor.Flush();

                using (Stream stream = SafeIO.Open(Path.Combine(_location, PersistBook.CatalogFileName), FileMode.Create))
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    new BookHeader("CAT", 3).WriteHeader(writer);
                    // Six bytes the reader skips: version 1, reserved, two objects.
                    payload.WriteBlock(writer, new byte[] { 1, 0, 0, 0, 2, 0 });
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
