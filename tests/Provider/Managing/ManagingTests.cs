/*
 * Tests that drive a FileProvider the way a host does, against library folders built on disk
 * inside a temporary folder, and check both the files it writes and what it reads back. Each test
 * builds its fixture files, makes a fresh provider for almost every step so state is re-read from
 * disk, then calls manager, library, publisher, book or note operations. Fixture files and the
 * provider share one Windows-1252 encoding. Private and public note folders sit beside the
 * libraries in the same temporary folder, so every provider made in one test sees the same notes
 * and categories.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Xunit;
using Zallara.GalsaRen.Dom;
using Zallara.GalsaRen.Dom.Notes;
using Zallara.GalsaRen.Provider;
using Zallara.GalsaRen.Provider.Persist;
using Category = Zallara.GalsaRen.Dom.Notes.Category;
using CategoryCollection = Zallara.GalsaRen.Dom.Notes.CategoryCollection;
using DomBook = Zallara.GalsaRen.Dom.Book;

namespace Zallara.Tests.Provider.Managing
{
    /// <summary>Managing libraries, books and notes on disk, through the provider as a host uses it.</summary>
    public class ManagingTests
    {
        /// <summary>
        /// The provider is built with this encoding, fixtures are written in it, and Lines reads
        /// listings back in it. Characters outside it would not survive those steps.
        /// </summary>
        private static readonly Encoding Code = Encoding.GetEncoding(1252);

        // ---- the jobs ----

        [Fact]
        public void LibraryListChangesComeBackInTheXml()
        {
            // Each test works in its own TempFolder. Everything it writes lives under that folder
            // until the using block disposes it.
            using (TempFolder t = new TempFolder())
            {
                // These paths only go into the libraries XML. This test never creates them on
                // disk, so the list operations here act on the XML list alone.
                string a = t.Combine("a"), b = t.Combine("b"), c = t.Combine("c");
                FileProvider provider = Provider(t, a, b);
                IPersistManager manager = provider.CreateManager();
                // With c appended to a, b, moving c up gives a, c, b, and moving a down gives c,
                // a, b. That is the order the saved XML must show, with b carrying the disabled
                // attribute.
                manager.Libraries.Add(c);
                manager.Libraries[c].IncreasePriority();
                manager.Libraries[a].DecreasePriority();
                manager.Libraries[b].Disabled = true;
                provider.SaveLibraries(manager);
                Assert.Equal(Xml(c, a, b + "|True"), provider.Libraries.OuterXml);

                // A manager created after SaveLibraries reads the list the provider now holds.
                // This shows that the disabled flag came back from the saved XML.
                manager = provider.CreateManager();
                Assert.True(manager.Libraries[b].Disabled);
                manager.Libraries[b].Disabled = false;
                // Re-enabling b drops its disabled attribute, and removing a leaves c, b in their
                // earlier relative order.
                manager.Libraries[a].Remove();
                provider.SaveLibraries(manager);
                Assert.Equal(Xml(c, b), provider.Libraries.OuterXml);
            }
        }

        /// <summary>
        /// A cached library keeps its sync settings across providers. Syncing records verification
        /// and per-book sync times, and ClearCache removes the times file but keeps the settings
        /// file.
        /// </summary>
        [Fact]
        public void SettingsAreSavedToRemoteConfigAndTimesKeptUntilTheCacheIsCleared()
        {
            using (TempFolder t = new TempFolder())
            {
                // The source library is prepared first, so the cached library has listings to sync
                // from.
                string source = Library(t, "source");
                Assert.True(Provider(t, source).CreateManager().Prepare(true));
                string cached = t.Combine("cached");
                Directory.CreateDirectory(cached);
                // The cached folder starts empty. It must exist before the provider is pointed at
                // it.
                IPersistManager manager = Provider(t, cached).CreateManager();
                IPersistLibrary library = manager.Libraries.First();
                library.LibraryType = LibraryType.Cached;
                library.SyncType = SyncType.Full;
                library.SyncLocation = source;
                library.UpdateIntervalMinutes = 60;
                library.PurgeIntervalMinutes = 120;
                // Save writes these settings. The assertion at the end of the test shows they live
                // in remote.config inside the cached folder.
                library.Save();

                // A brand-new provider reads the library back, so the values checked here come
                // from disk, not from the object that was edited.
                IPersistLibrary again = Provider(t, cached).CreateManager().Libraries.First();
                Assert.Equal(new object[] { LibraryType.Cached, SyncType.Full, source, 60, 120 },
                    new object[] { again.LibraryType, again.SyncType, again.SyncLocation, again.UpdateIntervalMinutes, again.PurgeIntervalMinutes });

                // The manager is marked as syncing before Sync is called on the library.
                again.Manager.Syncing = true;
                Assert.True(again.Sync());
                // A book is loaded through a new provider over the cached folder after the sync.
                // The XPath checks then expect a library-wide verified entry with no publisher
                // attribute and a synced entry for acme/pump01.
                Provider(t, cached).Load(PersistIdentity.Book("acme", "pump01"));
                XmlDocument times = new XmlDocument();
                times.Load(Path.Combine(cached, "remote.times"));
                Assert.NotNull(times.SelectSingleNode("//lastverifiedtimes/lastverifiedtime[not(@publisher)]"));
                Assert.NotNull(times.SelectSingleNode("//lastsyncedtimes/lastsyncedtime[@publisher='acme' and @book='pump01']"));

                // After clearing the cache, remote.times is gone but remote.config remains, so the
                // settings outlive the cached timing data.
                again.ClearCache();
                Assert.False(File.Exists(Path.Combine(cached, "remote.times")));
                Assert.True(File.Exists(Path.Combine(cached, "remote.config")));
            }
        }

        /// <summary>
        /// A full Prepare turns the raw definition files into listings and catalogs, and a new
        /// provider reads descriptions and category trees from them.
        /// </summary>
        [Fact]
        public void PrepareWritesTheListingsAndManifestsThatReadingReadsBack()
        {
            using (TempFolder t = new TempFolder())
            {
                string lib = Library(t, "lib");
                Assert.True(Provider(t, lib).CreateManager().Prepare(true));
                // Each man.lst line begins with the publisher code and the first line of its
                // man.def. Acme's TITLE line adds the trailing en entry, and beta has no TITLE, so
                // its line is just code and name.
                Assert.Equal(new[] { "acme,Acme Corporation,,,en=Acme Corporation", "beta,Beta" }, Lines(lib, "man.lst"));
                // Each book.lst line is code, the first line of book.def, and the CAT,PUB path.
                // For example, Engines\Pumps comes straight from pump01's definition.
                Assert.Equal(new[] { @"pump01,Pump Manual,Engines\Pumps", "valve02,Valve Manual,Valves" }, Lines(lib, "acme", "book.lst"));
                Assert.Contains("TITLE,en,Acme Corporation", Lines(lib, "acme", "man.def"));
                Assert.True(File.Exists(Path.Combine(lib, "acme", "pump01", "book.cat")));

                FileProvider provider = Provider(t, lib);
                IPersistPublisher acme = provider.CreateManager().Libraries.First().Publishers["acme"];
                Assert.Equal("Acme Corporation", acme.PublisherDescription);
                // The backslash path in book.def becomes nested categories, Engines then Pumps,
                // and pump01 is the only book under Pumps.
                Assert.Equal("pump01", acme.Catalog.Categories["Engines"].Categories["Pumps"].Books.Single().BookCode);
                DomBook book = (DomBook)provider.Load(PersistIdentity.Book("acme", "pump01"));
                Assert.Equal("Pump Manual", book.BookDescription);
            }
        }

        /// <summary>
        /// Compressing a book must not change what readers get, and expanding it must restore the
        /// original files byte for byte.
        /// </summary>
        [Fact]
        public void CompressAndExpandServeTheSameBytes()
        {
            using (TempFolder t = new TempFolder())
            {
                string lib = Library(t, "lib");
                Assert.True(Provider(t, lib).CreateManager().Prepare(true));
                string folder = Path.Combine(lib, "acme", "pump01");
                // The page bytes are captured before compression so the expanded copy can be
                // compared to them.
                byte[] page = File.ReadAllBytes(Path.Combine(folder, "page1.txt"));
                string served = PublishedNote(t, lib);
                Assert.Equal("Published note|Check the seals", served);

                Assert.True(Publisher(t, lib, "acme").Books["pump01"].Compress());
                // After Compress, the book folder holds only these three files. Page1.txt and the
                // notes file are no longer loose files, yet the published note is still served.
                Assert.Equal(new[] { "book.cat", "book.def", "book.sfb" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));
                Assert.Equal(served, PublishedNote(t, lib));

                // Expand is run from the manager, not the book. It removes book.sfb and brings
                // page1.txt back unchanged.
                Assert.True(Provider(t, lib).CreateManager().Expand());
                Assert.False(File.Exists(Path.Combine(folder, "book.sfb")));
                Assert.Equal(page, File.ReadAllBytes(Path.Combine(folder, "page1.txt")));
                Assert.Equal(served, PublishedNote(t, lib));
            }
        }

        /// <summary>
        /// Removing a book, a category, a publisher and a library. The first three delete folders
        /// and listing lines on disk; removing a library only changes the list.
        /// </summary>
        [Fact]
        public void RemoveDeletesFromDiskAndListings()
        {
            using (TempFolder t = new TempFolder())
            {
                string lib = Library(t, "lib"), other = t.Combine("other");
                Assert.True(Provider(t, lib).CreateManager().Prepare(true));

                Publisher(t, lib, "acme").Books["pump01"].Remove();
                Assert.False(Directory.Exists(Path.Combine(lib, "acme", "pump01")));
                // Removing pump01 deletes its folder and drops its line from book.lst, leaving
                // valve02's line.
                Assert.Equal(new[] { "valve02,Valve Manual,Valves" }, Lines(lib, "acme", "book.lst"));

                // Removing the Valves category deletes valve02, its only book. With no books left,
                // book.lst itself is deleted rather than left empty.
                Publisher(t, lib, "acme").Catalog.Categories["Valves"].Remove();
                Assert.False(Directory.Exists(Path.Combine(lib, "acme", "valve02")));
                Assert.False(File.Exists(Path.Combine(lib, "acme", "book.lst")));

                Publisher(t, lib, "beta").Remove();
                Assert.False(Directory.Exists(Path.Combine(lib, "beta")));
                // Removing beta deletes its folder and its man.lst line.
                Assert.Equal(new[] { "acme,Acme Corporation,,,en=Acme Corporation" }, Lines(lib, "man.lst"));

                FileProvider provider = Provider(t, lib, other);
                IPersistManager manager = provider.CreateManager();
                // Removing a library only drops it from the list. The assertion after
                // SaveLibraries shows that the remaining library folder is still on disk.
                manager.Libraries[other].Remove();
                provider.SaveLibraries(manager);
                Assert.Equal(Xml(lib), provider.Libraries.OuterXml);
                Assert.True(Directory.Exists(lib));
            }
        }

        /// <summary>
        /// An alias book written into another root has everything a provider over that root alone
        /// needs to open it.
        /// </summary>
        [Fact]
        public void AliasBookIsWrittenAndOpens()
        {
            using (TempFolder t = new TempFolder())
            {
                string lib = Library(t, "lib"), alias = t.Combine("alias");
                Assert.True(Provider(t, lib).CreateManager().Prepare(true));
                Publisher(t, lib, "acme").Books["pump01"].CreateAliasBook("pumpalias", "Pump Alias", alias);
                // The alias root gets its own copy of the publisher definition plus the alias
                // book's files.
                foreach (string file in new[] { "acme/man.def", "acme/pumpalias/book.bbi", "acme/pumpalias/book.def" })
                    Assert.True(File.Exists(Path.Combine(alias, file)), file);

                DomBook book = (DomBook)Provider(t, alias).Load(PersistIdentity.Book("acme", "pumpalias"));
                // The publisher description comes from the copied man.def, and the book
                // description from the alias name passed in.
                Assert.Equal(new[] { "Acme Corporation", "Pump Alias" }, new[] { book.PublisherDescription, book.BookDescription });
            }
        }

        [Fact]
        public void AliasBookReadsTheBookItStandsFor()
        {
            using (TempFolder t = new TempFolder())
            {
                // The alias is written to lib2, while the book it stands for stays in lib.
                Reading.SmallLibrary.Build(t.Path, false);
                using (FileProvider provider = Reading.SmallLibrary.Provider(t.Path, "lib", "lib2"))
                    provider.CreateManager().Libraries.First().Publishers["acme"].Books["PUMP01"].CreateAliasBook("PUMPALIAS", "Pump Alias", t.Combine("lib2"));

                // A provider over both roots opens the alias. It reports the alias code and
                // description but the page list and page title of PUMP01.
                using (FileProvider provider = Reading.SmallLibrary.Provider(t.Path, "lib", "lib2"))
                {
                    DomBook book = (DomBook)provider.Load(PersistIdentity.Book("acme", "PUMPALIAS"));
                    Assert.Equal(new[] { "PUMPALIAS", "Pump Alias", "P1" }, new[] { book.BookCode, book.BookDescription, book.Pages.Single().Reference });
                    Assert.Equal("Pump overview", ((Page)provider.Load(PersistIdentity.Page("acme", "PUMPALIAS", "P1"))).Title);
                }
            }
        }

        /// <summary>
        /// Notes are added, then edited and deleted by Id, then reloaded. Categories are saved to
        /// their private and public files and loaded together.
        /// </summary>
        [Fact]
        public void NotesAddedEditedDeletedAndCategoriesAreSavedAndLoadBack()
        {
            using (TempFolder t = new TempFolder())
            {
                string lib = Library(t, "lib");
                Assert.True(Provider(t, lib).CreateManager().Prepare(true));
                NoteCollection notes = PrivateNotes(t, lib);
                notes.Add(Text("first"));
                notes.Add(Text("second"));
                Provider(t, lib).Write(notes);
                // The loaded collection also holds the library's published note, so only private
                // notes are kept. Ordering by Id gives the two saved notes in a fixed order.
                TextNote[] saved = PrivateNotes(t, lib).OfType<TextNote>().Where(n => n.Access == Access.Private).OrderBy(n => n.Id).ToArray();
                Assert.Equal(new[] { "first", "second" }, saved.Select(n => n.Annotation));

                notes = PrivateNotes(t, lib);
                // An edit is a new TextNote that carries the saved Id, Status Edited and the
                // original note. The multi-line annotation checks that line breaks survive a save
                // and load.
                notes.Add(new TextNote { Id = saved[0].Id, PublisherCode = "acme", BookCode = "pump01", Access = Access.Private, Status = Status.Edited, OriginalNote = saved[0], Description = "d", Annotation = "first, edited" + Environment.NewLine + "line two" });
                // A deletion is sent the same way, with Status Deleted and the original note
                // attached.
                notes.Add(new TextNote { Id = saved[1].Id, PublisherCode = "acme", BookCode = "pump01", Access = Access.Private, Status = Status.Deleted, OriginalNote = saved[1] });
                Provider(t, lib).Write(notes);
                // Single ensures the deleted note is gone and exactly one private note is left,
                // with its Id unchanged.
                TextNote edited = PrivateNotes(t, lib).OfType<TextNote>().Single(n => n.Access == Access.Private);
                Assert.Equal(saved[0].Id, edited.Id);
                Assert.Equal("first, edited" + Environment.NewLine + "line two", edited.Annotation);
                // Private notes for a book are written under the private folder, mirroring the
                // publisher and book path.
                Assert.True(File.Exists(Path.Combine(t.Path, "private", "acme", "pump01", "book$.not")));

                CategoryCollection categories = new CategoryCollection();
                // The translation contains a comma, so loading it back intact shows that the
                // category file keeps a comma inside a value.
                categories.Add(new Category(Access.Private, "WORK", string.Empty, "3", true, true, "en", "Work, items", DateTime.Now) { Status = Status.Added });
                categories.Add(new Category(Access.Public, "SAFE", string.Empty, "4", false, false, "en", "Safety", DateTime.Now) { Status = Status.Added });
                Provider(t, lib).Write(categories);
                Assert.True(File.Exists(Path.Combine(t.Path, "private", "category.pri")));
                Assert.True(File.Exists(Path.Combine(t.Path, "public", "category.pub")));
                // The load asks for private categories, yet both entries are expected back. Each
                // entry is joined as access, code, image id, predefined flag, visibility and
                // translation, then sorted so the order is fixed.
                CategoryCollection loaded = (CategoryCollection)Provider(t, lib).Load(PersistIdentity.Categories(string.Empty, string.Empty, Access.Private));
                Assert.Equal(new[] { "Private WORK 3 True True Work, items", "Public SAFE 4 False False Safety" },
                    loaded.Select(c => string.Join(" ", c.Access, c.Code, c.ImageId, c.IsPredefinedImage, c.Visible, c.Translation)).OrderBy(s => s));
            }
        }

        // ---- their rules ----

        [Fact]
        public void LibraryListEdgesAndReaddedLibraryStartsEnabled()
        {
            using (TempFolder t = new TempFolder())
            {
                string a = t.Combine("a"), b = t.Combine("b");
                FileProvider provider = Provider(t, a, b);
                IPersistManager manager = provider.CreateManager();
                // a is already first and b already last, so these moves leave the order a, b.
                manager.Libraries[a].IncreasePriority();
                manager.Libraries[b].DecreasePriority();
                manager.Libraries[b].Disabled = true;
                manager.Libraries[b].Remove();
                // Re-adding b after removing it drops the disabled flag set just before. Adding a
                // again leaves one a, so the XML is still a, b.
                manager.Libraries.Add(b);
                manager.Libraries.Add(a);
                provider.SaveLibraries(manager);
                Assert.Equal(Xml(a, b), provider.Libraries.OuterXml);
            }
        }

        /// <summary>
        /// With default settings no remote.config exists. Saving a non-default sync type creates
        /// it, and saving the default again deletes it.
        /// </summary>
        [Fact]
        public void DefaultSettingsLeaveNoRemoteConfig()
        {
            using (TempFolder t = new TempFolder())
            {
                string lib = Library(t, "lib");
                IPersistLibrary library = Provider(t, lib).CreateManager().Libraries.First();
                Assert.Equal(new object[] { LibraryType.Local, SyncType.None, 10080, 524160 },
                    new object[] { library.LibraryType, library.SyncType, library.UpdateIntervalMinutes, library.PurgeIntervalMinutes });
                library.SyncType = SyncType.Full;
                library.Save();
                Assert.True(File.Exists(Path.Combine(lib, "remote.config")));
                library.SyncType = SyncType.None;
                library.Save();
                Assert.False(File.Exists(Path.Combine(lib, "remote.config")));
            }
        }

        /// <summary>
        /// Each level's Prepare writes only its own files: publisher listings, one book's catalog,
        /// every catalog of a publisher, and the library listing.
        /// </summary>
        [Fact]
        public void PrepareAtEachLevelWritesItsOwnFiles()
        {
            using (TempFolder t = new TempFolder())
            {
                string lib = Library(t, "lib");
                string pump = Path.Combine(lib, "acme", "pump01"), valve = Path.Combine(lib, "acme", "valve02");
                IPersistLibrary library = Provider(t, lib).CreateManager().Libraries.First();
                // Publisher Prepare(false) writes acme's book.lst but no book.cat, so book
                // catalogs are left to the book and catalog levels.
                Assert.True(library.Publishers["acme"].Prepare(false));
                Assert.True(File.Exists(Path.Combine(lib, "acme", "book.lst")));
                Assert.False(File.Exists(Path.Combine(pump, "book.cat")));

                Assert.True(library.Publishers["acme"].Books["pump01"].Prepare());
                Assert.True(File.Exists(Path.Combine(pump, "book.cat")));
                Assert.False(File.Exists(Path.Combine(valve, "book.cat")));
                // Catalog Prepare writes valve02's book.cat, which book-level Prepare on pump01
                // did not.
                Assert.True(library.Publishers["acme"].Catalog.Prepare());
                Assert.True(File.Exists(Path.Combine(valve, "book.cat")));
                Assert.False(File.Exists(Path.Combine(lib, "man.lst")));
                Assert.True(library.Prepare(false));
                Assert.True(File.Exists(Path.Combine(lib, "man.lst")));
            }
        }

        /// <summary>
        /// A man.def that names code page 1251 is read and rewritten in that code page, not in the
        /// provider's own encoding.
        /// </summary>
        [Fact]
        public void ManDefKeepsItsOwnCodePage()
        {
            using (TempFolder t = new TempFolder())
            {
                Encoding cyrillic = Encoding.GetEncoding(1251);
                string lib = t.Combine("lib");
                Write(lib, "ivan/man.def", "Иван Ltd\r\nCODEPAGE,1251\r\nTITLE,ru,Иван\r\nCAT_DESC,ru,ENG,Двигатели\r\n", cyrillic);
                Write(lib, "ivan/b1/book.def", "B1\r\nCAT,PUB,ENG\r\n", cyrillic);
                IPersistManager manager = Provider(t, lib).CreateManager();
                // Prepare runs twice, so the second run rewrites the file the first one wrote. The
                // text must still decode in 1251 afterwards.
                Assert.True(manager.Prepare(true));
                Assert.True(manager.Prepare(true));
                string manDef = File.ReadAllText(Path.Combine(lib, "ivan", "man.def"), cyrillic);
                // The first two lines are kept as written, and the Cyrillic category description
                // is still readable in 1251.
                Assert.StartsWith("Иван Ltd\r\nCODEPAGE,1251\r\n", manDef);
                Assert.Contains("CAT_DESC,ru,ENG,Двигатели", manDef);
                IPersistPublisher ivan = Provider(t, lib).CreateManager().Libraries.First().Publishers["ivan"];
                Assert.Equal("Двигатели", ivan.BookCategoryTranslations["ENG"].Cast<Translation>().Single().TranslatedValue);
            }
        }

        /// <summary>
        /// With unicode listings on, Prepare writes .lstx files in UTF-8 instead of .lst files.
        /// Those files are rewritten when a publisher is removed and read back for descriptions.
        /// </summary>
        [Fact]
        public void UnicodeListingsAreWrittenAndRewrittenInUtf8()
        {
            using (TempFolder t = new TempFolder())
            {
                string lib = t.Combine("lib");
                Write(lib, "acme/man.def", "Ünïcode Ltd\r\nCODEPAGE,1252\r\n", Code);
                Write(lib, "acme/pump01/book.def", "Pümp\r\n", Code);
                Write(lib, "beta/man.def", "Beta\r\n", Code);
                // The non-ASCII book title is written to book.lstx and must read back unchanged as
                // UTF-8.
                Assert.True(Provider(t, lib, true).CreateManager().Prepare(true));
                Assert.Equal("pump01,Pümp", File.ReadAllText(Path.Combine(lib, "acme", "book.lstx"), Encoding.UTF8).Trim());
                Assert.False(File.Exists(Path.Combine(lib, "man.lst")));

                // Removing a publisher rewrites man.lstx through the listing writer of a sync.
                Provider(t, lib, true).CreateManager().Libraries.First().Publishers["beta"].Remove();
                // After beta is removed, man.lstx holds only acme.
                Assert.Equal("acme,Ünïcode Ltd", File.ReadAllText(Path.Combine(lib, "man.lstx"), Encoding.UTF8).Trim());
                // A new provider reads the description from the UTF-8 listing with its accented
                // letters intact.
                Assert.Equal("Ünïcode Ltd", Provider(t, lib, true).CreateManager().Libraries.First().Publishers["acme"].PublisherDescription);
            }
        }

        /// <summary>
        /// A link note whose prompt spans three lines is saved and read back whole.
        /// </summary>
        [Fact]
        public void LinkNotesWithMultiLinePromptsAreSaved()
        {
            using (TempFolder t = new TempFolder())
            {
                string lib = Library(t, "lib");
                Assert.True(Provider(t, lib).CreateManager().Prepare(true));
                NoteCollection notes = PrivateNotes(t, lib);
                string prompt = "one" + Environment.NewLine + "two" + Environment.NewLine + "three";
                notes.Add(new HyperlinkNote { PublisherCode = "acme", BookCode = "pump01", Access = Access.Private, Status = Status.Added, Description = "link", Link = "http://example.com/a", Prompt = prompt });
                Provider(t, lib).Write(notes);
                HyperlinkNote saved = PrivateNotes(t, lib).OfType<HyperlinkNote>().Single();
                // The read prompt is trimmed at the end, so trailing whitespace added on save does
                // not fail the comparison.
                Assert.Equal(new[] { "link", "http://example.com/a", prompt }, new[] { saved.Description, saved.Link, saved.Prompt.TrimEnd() });
            }
        }

        /// <summary>
        /// Definitions naming these code pages must still load. The test expects the provider to
        /// fall back to its own encoding and read the ASCII titles correctly.
        /// </summary>
        [Theory]
        [InlineData(42)]
        [InlineData(12345)]
        public void DefinitionsNamingACodePageThePlatformLacksAreReadInTheDefault(int codePage)
        {
            using (TempFolder t = new TempFolder())
            {
                string lib = t.Combine("lib");
                Write(lib, "acme/man.def", "Acme Corporation\r\nCODEPAGE," + codePage + "\r\n", Code);
                Write(lib, "acme/pump01/book.def", "Pump Manual\r\nCODEPAGE," + codePage + "\r\n", Code);
                IPersistPublisher acme = Provider(t, lib).CreateManager().Libraries.First().Publishers["acme"];
                Assert.Equal("Acme Corporation", acme.PublisherDescription);
                Assert.Equal("Pump Manual", acme.Books["pump01"].BookDescription);
            }
        }

        // ---- a small library made for the try ----

        /// <summary>Publisher acme (pump01 with a published note, valve02) and beta (b1); nothing prepared.</summary>
        private static string Library(TempFolder t, string name)
        {
            // The fixture's book$.not holds one note that loads as Access.Published. Its two ">"
            // lines become the description and annotation that PublishedNote checks.
            string lib = t.Combine(name);
            Write(lib, "acme/man.def", "Acme Corporation\r\nTITLE,en,Acme Corporation\r\n", Code);
            Write(lib, "acme/pump01/book.def", "Pump Manual\r\nCAT,PUB,Engines\\Pumps\r\n", Code);
            Write(lib, "acme/pump01/page1.txt", "hello page one", Code);
            Write(lib, "acme/pump01/book$.not", "*,Sun Dec 13 10:00:00 2026\r\n=,7,BK,,Sun Dec 13 10:00:00 2026,0,0,0\r\na,TXT,0,,0,0,,\r\n>,Published note\r\n>,Check the seals\r\n", Code);
            Write(lib, "acme/valve02/book.def", "Valve Manual\r\nCAT,PUB,Valves\r\n", Code);
            Write(lib, "acme/valve02/v.txt", "valve", Code);
            Write(lib, "beta/man.def", "Beta\r\n", Code);
            Write(lib, "beta/b1/book.def", "B1\r\n", Code);
            return lib;
        }

        /// <summary>A provider as a host makes it; setting the list drops what earlier tests left in the cache.</summary>
        private static FileProvider Provider(TempFolder t, params string[] libraries)
        {
            // No library here uses unicode listings.
            return Provider(t, libraries, false);
        }

        private static FileProvider Provider(TempFolder t, string library, bool unicode)
        {
            // This overload wraps the single library in an array.
            return Provider(t, new[] { library }, unicode);
        }

        private static FileProvider Provider(TempFolder t, string[] libraries, bool unicode)
        {
            // Both note folders sit under the test's temporary folder, so successive providers in
            // one test share saved notes and categories.
            FileProvider provider = new FileProvider(null, Code, "en", Path.Combine(t.Path, "private"), Path.Combine(t.Path, "public"));
            provider.UseUnicodeListings = unicode;
            XmlDocument document = new XmlDocument();
            document.LoadXml(Xml(libraries));
            // The library list is set from freshly built XML, so each provider starts from exactly
            // the libraries passed in.
            provider.Libraries = document.DocumentElement;
            return provider;
        }

        /// <summary>
        /// A "|True" suffix marks a library as disabled, and the five-character suffix is cut from
        /// the path. For example, "x|True" yields value "x" with disabled="True". Tests compare
        /// OuterXml as strings, so this attribute order and self-closing form must match what the
        /// provider writes.
        /// </summary>
        private static string Xml(params string[] libraries)
        {
            return "<libraries>" + string.Concat(libraries.Select(l => l.EndsWith("|True")
                ? "<library value=\"" + l.Substring(0, l.Length - 5) + "\" disabled=\"True\" />"
                : "<library value=\"" + l + "\" />")) + "</libraries>";
        }

        /// <summary>
        /// A fresh provider is made on each call, so the publisher reflects what is on disk right
        /// now.
        /// </summary>
        private static IPersistPublisher Publisher(TempFolder t, string lib, string code)
        {
            return Provider(t, lib).CreateManager().Libraries.First().Publishers[code];
        }

        /// <summary>
        /// Single fails unless exactly one published text note is loaded for acme/pump01.
        /// </summary>
        private static string PublishedNote(TempFolder t, string lib)
        {
            TextNote note = PrivateNotes(t, lib).OfType<TextNote>().Single(n => n.Access == Access.Published);
            return note.Description + "|" + note.Annotation;
        }

        private static NoteCollection PrivateNotes(TempFolder t, string lib)
        {
            // The load asks for private notes of acme/pump01. The collection also carries the
            // published note, which is why callers filter by Access.
            return (NoteCollection)Provider(t, lib).Load(PersistIdentity.Notes("acme", "pump01", string.Empty, string.Empty, string.Empty, 0, Access.Private));
        }

        private static TextNote Text(string text)
        {
            return new TextNote { PublisherCode = "acme", BookCode = "pump01", Access = Access.Private, Status = Status.Added, Description = text, Annotation = text };
        }

        private static string[] Lines(params string[] path)
        {
            // Listings are read in the same Windows-1252 encoding used to write the fixtures.
            return File.ReadAllLines(Path.Combine(path), Code);
        }

        private static void Write(string lib, string file, string text, Encoding encoding)
        {
            // The parent directories are created first, so the fixture can be written in any
            // order, file by file.
            string path = Path.Combine(lib, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text, encoding);
        }
    }
}
