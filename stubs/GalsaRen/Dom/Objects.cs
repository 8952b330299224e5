// Stand-in for the viewer engine's DOM objects (Zallara.GalsaRen.Dom): plain data objects that copy what
// a provider's reader offers when they are built.
using System;
using System.Collections.Generic;
using Zallara.GalsaRen.Dom.Filtering;
using Zallara.GalsaRen.Dom.Reader;
using Zallara.GalsaRen.Dom.Searching;
using Zallara.GalsaRen.Dom.Zones;
using Zallara.GalsaRen.Exceptions;

namespace Zallara.GalsaRen.Dom
{
    internal static class Copy
    {
        /// <summary>A list holding the items of source; empty for null.</summary>
        public static List<T> List<T>(IEnumerable<T> source)
        {
            return source == null ? new List<T>() : new List<T>(source);
        }
    }

    /// <summary>Base of the DOM objects: the errors their reader reported.</summary>
    [Serializable]
    public abstract class DomItem
    {
        protected DomItem(IDomReader reader)
        {
            Errors = reader == null ? new List<BaseException>() : Copy.List(reader.Errors);
        }

        public IList<BaseException> Errors { get; private set; }
    }

    [Serializable]
    public class Library : DomItem, IPersist
    {
        public Library(ILibraryReader reader) : base(reader)
        {
            Publishers = Copy.List(reader.Publishers);
        }

        public IList<Publisher> Publishers { get; private set; }
    }

    [Serializable]
    public class Publisher : DomItem, IPersist
    {
        /// <summary>Books and category translations are taken when the reader is also an IPublisherReader.</summary>
        public Publisher(IPublisherDetailReader reader) : base(reader)
        {
            PublisherCode = reader.PublisherCode;
            PublisherDescription = reader.PublisherDescription;
            PublisherDescriptionTranslations = reader.PublisherDescriptionTranslations;
            IPublisherReader full = reader as IPublisherReader;
            Books = full == null ? new List<Book>() : Copy.List(full.Books);
            BookCategoryTranslations = full == null || full.BookCategoryTranslations == null
                ? new Dictionary<string, TranslationCollection>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, TranslationCollection>(full.BookCategoryTranslations, StringComparer.OrdinalIgnoreCase);
        }

        public string PublisherCode { get; private set; }
        public string PublisherDescription { get; private set; }
        public TranslationCollection PublisherDescriptionTranslations { get; private set; }
        public IList<Book> Books { get; private set; }
        public IDictionary<string, TranslationCollection> BookCategoryTranslations { get; private set; }
    }

    [Serializable]
    public class Book : DomItem, IPersist
    {
        public Book(IBookReader reader) : base(reader)
        {
            PublisherCode = reader.PublisherCode;
            PublisherDescription = reader.PublisherDescription;
            BookCode = reader.BookCode;
            BookDescription = reader.BookDescription;
            BookDescriptionTranslations = reader.BookDescriptionTranslations;
            CategoryCodes = Copy.List(reader.CategoryCodes);
            ReaderVersion = reader.ReaderVersion;
            IBookDetailReader detail = reader as IBookDetailReader;
            if (detail != null)
            {
                Pages = Copy.List(detail.Pages);
                Layouts = Copy.List(detail.Layouts);
                OptionDefinitions = Copy.List(detail.OptionDefinitions);
                Filters = Copy.List(detail.Filters);
                SearchSets = Copy.List(detail.SearchSets);
                Fields = Copy.List(detail.Fields);
                Attributes = Copy.List(detail.Attributes);
            }
        }

