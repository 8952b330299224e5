using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using Zallara.GalsaRen.Dom;
using Zallara.GalsaRen.Dom.Notes;
using Zallara.GalsaRen.Dom.Searching;
using Zallara.GalsaRen.Provider;

namespace ProviderExample
{
    internal static partial class Program
    {
        /// <summary>Runs the verb if it is one of this file's; false if it is not.</summary>
        /// <remarks>
        /// libraries | publisher PUB | book PUB BOOK | catalog PUB | page PUB BOOK PAGE |
        /// picture PUB BOOK PICTURE OUTFILE | resource PUB BOOK PAGE RESOURCE OUTFILE |
        /// searchmap PUB BOOK FIELD [TYPE] | notes [PUB [BOOK [PAGE]]] | categories [PUB]
        /// </remarks>
        private static bool Read(FileProvider provider, string verb, string[] a)
        {
            // Positional arguments are indexed directly, so a missing one throws
            // IndexOutOfRangeException. Only notes and categories read their arguments through
            // Arg.
            switch (verb)
            {
                case "libraries":
                    Dump(provider.Load(PersistIdentity.Library()));
                    // The management view, sorted for the provider's language.
                    foreach (IPersistLibrary library in provider.CreateManager().Libraries)
                        foreach (IPersistPublisher publisher in library.Publishers.GetSortedForLanguage(provider.LanguageCode))
                            Console.WriteLine("{0}: {1} {2}", library.Location, publisher.PublisherCode, publisher.PublisherDescription);
                    return true;
                case "publisher":
                    Dump(provider.Load(PersistIdentity.Publisher(a[0])));
                    return true;
                case "book":
                    Dump(provider.Load(PersistIdentity.Book(a[0], a[1])));
                    return true;
                case "catalog":
                    foreach (IPersistLibrary library in provider.CreateManager().Libraries)
                    {
                        // Libraries without the publisher are skipped here, whereas the managing
                        // verbs throw through Found.
                        IPersistPublisher publisher = library.Publishers[a[0]];
                        if (publisher != null)
                            PrintCategories(publisher.Catalog.Categories, library.Location + " " + publisher.PublisherCode + ":", provider.LanguageCode);
                    }
                    return true;
                case "page":
                    Dump(provider.Load(PersistIdentity.Page(a[0], a[1], a[2])));
                    return true;
                case "picture":
                    // A picture is named by three parts, while a page resource is named by four.
                    Save((Resource)provider.Load(PersistIdentity.Resource(a[0], a[1], a[2])), a[3]);
                    return true;
                case "resource":
                    Save((Resource)provider.Load(PersistIdentity.Resource(a[0], a[1], a[2], a[3])), a[4]);
                    return true;
                case "searchmap":
                    // Without TYPE, this passes default(SearchFieldType), which is the enum's zero
                    // value.
                    SearchFieldType type = a.Length > 3 ? (SearchFieldType)Enum.Parse(typeof(SearchFieldType), a[3], true) : default(SearchFieldType);
                    Dump(provider.Load(PersistIdentity.SearchFieldMap(a[0], a[1], a[2], type)));
                    return true;
                case "notes":
                    Dump(provider.Load(PersistIdentity.Notes(Arg(a, 0), Arg(a, 1), string.Empty, Arg(a, 2), string.Empty, 0, Access.Private)));
                    return true;
                case "categories":
                    Dump(provider.Load(PersistIdentity.Categories(Arg(a, 0), string.Empty, Access.Private)));
                    return true;
                default:
                    return false;
            }
        }

        private static string Arg(string[] arguments, int index)
        {
            // A missing argument becomes an empty string instead of throwing.
            return arguments.Length > index ? arguments[index] : string.Empty;
        }

        private static void PrintCategories(IPersistCategoryCollection categories, string indent, string language)
        {
            foreach (IPersistCategory category in categories.GetSortedForLanguage(language))
            {
                Console.WriteLine("{0} [{1}] {2} ({3}): {4}", indent, category.CategoryCode, category.CategoryDescription,
                    string.Join(", ", category.CategoryDescriptionTranslations.Select(t => t.Key + "=" + t.Value)),
                    string.Join(", ", category.Books.Select(book => book.BookCode)));
                // Each sublevel indents two more spaces. The recursion ends at a category without
                // subcategories.
                PrintCategories(category.Categories, indent + "  ", language);
            }
        }

        private static void Save(Resource resource, string file)
        {
            // A null Data writes an empty file and is reported as 0 bytes.
            File.WriteAllBytes(file, resource.Data ?? new byte[0]);
            Console.WriteLine("{0}: {1} bytes, {2}, published {3:u} -> {4}", resource.GetType().Name,
                resource.Data == null ? 0 : resource.Data.Length, resource.MimeType, resource.PublishedDate, file);
            // Depth 1 shows the resource's own properties and one level below them.
            Dump(resource, "  ", 1);
        }

        /// <summary>Prints an object's public properties, and those of its items, a few levels deep.</summary>
        private static void Dump(object value, string indent = "", int depth = 4)
        {
            if (value == null)
            {
                Console.WriteLine(indent + "(null)");
                return;
            }
            foreach (PropertyInfo property in value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Indexers cannot be read without arguments, and a byte array would list every
                // byte.
                if (property.GetIndexParameters().Length > 0 || property.PropertyType == typeof(byte[]))
                    continue;
                object item = property.GetValue(value, null);
                // Scalars print inline even at depth 0. Other values are skipped once depth
                // reaches 0.
                if (item == null || item is string || item.GetType().IsPrimitive || item is Enum || item is DateTime)
                    Console.WriteLine("{0}{1} = {2}", indent, property.Name, item);
                else if (depth > 0)
                {
                    IEnumerable items = item as IEnumerable;
                    if (items == null)
                    {
                        Console.WriteLine("{0}{1}:", indent, property.Name);
                        Dump(item, indent + "  ", depth - 1);
                        continue;
                    }
                    // The items are materialized once, so the count and the listed items come from
                    // the same enumeration.
                    object[] list = items.Cast<object>().ToArray();
                    Console.WriteLine("{0}{1}: {2} item(s)", indent, property.Name, list.Length);
                    foreach (object element in list)
                    {
                        if (element == null || element is string || element.GetType().IsPrimitive || element is Enum)
                            Console.WriteLine("{0}  - {1}", indent, element);
                        else
                        {
                            Console.WriteLine("{0}  - {1}", indent, element.GetType().Name);
                            Dump(element, indent + "    ", depth - 1);
                        }
                    }
                }
            }
            // A collection's own items are listed unless it has an Items property, since the loop
            // above already printed those items.
            if (value is IEnumerable && !(value is string) && depth > 0 && value.GetType().GetProperties().All(p => p.Name != "Items"))
                foreach (object element in (IEnumerable)value)
                {
                    Console.WriteLine("{0}* {1}", indent, element.GetType().Name);
                    Dump(element, indent + "    ", depth - 1);
                }
        }
    }
}
