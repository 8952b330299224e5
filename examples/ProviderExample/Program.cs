using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Zallara.GalsaRen.Exceptions;
using Zallara.GalsaRen.Provider;

namespace ProviderExample
{
    /// <summary>
    /// Does what the viewer engine would do with the provider: usage is
    /// <c>ProviderExample VERB LIBRARYFOLDER[;LIBRARYFOLDER...]|LIBRARIES.xml [ARGUMENTS...]</c>.
    /// The verbs for reading are in Reading.cs, those for managing libraries, books and notes in Managing.cs,
    /// those for sync, install, purge and dynamic books in Syncing.cs.
    /// </summary>
    internal static partial class Program
    {
        private const string Usage = "usage: ProviderExample VERB LIBRARYFOLDER[;LIBRARYFOLDER...]|LIBRARIES.xml [ARGUMENTS...]";

        /// <summary>The library argument when it is a file ending in .xml: the list is read from it, and librarylist writes it back.</summary>
        private static string _listFile;

        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            string verb = args[0];
            string[] arguments = args.Skip(2).ToArray();
            _listFile = args[1].EndsWith(".xml", StringComparison.OrdinalIgnoreCase) ? args[1] : null;
            try
            {
                using (FileProvider provider = CreateProvider(args[1].Split(';')))
                {
                    if (Read(provider, verb, arguments) || Manage(provider, verb, arguments) || Sync(provider, verb, arguments))
                    {
                        return 0;
                    }
                }
            }
            // An argument naming nothing (Found), too few arguments, or the provider's answer: one line, exit code 1.
            catch (KeyNotFoundException e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
            catch (IndexOutOfRangeException)
            {
                Console.Error.WriteLine(Usage + " (too few arguments for " + verb + ")");
                return 1;
            }
            catch (BaseException e)
            {
                // BookNotFound, PageNotFound and the like are the provider's answer, not a crash.
                Console.WriteLine("{0}: {1}{2}", e.GetType().Name, e.Message, e.InnerException == null ? string.Empty : " " + e.InnerException.Message);
                return 1;
            }
            Console.Error.WriteLine("unknown verb: " + verb);
            return 2;
        }

        /// <summary>Creates the provider as a host does, with a libraries XML naming the folders (or read from the list file).</summary>
        internal static FileProvider CreateProvider(string[] folders)
        {
            XmlDocument document = new XmlDocument();
            XmlElement libraries = document.CreateElement("libraries");
            if (folders[0] == _listFile)
            {
                // The list file's <libraries> element, with the disabled libraries and the order librarylist saved.
                document.Load(_listFile);
                libraries = (XmlElement)document.GetElementsByTagName("libraries")[0];
            }
            else
            {
                document.AppendChild(libraries);
                foreach (string folder in folders)
                {
                    XmlElement library = document.CreateElement("library");
                    library.SetAttribute("value", Path.GetFullPath(folder));
                    libraries.AppendChild(library);
                }
            }
            // PROVIDER_NOTES names the folder holding private/ and public/ notes.
            string notes = Environment.GetEnvironmentVariable("PROVIDER_NOTES") ?? Path.Combine(Path.GetTempPath(), "ProviderExample-notes");
            return new FileProvider(libraries, Encoding.GetEncoding(1252), "en",
                Path.Combine(notes, "private"), Path.Combine(notes, "public"));
        }
    }
}
