/*
 * Builds a small two-library test tree on disk, then a FileProvider over it prepares the libraries
 * and packs VALVE02. Definition files are plain text written with `Code`. Book, page, picture,
 * resource and index files are assembled from `BinaryWriter` output by the byte helpers. Most of
 * them are a 38-byte `Header`, a 10-byte zero payload header, then chunks of type, row size, row
 * count and rows. Strings inside chunks are offsets into a `Heap`, whose bytes are themselves
 * written as chunk 101, or 102 for locations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Zallara.GalsaRen.Dom.Notes;
using Zallara.GalsaRen.Provider;

namespace Zallara.Tests.Provider.Reading
{
    /// <summary>
    /// Builds a small library for the reading tests: text files and binary files laid out as the
    /// readers read them, then book.cat and the listings through the provider's own Prepare, and
    /// notes and categories through its own Write. Library "lib": publisher acme (book PUMP01 with a
    /// page, pictures, a resource and a search field map; book VALVE02 packed into book.sfb) and
    /// publisher bolt; library "lib2": acme again (book HOSE03).
    /// </summary>
    public static class SmallLibrary
    {
        /// <summary>
        /// Shared by `Text` and `Heap`, and handed to every provider, so definition files and
        /// string heaps use the same single-byte code page the provider reads with.
        /// </summary>
        public static readonly Encoding Code = Encoding.GetEncoding(1252);

        /// <summary>
        /// Each name becomes a "library" element whose value is root joined with that name. For
        /// example, `Provider(root, "lib", "lib2")` gives two elements, root/lib and root/lib2. The
        /// private and public folders are root/private and root/public.
        /// </summary>
        public static FileProvider Provider(string root, params string[] libraries)
        {
            XmlDocument document = new XmlDocument();
            XmlElement list = document.CreateElement("libraries");
            foreach (string library in libraries)
            {
                XmlElement element = document.CreateElement("library");
                element.SetAttribute("value", Path.Combine(root, library));
                list.AppendChild(element);
            }
            FileProvider provider = new FileProvider(list, Code, "en", Path.Combine(root, "private"), Path.Combine(root, "public"));
            // The provider's cache is process-wide and keyed by codes: setting the list drops what
            // an earlier provider of this process cached.
            provider.Libraries = list;
            return provider;
        }

        /// <summary>Writes both libraries under root and prepares them; notes too when asked.</summary>
        public static void Build(string root, bool notes = true)
        {
            // Nothing is cleared first, so building twice under the same root overwrites these
            // files in place.
            string lib = Path.Combine(root, "lib"), acme = Path.Combine(lib, "acme");
            // Each definition file starts with a name line, followed by comma-separated records
            // with CRLF endings.
            Text(Path.Combine(acme, "man.def"), "Acme Corporation\r\nTITLE,de,Acme AG\r\nCAT_DESC,en,ENGINES,Engines\r\n");
            Text(Path.Combine(lib, "bolt", "man.def"), "Bolt Works\r\nTITLE,de,Bolzenwerk\r\n");
            // Publisher bolt gets its own book, NUT01, which has only a book.def.
            Text(Path.Combine(lib, "bolt", "NUT01", "book.def"), "Nut Catalogue\r\nCAT,PUB,FASTENERS\r\n");
            Pump(Path.Combine(acme, "PUMP01"));
            Text(Path.Combine(acme, "VALVE02", "book.def"), "Valve Manual\r\nCAT,PUB,ENGINES\\VALVES\r\nTITLE,de,Armaturenhandbuch\r\n");
            // The search set is null here, so VALVE02's catalog has no chunk 15.
            File.WriteAllBytes(Path.Combine(acme, "VALVE02", "book.bbi"), Catalog("VALVE02", "V1", "Valve overview", "v1", null));
            File.WriteAllBytes(Path.Combine(acme, "VALVE02", "v1.bli"), Page("Valve overview", "2-1"));
            Text(Path.Combine(root, "lib2", "acme", "man.def"), "Acme (second)\r\nTITLE,fr,Acme SA\r\n");
            Text(Path.Combine(root, "lib2", "acme", "HOSE03", "book.def"), "Hose Manual\r\nTITLE,de,Schlauchhandbuch\r\n");

            // One provider covers both libraries and is disposed once preparing, packing and note
            // writing are done.
            using (FileProvider provider = Provider(root, "lib", "lib2"))
            {
                IPersistManager manager = provider.CreateManager();
                // A false result is turned into an exception, so a broken fixture fails the setup
                // instead of the later assertions.
                if (!manager.Prepare(true))
                    throw new InvalidOperationException("prepare failed");
                // The library key is the full path that `Provider` put in the list, so it must be
                // built from the same root.
                if (!manager.Libraries[Path.Combine(root, "lib")].Publishers["acme"].Books["VALVE02"].Compress())
                    throw new InvalidOperationException("compress failed");
                // Passing false leaves the tree without notes or categories for tests that start
                // from none.
                if (notes)
                    Notes(provider);
            }
        }

        private static void Pump(string book)
        {
            // The page location is "p1", and the page file written below is p1.bli.
            Text(Path.Combine(book, "book.def"), "Pump Manual\r\nCAT,PUB,ENGINES\\PUMPS\r\nTITLE,de,Pumpenhandbuch\r\n");
            // This definition text is stored as the third string of the catalog's chunk 15.
            string search = "SET\r\nSEARCH,parts,Find parts,,,Results\r\nMENU,Find\r\nKEY,Part number,LIST\r\nSEARCH_FIELD,part number,Part\r\n";
            File.WriteAllBytes(Path.Combine(book, "book.bbi"), Catalog("PUMP01", "P1", "Pump overview", "p1", search));
            File.WriteAllBytes(Path.Combine(book, "p1.bli"), Page("Pump overview", "1-1"));
            // A 2×2 8-bit raster, encoding None, with a 2-entry palette (B,G,R,pad).
            File.WriteAllBytes(Path.Combine(book, "p1a.ilg"), Concat(Header("ILG"),
                Raster(2, 2, 8, 4, 2, 1, 8), new byte[] { 0, 0, 255, 0, 255, 0, 0, 0 }, new byte[] { 0, 1, 0, 0, 1, 0, 0, 0 }));
            // Vector data is stored as EMF records.
            byte[] emf = Encoding.ASCII.GetBytes("EMF-DATA");
            // The vector header records width 4, height 3 and a data size of 8, the length of
            // "EMF-DATA"; the EMF bytes follow it directly.
            File.WriteAllBytes(Path.Combine(book, "p1b.ilg"), Concat(Header("ILG"), Vector(4, 3, emf.Length), emf));
            // A section resource: header, 14-byte original name, swapped payload header, 8 skipped bytes, data.
            byte[] html = Encoding.ASCII.GetBytes("<html>hi</html>");
            // Both 32-bit size fields hold 15, the byte length of the HTML, and the name is
            // zero-padded to 14 bytes.
            File.WriteAllBytes(Path.Combine(book, "doc.res"), Concat(Header("RES"), Fixed("doc.html", 14),
                Bin(w => { w.Write((ushort)0); w.Write(html.Length); w.Write(html.Length); w.Write(0L); }), html));
            // parts.pix, version 3, parts index (flags 512): string block, then (value, key offset) rows.
            Heap keys = new Heap();
            // The heap starts with one zero byte, so k1 is 1. "PN-100" takes 6 bytes plus a NUL,
            // which puts k2 at 8.
            int k1 = keys.Add("PN-100"), k2 = keys.Add("PN-200");
            // Layout is header, an uncompressed payload header, then the body written by the
            // lambda.
            File.WriteAllBytes(Path.Combine(book, "parts.pix"), Concat(Header("PIX"), None(), Bin(w =>
            {
                w.Write((ushort)512);
                // The string block is written with its byte length just before it.
                w.Write((short)2); w.Write((ushort)1); w.Write(keys.Bytes.Length); w.Write(keys.Bytes);
                w.Write((short)1); w.Write((short)0); w.Write(2);
                // Two rows, value 7 with key offset 1 and value 9 with key offset 8. The offsets
                // are cast to 16 bits, so keys must stay within the first 64 KB of the block.
                w.Write((ushort)7); w.Write((ushort)k1); w.Write((ushort)9); w.Write((ushort)k2);
            })));
        }

        /// <summary>book.bbi with one page, one security lock, one option definition and (optionally) one search set.</summary>
        public static byte[] Catalog(string bookCode, string reference, string title, string location, string searchSet)
        {
            // Two separate heaps, so location offsets are counted from the start of the locations
            // block, not the strings block.
            Heap strings = new Heap(), locations = new Heap();
            // Example: "P1" lands at offset 1, "1-1" at 4 and the title at 8; each later string
            // follows the previous string's NUL.
            int name = strings.Add(reference), number = strings.Add("1-1"), text = strings.Add(title), theLock = strings.Add("LOCK-A");
            int code = strings.Add(bookCode), where = locations.Add(location);
            // A null search set is stored as an empty string, which still gets its own offset
            // holding just a NUL.
            int set = strings.Add("parts"), description = strings.Add("Parts search"), definition = strings.Add(searchSet ?? string.Empty);
            int model = strings.Add("Model"), models = strings.Add("Pump model"), a = strings.Add("A"), c = strings.Add("C");
            // All strings are added before the lambda runs inside `Bin`, so `strings.Bytes`
            // already holds every one of them. The catalog has 4 zero bytes between the header and
            // the payload header, which the page format does not.
            return Concat(Header("BBI"), new byte[4], None(), Bin(w =>
            {
                // The string block is written as a chunk of one-byte rows, one per byte.
                Chunk(w, 101, 1, strings.Bytes.Length, strings.Bytes);
                Chunk(w, 102, 1, locations.Bytes.Length, locations.Bytes);
                // Row size 18 is 4 + 4 + 4 + 2 + 4: three offsets, a 16-bit -1, then the location
                // offset.
                Chunk(w, 2, 18, 1, Bin(r => { r.Write(name); r.Write(number); r.Write(text); r.Write((short)-1); r.Write(where); }));
                // Row size 6: a 4-byte offset and a 16-bit zero.
                Chunk(w, 3, 6, 1, Bin(r => { r.Write(theLock); r.Write((ushort)0); }));
                // A select option "Model" whose values are the two option values from index 0.
                Chunk(w, 12, 14, 1, Bin(r => { r.Write(model); r.Write(models); r.Write((ushort)0); r.Write((ushort)2); r.Write((ushort)1); }));
                // Two 4-byte rows, the option values "A" and "C".
                Chunk(w, 13, 4, 2, Bin(r => { r.Write(a); r.Write(c); }));
                // Three 4-byte offsets, matching the row size 12.
                if (searchSet != null)
                    Chunk(w, 15, 12, 1, Bin(r => { r.Write(set); r.Write(description); r.Write(definition); }));
            }));
        }

        /// <summary>A v3 page: title, number, an attribute, a field, a picture, an option, an entry, two embedded files, a data object.</summary>
        public static byte[] Page(string title, string number)
        {
            // One heap serves every chunk of the page.
            Heap s = new Heap();
            int t = s.Add(title), n = s.Add(number), color = s.Add("Color"), red = s.Add("Red"), material = s.Add("Material"), steel = s.Add("Steel");
            int front = s.Add("Front view"), opt = s.Add("Model"), low = s.Add("A"), high = s.Add("C");
            int item = s.Add("ITEM1"), part = s.Add("PN-100"), desc = s.Add("Impeller"), units = s.Add("EA");
            int doc = s.Add("doc.res"), gti = s.Add("data.gti");
            return Concat(Header("BLI"), None(), Bin(w =>
            {
                Chunk(w, 101, 1, s.Bytes.Length, s.Bytes);
                // 16 bytes per row: title offset, a 16-bit zero, 6 zero bytes, number offset.
                Chunk(w, 107, 16, 1, Bin(r => { r.Write(t); r.Write((short)0); r.Write(new byte[6]); r.Write(n); }));
                // Two rows of 14 bytes, each a name offset, a value offset, a 16-bit value (1,
                // then 2) and a 4-byte zero.
                Chunk(w, 1, 14, 2, Bin(r =>
                {
                    r.Write(color); r.Write(red); r.Write((ushort)1); r.Write(0);
                    r.Write(material); r.Write(steel); r.Write((ushort)2); r.Write(0);
                }));
                // 12 bytes: caption offset followed by four 16-bit values, the last two being 2
                // and 2.
                Chunk(w, 103, 12, 1, Bin(r => { r.Write(front); r.Write((short)0); r.Write((ushort)0); r.Write((short)2); r.Write((short)2); }));
                // 20 bytes: three 16-bit values, the option name offset, a 16-bit zero, then the
                // low and high value offsets.
                Chunk(w, 104, 20, 1, Bin(r => { r.Write((short)0); r.Write((short)1); r.Write((ushort)0); r.Write(opt); r.Write((short)0); r.Write(low); r.Write(high); }));
                // 60 bytes per row: four ints (a zero and three offsets), six zero ints, the units
                // offset, then 3, 0 and -1 as ints, and two 16-bit zeros.
                Chunk(w, 105, 60, 1, Bin(r =>
                {
                    r.Write(0); r.Write(item); r.Write(part); r.Write(desc);
                    r.Write(0); r.Write(0); r.Write(0); r.Write(0); r.Write(0); r.Write(0); r.Write(units);
                    r.Write(3); r.Write(0); r.Write(-1); r.Write((ushort)0); r.Write((short)0);
                }));
                // Two 8-byte rows, each a file-name offset ("doc.res", "data.gti") followed by a
                // 4-byte zero.
                Chunk(w, 109, 8, 2, Bin(r => { r.Write(doc); r.Write(0); r.Write(gti); r.Write(0); }));
                // One 8-byte row: a 4-byte zero and two 16-bit ones.
                Chunk(w, 110, 8, 1, Bin(r => { r.Write(0); r.Write((ushort)1); r.Write((ushort)1); }));
            }));
        }

        /// <summary>Notes in every scope and categories, through the provider's own Write.</summary>
        private static void Notes(FileProvider provider)
        {
            // Notes cover four scopes by leaving codes empty: global, publisher, book, then page.
            NoteCollection notes = new NoteCollection("try", "acme", "PUMP01", string.Empty, "P1");
            notes.Add(Note(Access.Private, "", "", "", "global note"));
            notes.Add(Note(Access.Published, "acme", "", "", "publisher note"));
            notes.Add(Note(Access.Published, "acme", "PUMP01", "", "book note"));
            notes.Add(Note(Access.Published, "acme", "PUMP01", "P1", "page note"));
            // Notes are written before categories, each through a single provider `Write` call.
            provider.Write(notes);
            CategoryCollection categories = new CategoryCollection();
            // One private and one public category, both stamped with the local time at build.
            categories.Add(new Category(Access.Private, "MINE", "", "1", true, true, "en", "My notes", DateTime.Now) { Status = Status.NEW });
            categories.Add(new Category(Access.Public, "SHARED", "", "2", true, true, "en", "Shared notes", DateTime.Now) { Status = Status.NEW });
            provider.Write(categories);
        }

        public static TextNote Note(Access access, string publisher, string book, string page, string text)
        {
            // Annotation repeats the description with " body" appended, so tests can tell the two
            // fields apart.
            return new TextNote { Access = access, PublisherCode = publisher, BookCode = book, PageReference = page, Description = text, Annotation = text + " body", Status = Status.Original };
        }

        #region Bytes

        /// <summary>38-byte v3 header: "ImageLink", the format, "03.000", 2 pad, a time stamp and 2 pad.</summary>
        public static byte[] Header(string format, string stamp = "20240101120000")
        {
            // 10 + 4 + 6 + 2 + 16 = 38 bytes. The 14-character default stamp is zero-padded to 16,
            // and a longer format or stamp is cut off.
            return Concat(Fixed("ImageLink", 10), Fixed(format, 4), Encoding.ASCII.GetBytes("03.000"), new byte[2], Fixed(stamp, 16));
        }

        /// <summary>A payload header with no compression (the blocks follow directly).</summary>
        public static byte[] None()
        {
            // Ten zero bytes.
            return new byte[10];
        }

        /// <summary>
        /// A 40-byte picture header. It starts with a 16-bit 0, where `Vector` starts with 1, and
        /// it stores the data size twice followed by 8 zero bytes.
        /// </summary>
        public static byte[] Raster(int width, int height, int bits, int bytesPerLine, int palette, int encoding, int dataSize)
        {
            return Bin(w =>
            {
                w.Write((ushort)0); w.Write((short)0); w.Write((ushort)width); w.Write((ushort)height); w.Write((ushort)bits);
                w.Write((ushort)bytesPerLine); w.Write((ushort)palette); w.Write((short)0); w.Write((short)0); w.Write((short)0);
                w.Write((byte)encoding); w.Write((byte)0); w.Write((byte)0); w.Write((byte)0); w.Write(dataSize); w.Write(dataSize); w.Write(0L);
            });
        }

        /// <summary>
        /// Also 40 bytes: 12 bytes of 16-bit fields, one zero byte, 3 padding bytes, the data size
        /// twice, and 16 zero bytes.
        /// </summary>
        public static byte[] Vector(int width, int height, int dataSize)
        {
            return Bin(w =>
            {
                w.Write((ushort)1); w.Write((short)0); w.Write((ushort)width); w.Write((ushort)height); w.Write((short)0); w.Write((short)0);
                w.Write((byte)0); w.Write(new byte[3]); w.Write(dataSize); w.Write(dataSize); w.Write(new byte[16]);
            });
        }

        /// <summary>
        /// An 8-byte prefix (type, row size, row count) followed by the rows. The count is not
        /// checked against the length of `rows`.
        /// </summary>
        private static void Chunk(BinaryWriter w, short type, ushort rowSize, int count, byte[] rows)
        {
            w.Write(type); w.Write(rowSize); w.Write(count); w.Write(rows);
        }

        /// <summary>
        /// Copies at most `length` ASCII bytes and leaves the rest zero, so longer text is
        /// truncated and shorter text is NUL-padded.
        /// </summary>
        public static byte[] Fixed(string text, int length)
        {
            byte[] bytes = new byte[length];
            Encoding.ASCII.GetBytes(text, 0, Math.Min(text.Length, length), bytes, 0);
            return bytes;
        }

        /// <summary>
        /// `BinaryWriter` writes little-endian. Flushing before `ToArray` makes sure buffered bytes
        /// are in the stream.
        /// </summary>
        public static byte[] Bin(Action<BinaryWriter> write)
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                write(writer);
                writer.Flush();
                return stream.ToArray();
            }
        }

        public static byte[] Concat(params byte[][] parts)
        {
            // Parts are joined in argument order with nothing between them.
            return parts.SelectMany(part => part).ToArray();
        }

        public static void Text(string path, string text)
        {
            // Creates any missing parent folders, so callers can write deep paths directly.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text, Code);
        }

        /// <summary>A string heap: NUL-terminated strings keyed by their byte offset; offset 0 is "".</summary>
        public sealed class Heap
        {
            /// <summary>
            /// Seeded with one zero byte, so offset 0 reads as an empty string and the first `Add`
            /// returns 1.
            /// </summary>
            private readonly List<byte> _bytes = new List<byte> { 0 };

            public int Add(string text)
            {
                // The offset is the count before appending, which is the position of the string's
                // first byte.
                int offset = _bytes.Count;
                _bytes.AddRange(Code.GetBytes(text));
                _bytes.Add(0);
                return offset;
            }

            /// <summary>
            /// Returns a fresh copy on each read, so it must be taken after the last `Add` to
            /// include every string.
            /// </summary>
            public byte[] Bytes { get { return _bytes.ToArray(); } }
        }

        #endregion
    }
}
