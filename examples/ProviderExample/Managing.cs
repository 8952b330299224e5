using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Zallara.GalsaRen.Dom;
using Zallara.GalsaRen.Dom.Notes;
using Zallara.GalsaRen.Provider;
using Zallara.GalsaRen.Provider.Persist;
using Category = Zallara.GalsaRen.Dom.Notes.Category;
using CategoryCollection = Zallara.GalsaRen.Dom.Notes.CategoryCollection;

namespace ProviderExample
{
    internal static partial class Program
    {
        /// <summary>Runs the verb if it is one of this file's; false if it is not.</summary>
        private static bool Manage(FileProvider provider, string verb, string[] arguments)
        {
            // Every edit of a verb goes through this one manager. Library list edits are printed
            // from provider.Libraries after the manager is passed to SaveLibraries.
            IPersistManager manager = provider.CreateManager();
            switch (verb)
            {
                case "librarylist":
                    // librarylist add|remove|enable|disable|up|down FOLDER ...: prints the list as the host saves it
                    // (and writes it back to the list file the libraries were read from, if any).
                    for (int i = 0; i + 1 < arguments.Length; i += 2)
                    {
                        // Arguments are read in action/folder pairs, so an odd last word is
                        // ignored. Both add and the lookup use the full path, so a relative folder
                        // names the same entry either way.
                        string location = Path.GetFullPath(arguments[i + 1]);
                        if (arguments[i] == "add")
                        {
                            manager.Libraries.Add(location);
                            continue;
                        }
                        // Every action but add needs an existing entry. If there is none, Found
                        // throws, and edits from earlier pairs are then never saved. An unknown
                        // action does nothing once the lookup succeeds.
                        IPersistLibrary library = Found(manager.Libraries[location], "library " + location);
                        switch (arguments[i])
                        {
                            case "remove": library.Remove(); break;
                            case "enable": library.Disabled = false; break;
                            case "disable": library.Disabled = true; break;
                            case "up": library.IncreasePriority(); break;
                            case "down": library.DecreasePriority(); break;
                        }
                    }
                    provider.SaveLibraries(manager);
                    Console.WriteLine(provider.Libraries.OuterXml);
                    if (_listFile != null)
                        File.WriteAllText(_listFile, provider.Libraries.OuterXml);
                    return true;
                case "settings":
                    // settings [type=T] [sync=S] [location=L] [update=N] [purge=N]: saves, then reads back afresh.
                    {
                        // Settings apply to the first library only. With no libraries, First()
                        // throws InvalidOperationException.
                        IPersistLibrary library = manager.Libraries.First();
                        // Each word is split at its first '=' only, so location=a=b sets the
                        // location to a=b. A word without '=' gives a one-element pair. That word
                        // is ignored for an unknown key, and pair[1] throws
                        // IndexOutOfRangeException for a known one.
                        foreach (string[] pair in arguments.Select(a => a.Split(new[] { '=' }, 2)))
                        {
                            switch (pair[0])
                            {
                                // Enum names match regardless of case. An unknown name throws
                                // ArgumentException.
                                case "type": library.LibraryType = (LibraryType)Enum.Parse(typeof(LibraryType), pair[1], true); break;
                                case "sync": library.SyncType = (SyncType)Enum.Parse(typeof(SyncType), pair[1], true); break;
                                case "location": library.SyncLocation = pair[1]; break;
                                case "update": library.UpdateIntervalMinutes = int.Parse(pair[1]); break;
                                case "purge": library.PurgeIntervalMinutes = int.Parse(pair[1]); break;
                            }
                        }
                        library.Save();
                        // This reads back through a new manager, so the values shown are those
                        // Save stored rather than the edited object.
                        IPersistLibrary again = provider.CreateManager().Libraries.First();
                        Console.WriteLine("type={0} sync={1} location={2} update={3} purge={4}", again.LibraryType, again.SyncType,
                            again.SyncLocation, again.UpdateIntervalMinutes, again.PurgeIntervalMinutes);
                        PrintFile(Path.Combine(again.ResolvedLocation, "remote.config"));
                        PrintFile(Path.Combine(again.ResolvedLocation, "remote.times"));
                        return true;
                    }
                case "clearcache":
                    {
                        IPersistLibrary library = manager.Libraries.First();
                        library.ClearCache();
                        // The effect of ClearCache is shown by whether remote.times remains.
                        Console.WriteLine("remote.times exists: " + File.Exists(Path.Combine(library.ResolvedLocation, "remote.times")));
                        return true;
                    }
                case "prepare":
                    // prepare [nocontent] | prepare PUB [BOOK|catalog]: then lists the files written.
                    {
                        bool result;
                        // No argument prepares with content (true), and nocontent passes false.
                        // Words after nocontent are ignored.
                        if (arguments.Length == 0 || arguments[0] == "nocontent")
                            result = manager.Prepare(arguments.Length == 0);
                        else if (arguments.Length == 1)
                            result = Publisher(manager, arguments[0]).Prepare(true);
                        else if (arguments[1] == "catalog")
                            result = Publisher(manager, arguments[0]).Catalog.Prepare();
                        else
                            result = Book(manager, arguments[0], arguments[1]).Prepare();
                        Console.WriteLine("prepared: " + result);
                        PrintTree(manager.Libraries.First().ResolvedLocation);
                        return true;
                    }
                case "compress":
                case "expand":
                    // compress|expand [PUB [BOOK]]: then lists the book folders with a digest of each file.
                    {
                        // One branch serves both verbs. The result line appends ed to the verb,
                        // giving compressed or expanded.
                        bool compress = verb == "compress";
                        bool result;
                        // Arguments after BOOK are ignored.
                        if (arguments.Length == 0)
                            result = compress ? manager.Compress() : manager.Expand();
                        else if (arguments.Length == 1)
                            result = compress ? Publisher(manager, arguments[0]).Compress() : Publisher(manager, arguments[0]).Expand();
                        else
                        {
                            IPersistBook book = Book(manager, arguments[0], arguments[1]);
                            result = compress ? book.Compress() : book.Expand();
                        }
                        Console.WriteLine(verb + "ed: " + result);
                        PrintTree(manager.Libraries.First().ResolvedLocation);
                        return true;
                    }
                // With no arguments, arguments[0] throws IndexOutOfRangeException. An unknown
                // first word removes nothing, but the tree is still printed.
                case "remove":
                    // remove publisher PUB | book PUB BOOK | catalog PUB [CATEGORY] | library FOLDER
                    switch (arguments[0])
                    {
                        case "publisher": Publisher(manager, arguments[1]).Remove(); break;
                        case "book": Book(manager, arguments[1], arguments[2]).Remove(); break;
                        case "catalog":
                            // With a category code, only that category is removed; without one,
                            // the whole catalog is.
                            IPersistCatalog catalog = Publisher(manager, arguments[1]).Catalog;
                            (arguments.Length > 2 ? Found(catalog.Categories[arguments[2]], "category " + arguments[2]) : catalog).Remove();
                            break;
                        case "library":
                            // Only this branch changes the library list, so only it saves and
                            // prints the list.
                            Found(manager.Libraries[Path.GetFullPath(arguments[1])], "library " + Path.GetFullPath(arguments[1])).Remove();
                            provider.SaveLibraries(manager);
                            Console.WriteLine(provider.Libraries.OuterXml);
                            break;
                    }
                    // The tree is that of the first library as it stands now. If the only library
                    // was just removed, First() throws.
                    PrintTree(manager.Libraries.First().ResolvedLocation);
                    return true;
                case "alias":
                    // alias PUB BOOK NEWCODE DESCRIPTION LOCATION: then lists what a provider over LOCATION finds.
                    {
                        IPersistBook book = Book(manager, arguments[0], arguments[1]);
                        book.CreateAliasBook(arguments[2], arguments[3], arguments[4]);
                        PrintTree(arguments[4]);
                        // A separate provider over the alias folder lists what that folder holds.
                        // The using block disposes it before the verb returns.
                        using (FileProvider aliasProvider = CreateProvider(new[] { arguments[4] }))
                        {
                            foreach (IPersistPublisher publisher in aliasProvider.CreateManager().Libraries.First().Publishers)
                                foreach (IPersistBook alias in publisher.Books)
                                    Console.WriteLine("{0} {1} {2}: {3}", publisher.PublisherCode, publisher.PublisherDescription, alias.BookCode, alias.BookDescription);
                        }
                        return true;
                    }
                case "note":
                    // note PUB BOOK add TEXT | edit ID TEXT | delete ID: saves private notes, then lists them reloaded.
                    {
                        NoteCollection notes = LoadNotes(provider, arguments[0], arguments[1]);
                        // The stored note is looked up only for edit and delete, and only among
                        // private notes. A non-numeric ID makes int.Parse throw FormatException.
                        TextNote stored = arguments.Length > 3 && arguments[2] != "add"
                            ? Found(notes.OfType<TextNote>().FirstOrDefault(n => n.Id == int.Parse(arguments[3]) && n.Access == Access.Private), "note " + arguments[3]) : null;
                        switch (arguments[2])
                        {
                            case "add":
                                // Description and Annotation both get the same text.
                                notes.Add(new TextNote { PublisherCode = arguments[0], BookCode = arguments[1], Access = Access.Private, Status = Status.Added, Description = arguments[3], Annotation = arguments[3] });
                                break;
                            case "edit":
                                // Edit and delete add a new note with the same Id, a Status, and
                                // the stored note as OriginalNote. The stored note itself is not
                                // changed here.
                                notes.Add(new TextNote { Id = stored.Id, PublisherCode = stored.PublisherCode, BookCode = stored.BookCode, Access = stored.Access, Status = Status.Edited, OriginalNote = stored, Description = arguments[4], Annotation = arguments[4] });
                                break;
                            case "delete":
                                notes.Add(new TextNote { Id = stored.Id, PublisherCode = stored.PublisherCode, BookCode = stored.BookCode, Access = stored.Access, Status = Status.Deleted, OriginalNote = stored });
                                break;
                        }
                        provider.Write(notes);
                        // A fresh provider over the first library's Location reloads the notes, so
                        // the list shows what Write saved rather than the in-memory collection.
                        using (FileProvider fresh = CreateProvider(new[] { manager.Libraries.First().Location }))
                            foreach (TextNote note in LoadNotes(fresh, arguments[0], arguments[1]).OfType<TextNote>())
                                Console.WriteLine("{0} {1} {2} {3}: {4}", note.Id, note.Access, note.Scope, note.Status, note.Description);
                        return true;
                    }
                case "category":
                    // category private|public CODE TEXT: saves a note category, then lists the categories reloaded.
                    {
                        // Categories are loaded as private with empty publisher and book codes,
                        // while the new category's Access comes from the first argument.
                        CategoryCollection categories = (CategoryCollection)provider.Load(PersistIdentity.Categories(string.Empty, string.Empty, Access.Private));
                        Access access = (Access)Enum.Parse(typeof(Access), arguments[0], true);
                        categories.Add(new Category(access, arguments[1], string.Empty, "0", true, true, provider.LanguageCode, arguments[2], DateTime.Now) { Status = Status.Added });
                        provider.Write(categories);
                        using (FileProvider fresh = CreateProvider(new[] { manager.Libraries.First().Location }))
                            foreach (Category category in (CategoryCollection)fresh.Load(PersistIdentity.Categories(string.Empty, string.Empty, Access.Private)))
                                Console.WriteLine("{0} {1} {2} {3}", category.Access, category.Code, category.LanguageCode, category.Translation);
                        return true;
                    }
                default:
                    return false;
            }
        }