        public string PublisherCode { get; private set; }
        public string PublisherDescription { get; private set; }
        public string BookCode { get; private set; }
        public string BookDescription { get; private set; }
        public TranslationCollection BookDescriptionTranslations { get; private set; }
        public IList<string> CategoryCodes { get; private set; }
        public string ReaderVersion { get; private set; }
        /// <summary>The catalogue, when the reader is an IBookDetailReader (else null).</summary>
        public IList<Page> Pages { get; private set; }
        public IList<Zallara.GalsaRen.Dom.Layouts.Layout> Layouts { get; private set; }
        public IList<OptionDefinition> OptionDefinitions { get; private set; }
        public IList<Filter> Filters { get; private set; }
        public IList<SearchSet> SearchSets { get; private set; }
        public IList<Field> Fields { get; private set; }
        public IList<Zallara.GalsaRen.Dom.Attributes.Attribute> Attributes { get; private set; }
    }

    [Serializable]
    public class Page : DomItem, IPersist
    {
        /// <summary>The detail lists are filled when the reader is also an IPageDetailReader.</summary>
        public Page(IPageReader reader) : base(reader)
        {
            Reference = reader.Reference;
            ExplicitNumber = reader.ExplicitNumber;
            Title = reader.Title;
            GroupId = reader.GroupId;
            Location = reader.Location;
            Options = Copy.List(reader.Options);
            SecurityLocks = Copy.List(reader.SecurityLocks);
            IPageDetailReader detail = reader as IPageDetailReader;
            if (detail != null)
            {
                Pictures = Copy.List(detail.Pictures);
                Entries = Copy.List(detail.Entries);
                Fields = Copy.List(detail.Fields);
                DataObject = detail.DataObject;
                Attributes = Copy.List(detail.Attributes);
                PublishedDate = detail.PublishedDate;
            }
            else
            {
                Pictures = new List<Picture>();
                Entries = new List<Entry>();
                Fields = new List<Field>();
                Attributes = new List<Zallara.GalsaRen.Dom.Attributes.Attribute>();
            }
        }

        public string Reference { get; private set; }
        public string ExplicitNumber { get; private set; }
        public string Title { get; private set; }
        public string GroupId { get; private set; }
        public string Location { get; private set; }
        public IList<Option> Options { get; private set; }
        public IList<string> SecurityLocks { get; private set; }
        public IList<Picture> Pictures { get; private set; }
        public IList<Entry> Entries { get; private set; }
        public IList<Field> Fields { get; private set; }
        public DataObject DataObject { get; private set; }
        public IList<Zallara.GalsaRen.Dom.Attributes.Attribute> Attributes { get; private set; }
        public DateTime PublishedDate { get; private set; }
    }

    [Serializable]
    public class Resource : DomItem, IPersist
    {
        public Resource(IResourceReader reader) : base(reader)
        {
            Data = reader.Data;
            MimeType = reader.MimeType;
            PublishedDate = reader.PublishedDate;
        }

        public byte[] Data { get; private set; }
        public string MimeType { get; private set; }
        public DateTime PublishedDate { get; private set; }
    }

    [Serializable]
    public class PictureResource : Resource
    {
        public PictureResource(IPictureResourceReader reader) : base(reader)
        {
            PictureTop = reader.PictureTop;
            PictureLeft = reader.PictureLeft;
            PictureWidth = reader.PictureWidth;
            PictureHeight = reader.PictureHeight;
        }

        public int PictureTop { get; private set; }
        public int PictureLeft { get; private set; }
        public int PictureWidth { get; private set; }
        public int PictureHeight { get; private set; }
    }

    [Serializable]
    public class Picture : DomItem
    {
        public Picture(IPictureReader reader) : base(reader)
        {
            Number = reader.Number;
            Title = reader.Title;
            Location = reader.Location;
            Scale = reader.Scale;
            Width = reader.Width;
            Height = reader.Height;
            Options = Copy.List(reader.Options);
            Fields = Copy.List(reader.Fields);
            Zones = Copy.List(reader.Zones);
            Overlays = Copy.List(reader.Overlays);
        }

        public int Number { get; private set; }
        public string Title { get; private set; }
        public string Location { get; private set; }
        public double Scale { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public IList<Option> Options { get; private set; }
        public IList<Field> Fields { get; private set; }
        public IList<KeyValuePair<string, Zone>> Zones { get; private set; }
        public IList<Overlay> Overlays { get; private set; }
    }

