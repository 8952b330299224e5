using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Zallara.GalsaRen.Provider;

namespace ProviderExample
{
    /// <summary>
    /// Does what the viewer engine would do with the provider: usage is
    /// <c>ProviderExample VERB LIBRARYFOLDER[;LIBRARYFOLDER...] [ARGUMENTS...]</c>.
    /// The verbs for reading are in Reading.cs, those for managing libraries, books and notes in Managing.cs,
    /// those for sync, install, purge and dynamic books in Syncing.cs.
    /// </summary>
    internal static partial class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: ProviderExample VERB LIBRARYFOLDER[;LIBRARYFOLDER...] [ARGUMENTS...]");
                return 2;
            }
            string verb = args[0];
            string[] arguments = args.Skip(2).ToArray();
            using (FileProvider provider = CreateProvider(args[1].Split(';')))
            {
                if (Read(provider, verb, arguments) || Manage(provider, verb, arguments) || Sync(provider, verb, arguments))
                {
                    return 0;
                }
            }
            Console.Error.WriteLine("unknown verb: " + verb);
            return 2;
        }

        /// <summary>Creates the provider as a host does, with a libraries XML naming the folders.</summary>
        internal static FileProvider CreateProvider(string[] folders)
        {
            XmlDocument document = new XmlDocument();
            XmlElement libraries = document.CreateElement("libraries");
            document.AppendChild(libraries);
            foreach (string folder in folders)
            {
                XmlElement library = document.CreateElement("library");
                library.SetAttribute("value", Path.GetFullPath(folder));
                libraries.AppendChild(library);
            }
            // PROVIDER_NOTES names the folder holding private/ and public/ notes.
            string notes = Environment.GetEnvironmentVariable("PROVIDER_NOTES") ?? Path.Combine(Path.GetTempPath(), "ProviderExample-notes");
            return new FileProvider(libraries, Encoding.GetEncoding(1252), "en",
                Path.Combine(notes, "private"), Path.Combine(notes, "public"));
        }
    }
}
