// Stand-in for the viewer engine's persistence identities (Zallara.GalsaRen.Dom): IPersist marks a DOM
// object a provider loads or saves; an identity names what to load and gives its cache key (ToString).
using System;
using System.Globalization;
using Zallara.GalsaRen.Dom.Notes;
using Zallara.GalsaRen.Dom.Searching;

namespace Zallara.GalsaRen.Dom
{
    /// <summary>Marker of a DOM object that a provider loads or saves.</summary>
    public interface IPersist
    {
    }

    public interface IPersistIdentity
    {
        /// <summary>The DOM type the identity resolves to.</summary>
        Type Type { get; }
        string PublisherCode { get; }
        string BookCode { get; }
        string MasterBookCode { get; }
        string PageReference { get; }
        string PictureReference { get; }
        string ResourceReference { get; }
        string FieldName { get; }
        SearchFieldType FieldType { get; }
        Access NoteAccess { get; }
    }

    [Serializable]
    public class PersistIdentity : IPersistIdentity
    {
        private PersistIdentity(Type type)
        {
            Type = type;
        }

        public Type Type { get; private set; }
        public string PublisherCode { get; private set; }
        public string BookCode { get; private set; }
        public string MasterBookCode { get; private set; }
        public string PageReference { get; private set; }
        public string PictureReference { get; private set; }
        public string ResourceReference { get; private set; }
        public string FieldName { get; private set; }
        public SearchFieldType FieldType { get; private set; }
        public Access NoteAccess { get; private set; }
        public string ItemId { get; private set; }
        public int PictureNumber { get; private set; }

        public static PersistIdentity Library()
        {
            return new PersistIdentity(typeof(global::Zallara.GalsaRen.Dom.Library));
        }

        public static PersistIdentity Publisher(string publisherCode)
        {
            return new PersistIdentity(typeof(global::Zallara.GalsaRen.Dom.Publisher)) { PublisherCode = publisherCode };
        }

        public static PersistIdentity Book(string publisherCode, string bookCode)
        {
            return new PersistIdentity(typeof(global::Zallara.GalsaRen.Dom.Book)) { PublisherCode = publisherCode, BookCode = bookCode };
        }

        public static PersistIdentity Page(string publisherCode, string bookCode, string pageReference)
        {
            return new PersistIdentity(typeof(global::Zallara.GalsaRen.Dom.Page)) { PublisherCode = publisherCode, BookCode = bookCode, PageReference = pageReference };
        }

        /// <summary>A book picture (no page reference).</summary>
        public static PersistIdentity Resource(string publisherCode, string bookCode, string resourceReference)
        {
            return new PersistIdentity(typeof(global::Zallara.GalsaRen.Dom.Resource))
            {
                PublisherCode = publisherCode, BookCode = bookCode, PictureReference = resourceReference, ResourceReference = resourceReference
            };
        }

        /// <summary>A section resource of a page.</summary>
        public static PersistIdentity Resource(string publisherCode, string bookCode, string pageReference, string resourceReference)
        {
            return new PersistIdentity(typeof(global::Zallara.GalsaRen.Dom.Resource))
            {
                PublisherCode = publisherCode, BookCode = bookCode, PageReference = pageReference, ResourceReference = resourceReference
            };
        }

        public static PersistIdentity SearchFieldMap(string publisherCode, string bookCode, string fieldName, SearchFieldType fieldType)
        {
            return new PersistIdentity(typeof(global::Zallara.GalsaRen.Dom.SearchFieldMap))
            {
                PublisherCode = publisherCode, BookCode = bookCode, FieldName = fieldName, FieldType = fieldType
            };
        }

        public static PersistIdentity Categories(string publisherCode, string bookCode, Access access)
        {
            return new PersistIdentity(typeof(CategoryCollection)) { PublisherCode = publisherCode, BookCode = bookCode, NoteAccess = access };
        }

        public static PersistIdentity Notes(string publisherCode, string bookCode, string masterBookCode, string pageReference,
            string itemId, int pictureNumber, Access access)
        {
            return new PersistIdentity(typeof(NoteCollection))
            {
                PublisherCode = publisherCode, BookCode = bookCode, MasterBookCode = masterBookCode, PageReference = pageReference,
                ItemId = itemId, PictureNumber = pictureNumber, NoteAccess = access
            };
        }

        /// <summary>A key unique per identity: the type name and every part, codes compared without case.</summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10}|{11}",
                Type.Name, Upper(PublisherCode), Upper(BookCode), Upper(MasterBookCode), PageReference, PictureReference,
                ResourceReference, FieldName, (int)FieldType, ItemId, PictureNumber, (int)NoteAccess);
        }

        private static string Upper(string code)
        {
            return code == null ? string.Empty : code.ToUpperInvariant();
        }
    }
}
