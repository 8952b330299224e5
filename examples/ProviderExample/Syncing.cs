using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Zallara.GalsaRen.Dom;
using Zallara.GalsaRen.Provider;
using Zallara.GalsaRen.Provider.Persist;

namespace ProviderExample
{
    internal static partial class Program
    {
        /// <summary>Runs the verb if it is one of this file's; false if it is not.</summary>
        /// <remarks>
        /// The library's source is its setting (remote.config: see the settings verb), e.g. file:///srv/lib or http://127.0.0.1:8000/.
        /// sync [cancel|offline|retry] | install SOURCEFOLDER PUB/BOOK... [full] | open PUB BOOK [RESOURCE...] | dynamic PUB BOOK [PAGE]
        /// </remarks>
        private static bool Sync(FileProvider provider, string verb, string[] a)
        {
            switch (verb)
            {
                case "sync":
                    {
                        // The host's part: a listener for the summary, the level, then Syncing around the run.
                        IPersistManager manager = HostSetup(provider, a.Contains("cancel"), a.Contains("retry"));
                        provider.WorkOffline = a.Contains("offline");
                        manager.Syncing = true;
                        bool result = manager.Sync();
                        manager.Syncing = false;
                        Console.WriteLine("synced: " + result);
                        foreach (IPersistLibrary library in manager.Libraries)
                            ListFiles(library.ResolvedLocation);
                        return true;
                    }
                case "install":
                    {
                        // install SOURCEFOLDER PUB/BOOK... [full]: into the first library of the list.
                        IPersistManager manager = HostSetup(provider, false, false);
                        IPersistLibrary destination = manager.Libraries.First();
                        string source = Path.GetFullPath(a[0]);
                        List<KeyValuePair<string, string>> books = a.Skip(1).Where(b => b.Contains('/'))
                            .Select(b => new KeyValuePair<string, string>(b.Split('/')[0], b.Split('/')[1])).ToList();
                        // The source joins this run's list (not saved) so the chosen books can be asked about first.
                        IPersistLibrary sourceLibrary = manager.Libraries.Add(source);
                        bool can = destination.CanInstallBooks(books.Select(b => Book(sourceLibrary, b.Key, b.Value)).ToList());
                        Console.WriteLine("can install: " + can);
                        if (can)
                            Console.WriteLine("installed: " + manager.InstallBooks(source, destination.ResolvedLocation, books, a.Contains("full")));
                        ListFiles(destination.ResolvedLocation);
                        return true;
                    }
                case "open":
                    {
                        // open PUB BOOK [RESOURCE...]: reads the book (and resources) as the engine does;
                        // in a non-local library Book.OpenFile first downloads what is stale.
                        HostSetup(provider, false, false);
                        Zallara.GalsaRen.Dom.Book book = (Zallara.GalsaRen.Dom.Book)provider.Load(PersistIdentity.Book(a[0], a[1]));
                        Console.WriteLine("book {0}: {1} page(s)", book.BookCode, book.Pages.Count());
                        foreach (string resource in a.Skip(2))
                        {
                            Resource data = (Resource)provider.Load(PersistIdentity.Resource(a[0], a[1], book.Pages.First().Reference, resource));
                            Console.WriteLine("{0}: {1} bytes", resource, data.Data == null ? 0 : data.Data.Length);
                        }
                        foreach (IPersistLibrary library in provider.CreateManager().Libraries)
                            ListFiles(library.ResolvedLocation);
                        return true;
                    }
                case "dynamic":
                    {
                        // dynamic PUB BOOK [PAGE]: a book with book.net.dll; the host configures it (at PAGE), then reads it.
                        provider.ConfigureBook += (sender, e) =>
                        {
                            e.CurrentPublisherCode = e.PublisherCode;
                            e.CurrentBookCode = e.BookCode;
                            e.PageReference = Arg(a, 2);
                            Console.WriteLine("configure {0}/{1} ({2})", e.PublisherCode, e.BookCode, e.LanguageCode);
                        };
                        Zallara.GalsaRen.Dom.Book book = (Zallara.GalsaRen.Dom.Book)provider.Load(PersistIdentity.Book(a[0], a[1]));
                        foreach (Zallara.GalsaRen.Dom.Attributes.Attribute attribute in book.Attributes)
                            Console.WriteLine("attribute {0} = {1}", attribute.Name, attribute.Value);
                        foreach (Field field in book.Fields)
                            Console.WriteLine("field {0} = {1}", field.Name, field.Value);
                        foreach (Page page in book.Pages)
                            Console.WriteLine("page {0}: {1}", page.Reference, page.Title);
                        return true;
                    }
                default:
                    return false;
            }
        }

        /// <summary>Trace to the console, verbose reporting, and handlers for progress and web requests.</summary>
        private static IPersistManager HostSetup(FileProvider provider, bool cancel, bool retry)
        {
            int retries = 3;
            Trace.Listeners.Add(new ConsoleTraceListener());
            provider.LibraryProgress += (sender, e) =>
            {
                Console.WriteLine("progress {0}% {1}{2}", e.ProgressPercentage, e.Message, e.Exception == null ? string.Empty : " (error)");
                // Cancelling from a handler ends the run with the engine's CancelledException.
                e.Cancel = cancel;
                // An error (401, 407, 502-504, no connection, a missing file:) is tried again when the handler asks.
                e.Retry = retry && e.Exception != null && retries-- > 0;
            };
            provider.DownloadRequest += (sender, e) => Console.WriteLine("request {0}", e.Request.RequestUri);
            IPersistManager manager = provider.CreateManager();
            manager.ReportingLevel = ReportingLevel.Verbose;
            return manager;
        }

        private static void ListFiles(string folder)
        {
            Console.WriteLine(folder + ":");
            if (Directory.Exists(folder))
                foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                    Console.WriteLine("  {0} {1}", file.Substring(folder.Length + 1), new FileInfo(file).Length);
        }
    }
}