        /// <summary>
        /// Publisher and book codes given to the managing verbs are looked up in the first library
        /// only.
        /// </summary>
        private static IPersistPublisher Publisher(IPersistManager manager, string code)
        {
            return Publisher(manager.Libraries.First(), code);
        }

        private static IPersistPublisher Publisher(IPersistLibrary library, string code)
        {
            return Found(library.Publishers[code], "publisher " + code);
        }

        private static IPersistBook Book(IPersistManager manager, string publisher, string code)
        {
            return Book(manager.Libraries.First(), publisher, code);
        }

        private static IPersistBook Book(IPersistLibrary library, string publisher, string code)
        {
            return Found(Publisher(library, publisher).Books[code], "book " + publisher + "/" + code);
        }

        /// <summary>What a lookup found; for nothing, a KeyNotFoundException that Main reports in one line.</summary>
        private static T Found<T>(T value, string what) where T : class
        {
            if (value == null)
                throw new KeyNotFoundException(what + " not found");
            return value;
        }

        private static NoteCollection LoadNotes(FileProvider provider, string publisherCode, string bookCode)
        {
            return (NoteCollection)provider.Load(PersistIdentity.Notes(publisherCode, bookCode, string.Empty, string.Empty, string.Empty, 0, Access.Private));
        }

        private static void PrintFile(string path)
        {
            // A missing file prints as its name followed by ": none".
            Console.WriteLine(Path.GetFileName(path) + (File.Exists(path) ? ":\n" + File.ReadAllText(path) : ": none"));
        }

        /// <summary>Every file under the folder with its length and the start of its SHA-1.</summary>
        private static void PrintTree(string folder)
        {
            using (SHA1 sha = SHA1.Create())
            {
                // Ordinal order keeps the listing the same under every culture.
                foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    byte[] bytes = File.ReadAllBytes(file);
                    // Each path is shown relative to the folder. The digest is the first 4 bytes
                    // of SHA-1 as 8 hex digits; for example, bytes 0A-1B-2C-3D print as 0A1B2C3D.
                    // Each file is read whole into memory.
                    Console.WriteLine("{0} {1} {2}", file.Substring(folder.Length).TrimStart(Path.DirectorySeparatorChar), bytes.Length,
                        BitConverter.ToString(sha.ComputeHash(bytes), 0, 4).Replace("-", string.Empty));
                }
            }
        }
    }
}
