/*
 * Tests for reading through the file provider. A class fixture builds a small two-library folder
 * once, and most tests load objects by PersistIdentity through a new provider, then check
 * publishers, books, catalogues, pages, pictures, resources, search data, notes and errors. Some
 * tests write extra files into the shared fixture folder just before loading, so they rely on Load
 * opening a fresh provider each time. Note-writing tests use a folder of their own, and the last
 * test reaches an internal string-table type by reflection.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using Xunit;
using Zallara.GalsaRen.Dom;
using Zallara.GalsaRen.Dom.Filtering;
using Zallara.GalsaRen.Dom.Notes;
using Zallara.GalsaRen.Dom.Searching;
using Zallara.GalsaRen.Exceptions;
using Zallara.GalsaRen.Provider;

namespace Zallara.Tests.Provider.Reading
{
    // Inside the namespace, so the provider's global namespace Book does not hide the DOM's Book.
    using Book = Zallara.GalsaRen.Dom.Book;

    /// <summary>The small library, built once for the reading tests.</summary>
    public sealed class LibraryFixture : IDisposable
    {
        /// <summary>
        /// xUnit makes one instance for the whole ReadingTests class and disposes it after the last
        /// test, so the library is built once and every test in the class sees the same folder,
        /// including files earlier tests added.
        /// </summary>
        public LibraryFixture()
        {
            // The Folder property initializer runs before this constructor body, so the temporary
            // folder already exists when the library is built into it.
            SmallLibrary.Build(Folder.Path);
        }

        public TempFolder Folder { get; } = new TempFolder();

        /// <summary>
        /// Gives the path of a file in the PUMP01 book folder of the first library. Tests use it to
        /// drop extra picture files there and to check which note files exist.
        /// </summary>
        public string Book(string name) { return Folder.Combine("lib", "acme", "PUMP01", name); }

        /// <summary>A provider over both libraries, as a host creates it.</summary>
        public FileProvider Provider() { return SmallLibrary.Provider(Folder.Path, "lib", "lib2"); }

        /// <summary>
        /// Cleanup of the built library is left to the temporary folder's own Dispose.
        /// </summary>
        public void Dispose() { Folder.Dispose(); }
    }

    public class ReadingTests : IClassFixture<LibraryFixture>
    {
        /// <summary>
        /// Shared fixture: files written into its folder by one test stay there for the tests that
        /// run after it.
        /// </summary>
        private readonly LibraryFixture _library;

        public ReadingTests(LibraryFixture library)
        {
            _library = library;
        }

        /// <summary>
        /// Opens a new provider for each load and disposes it when done, so a load sees the files
        /// as they are on disk at that moment. The cast throws InvalidCastException if the identity
        /// yields a different type than T.
        /// </summary>
        private T Load<T>(PersistIdentity identity) where T : class
        {
            using (FileProvider provider = _library.Provider())
                return (T)((IPersistService)provider).Load(identity);
        }

        // Issue 3: a provider created with a libraries XML loads the publisher list of a hand-made library.
        [Fact]
        public void HostBuiltProviderLoadsPublisherList()
        {
            // Builds the library by hand in a folder of its own instead of using the fixture, to
            // go through the same steps a host takes.
            using (TempFolder folder = new TempFolder())
            {
                // The listing line holds the code, the default description, two empty fields and a
                // translation written as language=text. The assertions below read back exactly
                // these three values.
                SmallLibrary.Text(folder.Combine("lib", "man.lst"), "acme,Acme Corporation,,,de=Acme AG\r\n");
                SmallLibrary.Text(folder.Combine("lib", "acme", "man.def"), "Acme Corporation\r\n");
                XmlDocument document = new XmlDocument();
                // The libraries element lists one library, whose value is the full path of the lib
                // folder.
                document.LoadXml("<libraries><library value=\"" + folder.Combine("lib") + "\"/></libraries>");
                // The arguments are the libraries element, code page 1252, the language "en" and
                // two separate folders named private and public.
                IPersistService service = new FileProvider(document.DocumentElement, Encoding.GetEncoding(1252), "en", folder.Combine("private"), folder.Combine("public"));
                ((FileProvider)service).Libraries = document.DocumentElement;

                Library library = (Library)service.Load(PersistIdentity.Library());

                // Single also checks that the listing gave exactly one publisher.
                Publisher acme = library.Publishers.Single();
                Assert.Equal("acme", acme.PublisherCode);
                Assert.Equal("Acme Corporation", acme.PublisherDescription);
                Assert.Equal("Acme AG", acme.PublisherDescriptionTranslations["de"]);
            }
        }

        // Job 1: listings and definitions give codes, titles per language and categories; one code in two libraries is one publisher.
        [Fact]
        public void LibrariesPublishersAndBooksComeFromListingsAndDefinitions()
        {
            Library library = Load<Library>(PersistIdentity.Library());
            // OrderBy makes the check independent of the order in which the two libraries are
            // merged.
            Assert.Equal(new[] { "acme", "bolt" }, library.Publishers.Select(p => p.PublisherCode).OrderBy(c => c));

            Publisher acme = Load<Publisher>(PersistIdentity.Publisher("acme"));
            Assert.Equal("Acme Corporation", acme.PublisherDescription);
            Assert.Equal("Acme AG", acme.PublisherDescriptionTranslations["de"]);
            Assert.Equal("Acme SA", acme.PublisherDescriptionTranslations["fr"]);
            Assert.Equal(new[] { "HOSE03", "PUMP01", "VALVE02" }, acme.Books.Select(b => b.BookCode).OrderBy(c => c));
            Book pump = acme.Books.Single(b => b.BookCode == "PUMP01");
            Assert.Equal("Pump Manual", pump.BookDescription);
            Assert.Equal("Pumpenhandbuch", pump.BookDescriptionTranslations["de"]);
            // Categories are compared in the order the book stores them, with no sorting.
            Assert.Equal(new[] { "ENGINES", "PUMPS" }, pump.CategoryCodes);
            Assert.Equal("Engines", acme.BookCategoryTranslations["ENGINES"]["en"]);
        }

        // Job 2: BookHandle reads the catalogue loose and from book.sfb; the category tree comes back.
        [Fact]
        public void BookCatalogIsReadLooseAndFromSingleFileBook()
        {
            Book pump = Load<Book>(PersistIdentity.Book("acme", "PUMP01"));
            Assert.Equal("P1", pump.Pages.Single().Reference);
            Assert.Equal("Pump overview", pump.Pages.Single().Title);
            Assert.Equal(new[] { "A", "C" }, ((SelectOptionDefinition)pump.OptionDefinitions.Single()).Values);

            // These two file checks make sure the VALVE02 load below really goes through the
            // single-file book and not a loose catalogue.
            Assert.True(File.Exists(_library.Folder.Combine("lib", "acme", "VALVE02", "book.sfb")));
            Assert.False(File.Exists(_library.Folder.Combine("lib", "acme", "VALVE02", "book.bbi")));
            Book valve = Load<Book>(PersistIdentity.Book("acme", "VALVE02"));
            Assert.Equal("Valve overview", valve.Pages.Single().Title);
            Assert.Equal("2-1", Load<Page>(PersistIdentity.Page("acme", "VALVE02", "V1")).ExplicitNumber);

            using (FileProvider provider = _library.Provider())
            {
                // The manager tree is indexed first by the library's full folder path and then by
                // publisher code.
                IPersistCatalog catalog = provider.CreateManager().Libraries[_library.Folder.Combine("lib")].Publishers["acme"].Catalog;
                IPersistCategory engines = catalog.Categories["ENGINES"];
                Assert.Equal("Engines", engines.CategoryDescriptionTranslations["en"]);
                // Categories nest: PUMPS and VALVES sit under ENGINES, and each one holds a single
                // book.
                Assert.Equal("PUMP01", engines.Categories["PUMPS"].Books.Single().BookCode);
                Assert.Equal("VALVE02", engines.Categories["VALVES"].Books.Single().BookCode);
            }
        }

        // Job 3: everything a page file holds.
        [Fact]
        public void PageGivesEverythingItsFileHolds()
        {
            Page page = Load<Page>(PersistIdentity.Page("acme", "PUMP01", "P1"));
            Assert.Equal("Pump overview", page.Title);
            Assert.Equal("1-1", page.ExplicitNumber);
            Assert.Equal("Model", page.Options.Single().Name);
            Assert.Equal("C", page.Options.Single().UpperValue);
            Assert.Equal("LOCK-A", page.SecurityLocks.Single());
            Assert.Equal("Front view", page.Pictures.Single().Title);
            Assert.Equal("p1a", page.Pictures.Single().Location);
            Entry entry = page.Entries.Single();
            // Comparing the five entry fields as one array reports every mismatch in one failure
            // message.
            Assert.Equal(new[] { "ITEM1", "PN-100", "Impeller", "EA", "3" }, new[] { entry.ItemId, entry.PartNumber, entry.Description, entry.Units, entry.Quantity });
            Assert.Equal("Steel", page.Fields.Single().Value);
            Assert.Equal("Red", page.Attributes.Single(a => a.Name == "Color").Value);
            Assert.Equal("data.gti", page.DataObject.EmbeddedObjects.Single().Name);
            Assert.Equal(new DateTime(2024, 1, 1, 12, 0, 0), page.PublishedDate);
        }

        // Job 4: raster pictures come back as PNG, vector ones as EMF.
        [Fact]
        public void PicturesComeBackAsPngAndEmf()
        {
            PictureResource raster = Load<PictureResource>(PersistIdentity.Resource("acme", "PUMP01", "p1a"));
            Assert.Equal("image/png", raster.MimeType);
            // The provider hands back PNG bytes, so GDI+ decodes them back into pixels. Pixel
            // (0,0) must be red and pixel (1,0) blue.
            using (Bitmap bitmap = new Bitmap(new MemoryStream(raster.Data)))
            {
                Assert.Equal(Color.Red.ToArgb(), bitmap.GetPixel(0, 0).ToArgb());
                Assert.Equal(Color.Blue.ToArgb(), bitmap.GetPixel(1, 0).ToArgb());
            }
            PictureResource vector = Load<PictureResource>(PersistIdentity.Resource("acme", "PUMP01", "p1b"));
            Assert.Equal("image/emf", vector.MimeType);
            // The vector data comes back byte for byte as stored, only labelled with the EMF type.
            Assert.Equal("EMF-DATA", Encoding.ASCII.GetString(vector.Data));
        }

        // Job 5: a page's section resource with its MIME type.
        [Fact]
        public void ResourceComesBackWithItsMimeType()
        {
            // The four-part identity names publisher, book, page and resource file, unlike the
            // three-part picture identity.
            Resource resource = Load<Resource>(PersistIdentity.Resource("acme", "PUMP01", "P1", "doc.res"));
            Assert.Equal("text/html", resource.MimeType);
            Assert.Equal("<html>hi</html>", Encoding.ASCII.GetString(resource.Data));
        }

        // Job 6: a search field map gives its keys and values; the book's search sets and their definitions are read.
        [Fact]
        public void SearchFieldMapAndSearchSetsAreRead()
        {
            SearchFieldMap map = Load<SearchFieldMap>(PersistIdentity.SearchFieldMap("acme", "PUMP01", "parts", SearchFieldType.PartNameField));
            // Keys and ValueInts are parallel lists, so PN-100 pairs with 7 and PN-200 with 9.
            Assert.Equal(new[] { "PN-100", "PN-200" }, map.Keys);
            Assert.Equal(new[] { 7, 9 }, map.ValueInts);

            SearchSet set = Load<Book>(PersistIdentity.Book("acme", "PUMP01")).SearchSets.Single();
            Search search = set.Searches.Single();
            Assert.Equal(new[] { "parts", "Find parts", "Results", "Find" }, new[] { search.Name, search.Description, search.ResultsCaption, search.MenuText });
            Assert.Equal("Part number", search.SearchKeys.Single().Caption);
            Assert.Equal("part number", search.SearchKeys.Single().SearchFields.Single().Key);
        }

        // Job 7: a page's notes merge global, publisher, book and page notes; note categories load.
        [Fact]
        public void NotesOfEveryScopeMergeAndCategoriesLoad()
        {
            // The loaded notes are private notes for page P1 of PUMP01. Descriptions are sorted
            // because the test checks which notes merge, not the order of the merge.
            NoteCollection notes = Load<NoteCollection>(PersistIdentity.Notes("acme", "PUMP01", "", "P1", "", 0, Access.Private));
            Assert.Equal(new[] { "book note", "global note", "page note", "publisher note" },
                notes.Cast<TextNote>().Select(n => n.Description).OrderBy(d => d));
            Assert.Equal(Scope.Page, notes.Cast<TextNote>().Single(n => n.Description == "page note").Scope);
            // Book-scope and page-scope notes are stored as separate files in the book folder,
            // book$.not and p1.not.
            Assert.True(File.Exists(_library.Book("book$.not")) && File.Exists(_library.Book("p1.not")));

            CategoryCollection categories = Load<CategoryCollection>(PersistIdentity.Categories("", "", Access.Private));
            Assert.Equal(new[] { "MINE", "SHARED" }, categories.Select(c => c.Code).OrderBy(c => c));
            Assert.Equal("My notes", categories.Single(c => c.Code == "MINE").Translation);
        }

        [Fact]
        public void MissingBookOrPageGivesTheProvidersError()
        {
            // Assert.Throws needs the exact exception type, so a base or derived provider
            // exception would fail this test.
            Assert.Throws<BookNotFoundException>(() => Load<Book>(PersistIdentity.Book("acme", "NOPE")));
            Assert.Throws<PageNotFoundException>(() => Load<Page>(PersistIdentity.Page("acme", "PUMP01", "NOPE")));
        }

        // Sorting for a language compares the titles in that language, not the default ones.
        [Fact]
        public void BooksSortByTheirTitleInTheLanguage()
        {
            using (FileProvider provider = _library.Provider())
            {
                IPersistBookCollection books = provider.CreateManager().Libraries[_library.Folder.Combine("lib")].Publishers["acme"].Books;
                // The two languages give opposite orders, so a sort by default title can pass for
                // only one of them.
                Assert.Equal(new[] { "PUMP01", "VALVE02" }, books.GetSortedForLanguage("en").Select(b => b.BookCode));
                Assert.Equal(new[] { "VALVE02", "PUMP01" }, books.GetSortedForLanguage("de").Select(b => b.BookCode));
            }
        }

        // The raster encodings other than None, and the .pcx fallback when there is no .ilg.
        [Fact]
        public void RasterEncodingsAndPcxFallbackDecode()
        {
            // Run-length: palette entry 1 (blue) then 0 (red) as runs.
            File.WriteAllBytes(_library.Book("rle.ilg"), SmallLibrary.Concat(SmallLibrary.Header("ILG"), SmallLibrary.Raster(2, 2, 8, 4, 2, 2, 7),
                new byte[] { 0, 0, 255, 0, 255, 0, 0, 0 }, new byte[] { 1, 0xC3, 0, 0, 1, 0xC2, 0 }));
            // Group 4: an 8×8 all-white page is one V0 code ("1") per row.
            File.WriteAllBytes(_library.Book("g4.ilg"), SmallLibrary.Concat(SmallLibrary.Header("ILG"), SmallLibrary.Raster(8, 8, 1, 1, 0, 0, 1), new byte[] { 0xFF }));
            // JPEG, stored scrambled: each byte is rotated right by 2 after inverting.
            byte[] jpeg;
            // The JPEG is made at run time from a solid red 8×8 bitmap, then stored in the
            // scrambled form the decoder has to undo.
            using (Bitmap solid = new Bitmap(8, 8))
            using (MemoryStream stream = new MemoryStream())
            {
                using (Graphics graphics = Graphics.FromImage(solid))
                    graphics.Clear(Color.Red);
                solid.Save(stream, ImageFormat.Jpeg);
                // Each byte is inverted, then rotated right by 2, and the byte cast drops the high
                // bits of the left shift. For example, 0xD8 inverts to 0x27, 0x27>>2 is 0x09,
                // 0x27<<6 is 0x9C0, and (byte)(0x09|0x9C0) is 0xC9.
                jpeg = stream.ToArray().Select(b => (byte)(((b ^ 0xFF) >> 2) | ((b ^ 0xFF) << 6))).ToArray();
            }
            // The data length passed to Raster is the scrambled JPEG length, which the file header
            // has to match.
            File.WriteAllBytes(_library.Book("jpg.ilg"), SmallLibrary.Concat(SmallLibrary.Header("ILG"), SmallLibrary.Raster(8, 8, 24, 24, 0, 3, jpeg.Length), jpeg));
            // PCX (ZSoft run-length, 1 bit): row 0 is FF 00, row 1 is 00 00.
            File.WriteAllBytes(_library.Book("old.pcx"), SmallLibrary.Concat(SmallLibrary.Bin(w =>
            {
                // These are the standard 128-byte ZSoft PCX header fields. Four bytes come first:
                // manufacturer, version, encoding and bits per pixel. Then xmin 0, ymin 0, xmax 15
                // and ymax 1 give a 16×2 image.
                w.Write((byte)10); w.Write((byte)5); w.Write((byte)1); w.Write((byte)1);
                w.Write((short)0); w.Write((short)0); w.Write((short)15); w.Write((short)1);
                // The 54 bytes cover the resolution, the 16-colour palette, the reserved byte and
                // the plane count. Two bytes per line fit 16 one-bit pixels, and 60 bytes pad the
                // header to 128.
                w.Write(new byte[54]); w.Write((ushort)2); w.Write(new byte[60]);
            }), new byte[] { 0xC1, 0xFF, 0, 0xC2, 0 }));

            // Colours are compared as ARGB ints, because Color equality also compares names, not
            // only channel values.
            int blue = Color.Blue.ToArgb(), red = Color.Red.ToArgb(), white = Color.White.ToArgb(), black = Color.Black.ToArgb();
            // The palette holds two four-byte entries. The assertion expects pixel (0,0) from
            // entry 1 (blue) and pixel (1,0) from entry 0 (red).
            Assert.Equal(new[] { blue, red }, Pixels("rle", 0, 0, 1, 0));
            // Checking opposite corners covers the first and last of the eight rows that the one
            // byte of codes has to fill.
            Assert.Equal(new[] { white, white }, Pixels("g4", 0, 0, 7, 7));
            Color decoded = Color.FromArgb(Pixels("jpg", 4, 4)[0]);
            // JPEG is lossy, so the centre pixel only has to be clearly red, and the message shows
            // the colour actually decoded.
            Assert.True(decoded.R > 200 && decoded.G < 60 && decoded.B < 60, decoded.ToString());
            // Row 0 is 0xC1 0xFF (a run of one 0xFF) then a literal 00; row 1 is 0xC2 00 (two
            // zeros). So x=0 falls in the set bits (white), and x=8 and row 1 fall in clear bits
            // (black).
            Assert.Equal(new[] { white, black, black }, Pixels("old", 0, 0, 8, 0, 0, 1));
        }

        /// <summary>The ARGB values of the picture's pixels at the given x, y pairs.</summary>
        private int[] Pixels(string picture, params int[] xy)
        {
            // Every decoded raster, whatever its stored encoding, must come back as PNG.
            PictureResource resource = Load<PictureResource>(PersistIdentity.Resource("acme", "PUMP01", picture));
            Assert.Equal("image/png", resource.MimeType);
            using (Bitmap bitmap = new Bitmap(new MemoryStream(resource.Data)))
                return Enumerable.Range(0, xy.Length / 2).Select(i => bitmap.GetPixel(xy[2 * i], xy[2 * i + 1]).ToArgb()).ToArray();
        }

        // A page file whose time stamp is blank still loads; its published date is unknown.
        [Fact]
        public void PageWithBlankTimeStampLoads()
        {
            // Overwrites the bolt NUT01 catalogue so that it lists page N1, whose file n1.bli is
            // written next. The version-one test below overwrites the same file; xUnit runs tests
            // in one class one after another by default.
            File.WriteAllBytes(_library.Folder.Combine("lib", "bolt", "NUT01", "book.bbi"), SmallLibrary.Catalog("NUT01", "N1", "Nuts", "n1", null));
            byte[] page = SmallLibrary.Page("Nuts", "3-1");
            // Zeroes the 16 bytes from offset 22 of the generated page file.
            Array.Clear(page, 22, 16);
            File.WriteAllBytes(_library.Folder.Combine("lib", "bolt", "NUT01", "n1.bli"), page);

            Page loaded = Load<Page>(PersistIdentity.Page("bolt", "NUT01", "N1"));

            Assert.Equal("Nuts", loaded.Title);
            // DateTime.MinValue is the provider's value for an unknown date.
            Assert.Equal(DateTime.MinValue, loaded.PublishedDate);
        }

        // A version 1 catalogue's page takes its explicit number from the strings, not its location.
        [Fact]
        public void VersionOnePageRecordReadsItsExplicitNumber()
        {
            SmallLibrary.Heap strings = new SmallLibrary.Heap();
            // Each Add returns the heap offset of its string. These offsets are written into the
            // page record as shorts below.
            int name = strings.Add("N1"), number = strings.Add("7-1"), title = strings.Add("Nuts");
            File.WriteAllBytes(_library.Folder.Combine("lib", "bolt", "NUT01", "book.bbi"), SmallLibrary.Concat(
                SmallLibrary.Fixed("ImageLink", 10), SmallLibrary.Fixed("BBI", 4), Encoding.ASCII.GetBytes("00.000"), new byte[2], SmallLibrary.Bin(w =>
                {
                    // The first block carries the string heap, preceded by its byte length.
                    w.Write((short)101); w.Write((ushort)1); w.Write(strings.Bytes.Length); w.Write(strings.Bytes);
                    w.Write((short)2); w.Write((ushort)24); w.Write(1);
                    // The page record's name is "n1" padded to 8 bytes, followed by the heap
                    // offsets of the name, a zero, the number and the title, and then 8 zero
                    // bytes.
                    w.Write(SmallLibrary.Fixed("n1", 8)); w.Write((short)name); w.Write((short)0); w.Write((short)number); w.Write((short)title); w.Write(new byte[8]);
                })));

            Page page = Load<Book>(PersistIdentity.Book("bolt", "NUT01")).Pages.Single();

            Assert.Equal("Nuts", page.Title);
            Assert.Equal("7-1", page.ExplicitNumber);
        }

        /// <summary>Writes the notes as new private global notes, through a provider over a library folder of its own.</summary>
        private static void WriteGlobalNotes(string root, params Note[] added)
        {
            // Empty scope arguments make this a global collection, matching the all-empty identity
            // LoadGlobalNotes uses.
            NoteCollection notes = new NoteCollection("try", "", "", "", "");
            foreach (Note note in added)
                notes.Add(note);
            // The provider lists only lib in the given root, so these tests never touch the
            // fixture's library.
            using (FileProvider provider = SmallLibrary.Provider(root, "lib"))
                provider.Write(notes);
        }

        private static NoteCollection LoadGlobalNotes(string root)
        {
            using (FileProvider provider = SmallLibrary.Provider(root, "lib"))
                return (NoteCollection)((IPersistService)provider).Load(PersistIdentity.Notes("", "", "", "", "", 0, Access.Private));
        }

        // An added note that keeps its own id and one that takes an id from the pool get different ids.
        [Fact]
        public void AddedNotesGetDistinctIds()
        {
            using (TempFolder folder = new TempFolder())
            {
                TextNote kept = SmallLibrary.Note(Access.Private, "", "", "", "kept");
                // An explicit id of 1 can clash with an id taken from the pool. The assertion of 1
                // and 2 shows the pooled note is given a different id.
                kept.Id = 1;
                WriteGlobalNotes(folder.Path, kept, SmallLibrary.Note(Access.Private, "", "", "", "pooled"));

                Assert.Equal(new[] { 1, 2 }, LoadGlobalNotes(folder.Path).Select(n => n.Id).OrderBy(id => id));
            }
        }

        // A notes file that cannot be opened for writing fails the write instead of dropping the notes.
        [Fact]
        public void NoteWriteThatCannotOpenItsFileFails()
        {
            using (TempFolder folder = new TempFolder())
            {
                // A plain file named private stands where the private notes folder must be, so the
                // notes file below it cannot be created.
                File.WriteAllText(folder.Combine("private"), "not a folder");

                // Fully qualified because System.IO.IOException is also in scope through using
                // System.IO.
                Assert.Throws<Zallara.GalsaRen.Exceptions.IOException>(() => WriteGlobalNotes(folder.Path, SmallLibrary.Note(Access.Private, "", "", "", "lost")));
            }
        }

        // A field mapping note whose source line is empty still loads, and so do the notes after it.
        [Fact]
        public void FieldMappingWithEmptySourceLineLoads()
        {
            using (TempFolder folder = new TempFolder())
            {
                FieldMapping map = new FieldMapping { Access = Access.Private, Name = "map", MappedFrom = "PartNo", Type = FieldMappingType.Xpath, Status = Status.Original };
                WriteGlobalNotes(folder.Path, map, SmallLibrary.Note(Access.Private, "", "", "", "after"));
                string file = folder.Combine("private", "global.not");
                // Removing "BPartNo" after ">," leaves the mapping's source line empty. The file
                // is read and written with the same encoding so that every other byte keeps its
                // value.
                File.WriteAllText(file, File.ReadAllText(file, SmallLibrary.Code).Replace(">,BPartNo", ">,"), SmallLibrary.Code);

                NoteCollection notes = LoadGlobalNotes(folder.Path);

                Assert.Equal("map", notes.OfType<FieldMapping>().Single().Name);
                // The text note written after the mapping must still load, so the reader stays
                // aligned after the empty line.
                Assert.Equal("after", notes.OfType<TextNote>().Single().Description);
            }
        }

        // A string table read with a repeated string is written back with every string at its offset.
        [Fact]
        public void StringTableKeepsOffsetsWhenWrittenBack()
        {
            // Found by name through reflection: GetType returns null if the type is missing, and
            // the next call then throws instead of the test failing an assertion.
            Type table = typeof(FileProvider).Assembly.GetType("FieldListReaders.CatalogIndex");
            object index = Activator.CreateInstance(table, SmallLibrary.Code);
            // The strings sit at offsets A=0, B=2, A=4 and C=6, so the second A repeats the first.
            byte[] strings = Encoding.ASCII.GetBytes("A\0B\0A\0C\0");
            using (BinaryReader reader = new BinaryReader(new MemoryStream(strings)))
                table.GetMethod("ReadBlock", new[] { typeof(BinaryReader), typeof(int), typeof(int) }).Invoke(index, new object[] { reader, strings.Length, 1 });

            MethodInfo write = table.GetMethod("WriteTable");
            // The second parameter's enum type is taken from the method signature, so the test
            // needs no reference to it.
            byte[] written = SmallLibrary.Bin(w => write.Invoke(index, new[] { w, Enum.ToObject(write.GetParameters()[1].ParameterType, 101) }));

            // C must still be found at offset 6. If the repeated A were merged into the first, C
            // would move to offset 4.
            Assert.Equal("C", table.GetMethod("GetString").Invoke(index, new object[] { 6 }));
            // After the first 8 written bytes, the table must equal the input byte for byte,
            // repeated A included.
            Assert.Equal(strings, written.Skip(8).ToArray());
        }
    }
}
