/*
 * Integration tests that drive a FileProvider against a source library reached either directly as
 * a file URI or through a local HTTP server (PythonServer or ListenerServer). Each test builds a
 * source folder and a local library with the Loopback and SmallLibrary helpers, runs a sync or a
 * load, and then checks the returned trace text and the files on disk. The tests cover mirroring
 * and updates, purging by interval, offline and cancelled runs, cached reads, book installs
 * between libraries, dynamic books compiled at run time by PlugIn, conditional and retried
 * downloads, book codes that contain an apostrophe, and date handling that does not depend on
 * culture. Servers and providers are disposed before most file assertions, so each run has
 * finished by the time its results are read.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Microsoft.CSharp;
using Xunit;
using Zallara.GalsaRen.Dom;
using Zallara.GalsaRen.Exceptions;
using Zallara.GalsaRen.Provider;
using Zallara.GalsaRen.Provider.Persist;
using Zallara.Tests.Provider.Reading;
using DomBook = Zallara.GalsaRen.Dom.Book;

namespace Zallara.Tests.Provider.Syncing
{
    public class SyncingTests
    {
        // ---- the jobs ----

        [Theory]
        [InlineData("file")]
        [InlineData("http")]
        public void Sync_MirrorsTheSourceAddsAndUpdatesAndTracesTheSummary(string scheme)
        {
            // Each test works inside its own TempFolder, so source folders, local libraries and
            // remote.times files from one test cannot affect another.
            using (TempFolder root = new TempFolder())
            {
                string source = root.Combine("source"), local = root.Combine("local");
                Loopback.Source(source);
                // For the "file" case no server is started; the using statement accepts the null,
                // and the local library then points at the source folder's file URI instead of a
                // server URL.
                using (PythonServer server = scheme == "http" ? new PythonServer(source) : null)
                {
                    // The trailing slash makes the file URI name the source folder itself, so
                    // relative names resolve inside it.
                    Loopback.Local(local, server != null ? server.Url : new Uri(source + "/").AbsoluteUri);
                    // Sync returns the trace text of the run; the first run starts from an empty
                    // local library, so everything in the source is reported as added.
                    string first = Loopback.Sync(local);

                    Assert.Contains("Publisher Added : (acme)", first);
                    Assert.Contains(@"Book Added : (acme\pump01)", first);
                    // Compares the catalog, definition and readme files byte for byte, which shows
                    // the sync copies them unchanged.
                    foreach (string file in new[] { "man.lst", "acme/man.def", "acme/readme.txt", "acme/book.lst", "acme/pump01/book.def", "acme/pump01/book.cat" })
                        Assert.Equal(File.ReadAllBytes(Path.Combine(source, file)), File.ReadAllBytes(Path.Combine(local, file)));

                    // A changed book, a new book, and a local book file older than the source's.
                    Loopback.Text(Path.Combine(local, "acme", "pump01", "page1.xml"), "old");
                    Loopback.Text(Path.Combine(source, "acme", "pump01", "book.def"), "Pump Manual v2\r\n");
                    // valve02 exists only in the source, so the second sync must report it as a
                    // new book under the existing publisher.
                    Loopback.Text(Path.Combine(source, "acme", "valve02", "book.def"), "Valve Manual\r\n");
                    Loopback.Prepare(source);
                    // The second run sees both the edited pump01 definition and the new valve02
                    // folder.
                    string second = Loopback.Sync(local);

                    Assert.Contains(@"Book Updated : (acme\pump01) Acme Corporation Pump Manual v2", second);
                    Assert.Contains(@"Book Added : (acme\valve02)", second);
                    // The local page1.xml was overwritten with "old" before this run; finding
                    // "hello" again shows that a stale file inside an updated book is replaced
                    // from the source.
                    Assert.Equal("hello", File.ReadAllText(Path.Combine(local, "acme", "pump01", "page1.xml")));
                    // The local publisher's book.lst must also list the new book, not just hold
                    // its folder.
                    Assert.Contains("valve02", File.ReadAllText(Path.Combine(local, "acme", "book.lst")));
                }
            }
        }

        [Fact]
        public void Purge_RemovesWhatIsGoneLongerThanTheInterval_KeepsWhatIsGoneLess()
        {
            using (TempFolder root = new TempFolder())
            {
                string source = root.Combine("source"), local = root.Combine("local");
                // Adds two more acme books and two more publishers, so the test can compare one
                // purged and one kept book, and one purged and one kept publisher.
                Loopback.Source(source, "acme/valve02", "acme/hose03", "bolt/nut01", "clamp/ring01");
                // A purge interval of 60 minutes: anything missing from the source for longer than
                // that is removed on the next sync.
                Loopback.Local(local, new Uri(source + "/").AbsoluteUri, purgeMinutes: 60);
                Loopback.Sync(local);
                foreach (string gone in new[] { "acme/valve02", "acme/hose03", "bolt", "clamp" })
                    Directory.Delete(Path.Combine(source, gone.Replace('/', Path.DirectorySeparatorChar)), true);
                Loopback.Prepare(source);
                // valve02 and bolt were last seen two hours ago; hose03 and clamp a moment ago.
                Loopback.Backdate(local, "acme", "valve02", DateTime.UtcNow.AddHours(-2));
                // A null book code backdates the publisher entry itself rather than one of its
                // books.
                Loopback.Backdate(local, "bolt", null, DateTime.UtcNow.AddHours(-2));

                // Worked case: valve02 and bolt were last seen 120 minutes ago, more than the
                // 60-minute interval, so they are purged; hose03 and clamp were seen moments ago,
                // well under 60, so they stay on disk.
                string trace = Loopback.Sync(local);

                Assert.Contains(@"Book Purged : (acme\valve02)", trace);
                Assert.Contains("Publisher Purged : (bolt)", trace);
                Assert.False(Directory.Exists(Path.Combine(local, "acme", "valve02")));
                Assert.False(Directory.Exists(Path.Combine(local, "bolt")));
                Assert.True(File.Exists(Path.Combine(local, "acme", "hose03", "book.def")));
                Assert.True(File.Exists(Path.Combine(local, "clamp", "man.def")));
                // pump01 still exists in the source, so the purge must leave it alone.
                Assert.True(File.Exists(Path.Combine(local, "acme", "pump01", "book.def")));
            }
        }

        [Fact]
        public void WorkOffline_StopsTheRun_AndCancelFromAProgressHandlerEndsItWithCancelledException()
        {
            using (TempFolder root = new TempFolder())
            {
                string source = root.Combine("source"), local = root.Combine("local");
                Loopback.Source(source);
                Loopback.Local(local, new Uri(source + "/").AbsoluteUri);
                bool result;
                using (FileProvider provider = Loopback.Provider(local))
                {
                    // WorkOffline is set before Sync, so the run is refused; the result is false
                    // and no publisher folder is created.
                    provider.WorkOffline = true;
                    Loopback.Sync(provider, out result);
                }
                Assert.False(result);
                Assert.False(Directory.Exists(Path.Combine(local, "acme")));

                string trace;
                List<string> seen = new List<string>();
                using (FileProvider provider = Loopback.Provider(local))
                {
                    // The handler records every progress message so the test can later prove that
                    // no book file was reached.
                    provider.LibraryProgress += (sender, e) =>
                    {
                        seen.Add(e.Message);
                        // Cancel is set only when a message mentions man.def, which stops the run
                        // while the publisher definition is being handled and before any book is
                        // started.
                        e.Cancel = e.Message != null && e.Message.Contains("man.def");
                    };
                    trace = Loopback.Sync(provider, out result);
                }
                Assert.False(result);
                Assert.Contains("Synchronizing cancelled", trace);
                // No message ever mentioned book.def, so the cancel took effect before the book
                // stage began.
                Assert.DoesNotContain(seen, m => m != null && m.Contains("book.def"));
                Assert.False(Directory.Exists(Path.Combine(local, "acme", "pump01")));
            }
        }

        [Fact]
        public void OpenFile_InANonLocalLibrary_DownloadsAStaleFileFirst()
        {
            using (TempFolder root = new TempFolder())
            {
                // SmallLibrary.Build creates its library under root/lib, and the server below
                // serves that folder.
                SmallLibrary.Build(root.Path, false);
                string local = root.Combine("cached");
                using (PythonServer server = new PythonServer(root.Combine("lib")))
                {
                    // A Cached library syncs its listings but fetches book files only when they
                    // are opened.
                    Loopback.Local(local, server.Url, LibraryType.Cached);
                    Loopback.Sync(local);
                    string book = Path.Combine(local, "acme", "PUMP01");
                    // After the sync book.bbi is still missing, which shows the sync did not pull
                    // the whole book.
                    Assert.False(File.Exists(Path.Combine(book, "book.bbi")));
                    // Stale: not the indexed time stamp or length, and older than the source's file.
                    File.WriteAllBytes(Path.Combine(book, "doc.res"), new byte[100]);
                    // An early, fixed write time makes the local copy older than the source's, so
                    // the loader treats it as stale.
                    File.SetLastWriteTimeUtc(Path.Combine(book, "doc.res"), new DateTime(2020, 1, 1));

                    using (FileProvider provider = Loopback.Provider(local))
                    {
                        // Loading the book and its resource triggers the download of stale files
                        // before they are read.
                        DomBook read = (DomBook)provider.Load(PersistIdentity.Book("acme", "PUMP01"));
                        Resource resource = (Resource)provider.Load(PersistIdentity.Resource("acme", "PUMP01", "P1", "doc.res"));

                        Assert.Equal("Pump overview", read.Pages.Single().Title);
                        Assert.Equal("<html>hi</html>", System.Text.Encoding.ASCII.GetString(resource.Data));
                    }
                    // Once the provider is disposed, the cached doc.res holds the source's bytes
                    // rather than the 100 zero bytes written above.
                    Assert.Equal(File.ReadAllBytes(root.Combine("lib", "acme", "PUMP01", "doc.res")), File.ReadAllBytes(Path.Combine(book, "doc.res")));
                }
            }
        }

        [Fact]
        public void InstallBooks_CopiesFromALocalLibrary_AndDownloadsFromARemoteOne_WithProgress()
        {
            using (TempFolder root = new TempFolder())
            {
                SmallLibrary.Build(root.Path, false);
                string copied = root.Combine("copied"), cached = root.Combine("cached"), downloaded = root.Combine("downloaded");
                Directory.CreateDirectory(copied);
                List<int> progress = new List<int>();
                // The provider is opened over two libraries, the empty target and the source, so
                // the manager can address both by path.
                using (FileProvider provider = Loopback.Provider(copied, root.Combine("lib")))
                {
                    provider.LibraryProgress += (sender, e) => progress.Add(e.ProgressPercentage);
                    IPersistManager manager = provider.CreateManager();
                    // Libraries are indexed by their folder path, and publishers and books by
                    // their codes.
                    IPersistBook pump = manager.Libraries[root.Combine("lib")].Publishers["acme"].Books["PUMP01"];
                    Assert.True(manager.Libraries[copied].CanInstallBooks(new[] { pump }));
                    // Pairs turns "acme/PUMP01" into the (publisher, book) pair that InstallBooks
                    // expects.
                    Assert.True(manager.InstallBooks(root.Combine("lib"), copied, Pairs("acme/PUMP01"), false));
                }
                foreach (string file in Directory.GetFiles(root.Combine("lib", "acme", "PUMP01")))
                    Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(copied, "acme", "PUMP01", Path.GetFileName(file))));
                Assert.Contains("PUMP01", File.ReadAllText(Path.Combine(copied, "acme", "book.lst")));
                // At least one progress event reported 100 percent during the install.
                Assert.Contains(100, progress);

                using (PythonServer server = new PythonServer(root.Combine("lib")))
                {
                    Loopback.Local(cached, server.Url, LibraryType.Cached);
                    // Only the cached library is synced, so it knows VALVE02 while the downloaded
                    // library stays empty.
                    Loopback.Sync(cached);
                    Loopback.Local(downloaded, server.Url, LibraryType.Cached);
                    using (FileProvider provider = Loopback.Provider(downloaded, cached))
                    {
                        IPersistManager manager = provider.CreateManager();
                        IPersistBook valve = manager.Libraries[cached].Publishers["acme"].Books["VALVE02"];
                        Assert.True(manager.Libraries[downloaded].CanInstallBooks(new[] { valve }));
                        // Installs from the cached library into the downloaded one; both are
                        // backed by the same server.
                        Assert.True(manager.InstallBooks(cached, downloaded, Pairs("acme/VALVE02"), true));
                    }
                }
                Assert.Equal(File.ReadAllBytes(root.Combine("lib", "acme", "VALVE02", "book.def")), File.ReadAllBytes(Path.Combine(downloaded, "acme", "VALVE02", "book.def")));
                // The publisher's man.def arrives along with the installed book.
                Assert.True(File.Exists(Path.Combine(downloaded, "acme", "man.def")));
            }
        }

        [Fact]
        public void DynamicBook_IsPreparedByItsPlugInInAnotherDomain_WithTheHostsConfiguration()
        {
            using (TempFolder root = new TempFolder())
            {
                SmallLibrary.Build(root.Path, false);
                // Result 0 is passed to the compiled PrepareBook; the failing case below uses 1.
                PlugIn(root.Combine("lib", "acme", "PUMP01", "book.net.dll"), 0);
                using (FileProvider provider = Loopback.Provider(root.Combine("lib")))
                {
                    // The host's ConfigureBook handler sets the page reference "P1", which
                    // PrepareBook receives as its page argument.
                    provider.ConfigureBook += (sender, e) => e.PageReference = "P1";
                    DomBook book = (DomBook)provider.Load(PersistIdentity.Book("acme", "PUMP01"));

                    // The Built attribute is assembled by the plug-in as "publisher/book page
                    // language", so this value shows which arguments reached it.
                    Assert.Equal("acme/PUMP01 P1 en", book.Attributes.Single(a => a.Name == "Built").Value);
                    // The plug-in writes its own AppDomain name into the Domain field; a name that
                    // differs from this domain's shows it ran in another domain.
                    Assert.NotEqual(AppDomain.CurrentDomain.FriendlyName, book.Fields.Single(f => f.Name == "Domain").Value);
                    Assert.Equal("Pump overview", book.Pages.Single().Title);
                }
            }
        }

        // ---- their rules ----

        [Fact]
        public void BookSync_WithSyncTypeNone_Succeeds()
        {
            using (TempFolder root = new TempFolder())
            {
                string local = root.Combine("local");
                Loopback.Source(local);
                // An empty sync address with SyncType.None: the book has nothing to sync from and
                // is still expected to report success.
                Loopback.Local(local, string.Empty, sync: SyncType.None);
                using (FileProvider provider = Loopback.Provider(local))
                    Assert.True(provider.CreateManager().Libraries.First().Publishers["acme"].Books["pump01"].Sync());
            }
        }

        [Fact]
        public void Downloads_AskIfModifiedSince_LetTheHostChangeEachRequest_AndRetryWhenAsked()
        {
            using (TempFolder root = new TempFolder())
            {
                string source = root.Combine("source"), local = root.Combine("local");
                Loopback.Source(source);
                using (ListenerServer server = new ListenerServer(source))
                {
                    Loopback.Local(local, server.Url);
                    bool result;
                    // The server answers the next request with a 503; without a handler asking for
                    // a retry, the run fails.
                    server.Unavailable = 1;
                    using (FileProvider provider = Loopback.Provider(local))
                    {
                        Loopback.Sync(provider, out result);
                        Assert.False(result); // the 503 is not retried by default
                    }

                    server.Unavailable = 1;
                    server.Requests.Clear();
                    int retries = 0;
                    using (FileProvider provider = Loopback.Provider(local))
                    {
                        // Any progress event that carries an exception asks for a retry and counts
                        // it; exactly one retry is expected for the single 503.
                        provider.LibraryProgress += (sender, e) => { if (e.Exception != null) { e.Retry = true; retries++; } };
                        // DownloadRequest lets the host edit each outgoing request; the header
                        // value is checked on every request the server saw.
                        provider.DownloadRequest += (sender, e) => e.Request.Headers["X-Host"] = "try";
                        Loopback.Sync(provider, out result);
                    }
                    Assert.True(result);
                    Assert.Equal(1, retries);
                    Assert.True(File.Exists(Path.Combine(local, "acme", "readme.txt")));
                    // Each recorded request is an array: element 0 is the path, 2 is the X-Host
                    // header and 3 is the status code sent back.
                    Assert.All(server.Requests, r => Assert.Equal("try", r[2]));

                    server.Requests.Clear();
                    Loopback.Sync(local);
                    // The third sync has nothing new to fetch, so the readme request is expected
                    // to be a conditional one.
                    string[] readme = server.Requests.Single(r => r[0] == "/acme/readme.txt");
                    Assert.NotNull(readme[1]);
                    // Element 1, the conditional date sent by the client, is present, and the
                    // server answers 304 Not Modified.
                    Assert.Equal("304", readme[3]);
                }
            }
        }

        [Fact]
        public void DynamicBook_WhosePlugInFails_IsNotRead()
        {
            using (TempFolder root = new TempFolder())
            {
                SmallLibrary.Build(root.Path, false);
                // Result 1 makes PrepareBook report failure, and loading the book must then throw
                // an exception derived from BaseException.
                PlugIn(root.Combine("lib", "acme", "PUMP01", "book.net.dll"), 1);
                using (FileProvider provider = Loopback.Provider(root.Combine("lib")))
                    Assert.ThrowsAny<BaseException>(() => provider.Load(PersistIdentity.Book("acme", "PUMP01")));
            }
        }

        [Fact]
        public void Sync_StampsALocalBookWhoseCodeHasAnApostrophe_AndPurgesItByThatTime()
        {
            using (TempFolder root = new TempFolder())
            {
                string source = root.Combine("source"), local = root.Combine("local"), times = Path.Combine(local, "remote.times");
                Loopback.Source(source);
                Loopback.Local(local, new Uri(source + "/").AbsoluteUri, purgeMinutes: 60);
                Loopback.Sync(local);
                // o'neil01 is created only in the local library, after the first sync, so the
                // source never contains it.
                Loopback.Text(Path.Combine(local, "acme", "o'neil01", "book.def"), "Local Manual\r\n");

                // The book is kept on this run, since it has only just gone missing, and its
                // last-synced time is written to remote.times.
                Loopback.Sync(local);
                Assert.True(Directory.Exists(Path.Combine(local, "acme", "o'neil01")));
                XmlDocument document = new XmlDocument();
                document.Load(times);
                // Double quotes around the XPath literal let the apostrophe in o'neil01 appear
                // without escaping.
                XmlElement entry = (XmlElement)document.SelectSingleNode("//lastsyncedtime[@book=\"o'neil01\"]");
                // Missing from the source since two hours ago.
                entry.SetAttribute("value", DateTime.UtcNow.AddHours(-2).ToString("yyyyMMddHHmmss"));
                document.Save(times);

                // With the stamp older than the interval, this sync removes the local folder.
                Loopback.Sync(local);
                Assert.False(Directory.Exists(Path.Combine(local, "acme", "o'neil01")));
            }
        }

        [Fact]
        public void BookTimes_OfABookWhoseCodeHasAnApostrophe_AreKeptWhenReadAndRemovedWithTheBook()
        {
            using (TempFolder root = new TempFolder())
            {
                string source = root.Combine("source"), local = root.Combine("local"), times = Path.Combine(local, "remote.times");
                Loopback.Source(source, "acme/o'neil01");
                // The book exists in both the source and the local folder, so loading it needs no
                // download.
                Loopback.Source(local, "acme/o'neil01");
                Loopback.Local(local, new Uri(source + "/").AbsoluteUri, LibraryType.Cached);
                using (FileProvider provider = Loopback.Provider(local))
                {
                    // Loading the book in the Cached library records its entry in remote.times.
                    provider.Load(PersistIdentity.Book("acme", "o'neil01"));
                    Assert.Contains("book=\"o'neil01\"", File.ReadAllText(times));

                    // Remove must drop the book's times entry and its line in the publisher's
                    // book.lst.
                    provider.CreateManager().Libraries.First().Publishers["acme"].Books["o'neil01"].Remove();
                }
                Assert.DoesNotContain("o'neil01", File.ReadAllText(times));
                Assert.DoesNotContain("o'neil01", File.ReadAllText(Path.Combine(local, "acme", "book.lst")));
            }
        }

        /// <summary>
        /// Splits each "publisher/book" string at '/': "acme/PUMP01" gives ("acme", "PUMP01"). A
        /// string without '/' throws, and any parts after the second are ignored.
        /// </summary>
        private static IList<KeyValuePair<string, string>> Pairs(params string[] books)
        {
            return books.Select(b => new KeyValuePair<string, string>(b.Split('/')[0], b.Split('/')[1])).ToList();
        }

        /// <summary>Compiles a short dynamic book plug-in whose PrepareBook returns the given LoadResult.</summary>
        private static void PlugIn(string path, int loadResult)
        {
            // The class and method shape is what the provider looks for in book.net.dll;
            // loadResult is spliced in as an integer literal for the return value.
            string code = @"namespace Zallara.GalsaRen {
  public class DynamicDerivedBookProvider {
    public string BookXml { get; private set; }
    public int PrepareBook(string p, string b, string page, string item, string cp, string cb, string filters, string language) {
      BookXml = ""<book><attribute name='Built' value='"" + p + ""/"" + b + "" "" + page + "" "" + language + ""'/>""
        + ""<field name='Domain' value='"" + System.AppDomain.CurrentDomain.FriendlyName + ""'/></book>"";
      return " + loadResult + @";
    }
  }
}";
            // GenerateInMemory is false so the assembly is written to path, the book folder's
            // book.net.dll, where the provider loads it.
            CompilerParameters options = new CompilerParameters { OutputAssembly = path, GenerateInMemory = false };
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(options, code);
            // Only real errors fail the test; compiler warnings are allowed.
            Assert.DoesNotContain(results.Errors.Cast<CompilerError>(), e => !e.IsWarning);
        }

        [Fact]
        public void Sync_InACultureThatCannotReadEnglishDates_KeepsTheServersFileTimes()
        {
            using (TempFolder root = new TempFolder())
            {
                string source = root.Combine("source"), local = root.Combine("local");
                Loopback.Source(source);
                DateTime modified = new DateTime(2021, 3, 15, 0, 0, 0, DateTimeKind.Utc);
                // Gives the source readme a known UTC write time, which the server reports and the
                // sync must carry over to the local copy.
                File.SetLastWriteTimeUtc(Path.Combine(source, "acme", "readme.txt"), modified);
                // The thread culture is saved and restored in finally, so later tests on this
                // thread keep the original culture even if the sync throws.
                CultureInfo culture = Thread.CurrentThread.CurrentCulture;
                using (PythonServer server = new PythonServer(source))
                {
                    Loopback.Local(local, server.Url);
                    try
                    {
                        Thread.CurrentThread.CurrentCulture = new CultureInfo("ro-MD"); // its own names read no "Mon, 15 Mar 2021"
                        Loopback.Sync(local);
                    }
                    finally
                    {
                        Thread.CurrentThread.CurrentCulture = culture;
                    }
                }
                // The local file carries the server's time exactly, so the HTTP date was parsed
                // independently of the current culture.
                Assert.Equal(modified, File.GetLastWriteTimeUtc(Path.Combine(local, "acme", "readme.txt")));
            }
        }

        [Fact]
        public void Sync_FromAServerThatSendsNoModificationTimes_WritesTheFilesWithTheirOwnTimes()
        {
            using (TempFolder root = new TempFolder())
            {
                string source = root.Combine("source"), local = root.Combine("local");
                Loopback.Source(source);
                // With modification times switched off, the client has no server time to apply to
                // the files it writes.
                using (ListenerServer server = new ListenerServer(source) { SendsModificationTimes = false })
                {
                    Loopback.Local(local, server.Url);
                    Loopback.Sync(local);
                }

                Assert.Equal("extra", File.ReadAllText(Path.Combine(local, "acme", "readme.txt")));
                // Without a server time, the local file keeps the time it was written, which falls
                // within the last day.
                Assert.True(File.GetLastWriteTimeUtc(Path.Combine(local, "acme", "readme.txt")) > DateTime.UtcNow.AddDays(-1));
            }
        }

        [Fact]
        public void PublisherSync_WithNoSyncAddress_FailsWithoutThrowing()
        {
            using (TempFolder root = new TempFolder())
            {
                string local = root.Combine("local");
                Loopback.Source(local);
                // A full sync type but an empty address, so the publisher has nowhere to sync
                // from.
                Loopback.Local(local, string.Empty, sync: SyncType.Full);
                using (FileProvider provider = Loopback.Provider(local))
                {
                    IPersistManager manager = provider.CreateManager();
                    // Verbose reporting is enabled so the failure is reported as fully as
                    // possible, yet Sync must still return false rather than throw.
                    manager.ReportingLevel = ReportingLevel.Verbose;
                    Assert.False(manager.Libraries.First().Publishers["acme"].Sync());
                }
            }
        }
    }
}