    [Serializable]
    public class Overlay : DomItem
    {
        public Overlay(IOverlayReader reader) : base(reader)
        {
            Number = reader.Number;
            Location = reader.Location;
            Options = Copy.List(reader.Options);
        }

        public int Number { get; private set; }
        public string Location { get; private set; }
        public IList<Option> Options { get; private set; }
    }

    [Serializable]
    public class Field : DomItem
    {
        public Field(IFieldReader reader) : base(reader)
        {
            Name = reader.Name;
            Value = reader.Value;
        }

        public string Name { get; private set; }
        public string Value { get; private set; }
    }

    [Serializable]
    public class Entry : DomItem
    {
        public Entry(IEntryReader reader) : base(reader)
        {
            TagNumber = reader.TagNumber;
            ParentTagNumber = reader.ParentTagNumber;
            ItemId = reader.ItemId;
            LinkPublisherCode = reader.LinkPublisherCode;
            LinkBookCode = reader.LinkBookCode;
            LinkPageReference = reader.LinkPageReference;
            LinkItemId = reader.LinkItemId;
            PartNumber = reader.PartNumber;
            Description = reader.Description;
            Weight = reader.Weight;
            AlternateCode = reader.AlternateCode;
            Units = reader.Units;
            Format = reader.Format;
            Quantity = reader.Quantity;
            Fields = Copy.List(reader.Fields);
            Options = Copy.List(reader.Options);
        }

        public int TagNumber { get; private set; }
        public int ParentTagNumber { get; private set; }
        public string ItemId { get; private set; }
        public string LinkPublisherCode { get; private set; }
        public string LinkBookCode { get; private set; }
        public string LinkPageReference { get; private set; }
        public string LinkItemId { get; private set; }
        public string PartNumber { get; private set; }
        public string Description { get; private set; }
        public string Weight { get; private set; }
        public string AlternateCode { get; private set; }
        public string Units { get; private set; }
        public string Format { get; private set; }
        public string Quantity { get; private set; }
        public IList<Field> Fields { get; private set; }
        public IList<Option> Options { get; private set; }
    }

    [Serializable]
    public class DataObject : DomItem
    {
        public DataObject(IDataObjectReader reader) : base(reader)
        {
            EmbeddedObjects = Copy.List(reader.EmbeddedObjects);
        }

        public IList<Zallara.GalsaRen.Dom.EmbeddedObjects.IEmbeddedObject> EmbeddedObjects { get; private set; }
    }

    [Serializable]
    public class SearchFieldMap : DomItem, IPersist
    {
        public enum SpecialProcessingType
        {
            None,
            PageRootedHeading,
            CpsDocument
        }

        public SearchFieldMap(ISearchFieldMapReader reader) : base(reader)
        {
            Processing = reader.SpecialProcessingType;
            Keys = Copy.List(reader.Keys);
            ValueStrings = Copy.List(reader.ValueStrings);
            ValueInts = Copy.List(reader.ValueInts);
            PublisherCode = reader.PublisherCode;
            BookCode = reader.BookCode;
            FieldName = reader.FieldName;
            Location = reader.Location;
            FieldType = reader.FieldType;
            PublishedDate = reader.PublishedDate;
        }

        /// <summary>The reader's SpecialProcessingType (named apart from the nested enum).</summary>
        public SpecialProcessingType Processing { get; private set; }
        public IList<string> Keys { get; private set; }
        public IList<string> ValueStrings { get; private set; }
        public IList<int> ValueInts { get; private set; }
        public string PublisherCode { get; private set; }
        public string BookCode { get; private set; }
        public string FieldName { get; private set; }
        public string Location { get; private set; }
        public SearchFieldType FieldType { get; private set; }
        public DateTime PublishedDate { get; private set; }
    }
}
