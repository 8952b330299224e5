// Stand-in for the viewer engine's DOM reader interfaces (Zallara.GalsaRen.Dom.Reader): what a provider
// implements so the engine can build its DOM objects. Members are those the provider's readers offer.
using System;
using System.Collections.Generic;
using System.Drawing;
using Zallara.GalsaRen.Dom.EmbeddedObjects;
using Zallara.GalsaRen.Dom.Filtering;
using Zallara.GalsaRen.Dom.Searching;
using Zallara.GalsaRen.Dom.Zones;
using Zallara.GalsaRen.Exceptions;

namespace Zallara.GalsaRen.Dom.Reader
{
    /// <summary>Kind of a page or catalogue option.</summary>
    public enum OptionType
    {
        Range = 0,
        Select = 1,
        Switch = 2
    }

    public interface IDomReader
    {
        IEnumerable<BaseException> Errors { get; }
    }

    public interface ILibraryReader : IDomReader
    {
        IEnumerable<Publisher> Publishers { get; }
    }

    public interface IPublisherDetailReader : IDomReader
    {
        string PublisherCode { get; }
        string PublisherDescription { get; }
        TranslationCollection PublisherDescriptionTranslations { get; }
    }

    public interface IPublisherReader : IDomReader
    {
        IEnumerable<Book> Books { get; }
        IDictionary<string, TranslationCollection> BookCategoryTranslations { get; }
    }

    public interface IBookReader : IDomReader
    {
        string PublisherCode { get; }
        string PublisherDescription { get; }
        string BookCode { get; }
        string BookDescription { get; }
        TranslationCollection BookDescriptionTranslations { get; }
        IEnumerable<string> CategoryCodes { get; }
        string ReaderVersion { get; }
    }

    /// <summary>A book reader that also offers the book's catalogue: pages, layouts, filters, search sets.</summary>
    public interface IBookDetailReader : IBookReader
    {
        IEnumerable<Page> Pages { get; }
        IEnumerable<Zallara.GalsaRen.Dom.Layouts.Layout> Layouts { get; }
        IEnumerable<OptionDefinition> OptionDefinitions { get; }
        IEnumerable<Filter> Filters { get; }
        IEnumerable<SearchSet> SearchSets { get; }
        IEnumerable<Field> Fields { get; }
        IEnumerable<Zallara.GalsaRen.Dom.Attributes.Attribute> Attributes { get; }
    }

    public interface IPageReader : IDomReader
    {
        string Reference { get; }
        string ExplicitNumber { get; }
        string Title { get; }
        string GroupId { get; }
        string Location { get; }
        IEnumerable<Option> Options { get; }
        IEnumerable<string> SecurityLocks { get; }
    }

    public interface IPageDetailReader : IPageReader
    {
        IEnumerable<Picture> Pictures { get; }
        IEnumerable<Entry> Entries { get; }
        IEnumerable<Field> Fields { get; }
        DataObject DataObject { get; }
        IEnumerable<Zallara.GalsaRen.Dom.Attributes.Attribute> Attributes { get; }
        DateTime PublishedDate { get; }
    }

    public interface IPictureReader : IDomReader
    {
        int Number { get; }
        string Title { get; }
        string Location { get; }
        double Scale { get; }
        int Width { get; }
        int Height { get; }
        IEnumerable<Option> Options { get; }
        IEnumerable<Field> Fields { get; }
        IEnumerable<KeyValuePair<string, Zone>> Zones { get; }
        IEnumerable<Overlay> Overlays { get; }
    }

    public interface IOverlayReader : IDomReader
    {
        int Number { get; }
        string Location { get; }
        IEnumerable<Option> Options { get; }
    }

    public interface IResourceReader : IDomReader
    {
        byte[] Data { get; }
        string MimeType { get; }
        DateTime PublishedDate { get; }
    }

    public interface IPictureResourceReader : IResourceReader
    {
        int PictureTop { get; }
        int PictureLeft { get; }
        int PictureWidth { get; }
        int PictureHeight { get; }
    }

    public interface IFieldReader : IDomReader
    {
        string Name { get; }
        string Value { get; }
    }

    public interface IEntryReader : IDomReader
    {
        int TagNumber { get; }
        int ParentTagNumber { get; }
        string ItemId { get; }
        string LinkPublisherCode { get; }
        string LinkBookCode { get; }
        string LinkPageReference { get; }
        string LinkItemId { get; }
        string PartNumber { get; }
        string Description { get; }
        string Weight { get; }
        string AlternateCode { get; }
        string Units { get; }
        string Format { get; }
        string Quantity { get; }
        IEnumerable<Field> Fields { get; }
        IEnumerable<Option> Options { get; }
    }

    public interface IDataObjectReader : IDomReader
    {
        IEnumerable<IEmbeddedObject> EmbeddedObjects { get; }
    }

    public interface IEmbeddedObjectReader : IDomReader
    {
        string Name { get; }
        string CName { get; }
        string Type { get; }
    }

    public interface IOptionReader : IDomReader
    {
        string Name { get; }
        OptionType Type { get; }
        string LowerValue { get; }
        string UpperValue { get; }
        string Value { get; }
    }

    public interface IOptionDefinitionReader : IDomReader
    {
        string Name { get; }
        string Description { get; }
        OptionType Type { get; }
        IEnumerable<string> Values { get; }
    }

    public interface IOptionValueReader : IDomReader
    {
        string Name { get; }
        string Value { get; }
        bool Fixed { get; }
    }

    public interface IZoneReader : IDomReader
    {
        int ZoneClass { get; }
        int Left { get; }
        int Top { get; }
        int Right { get; }
        int Bottom { get; }
        string ItemId { get; }
        ZoneType ZoneType { get; }
        IEnumerable<Option> Options { get; }
    }

    public interface IShapedZoneReader : IZoneReader
    {
        string DisplayedItemId { get; }
        int TextAngle { get; }
    }

    public interface ILinearZoneReader : IZoneReader
    {
        IEnumerable<Point> Points { get; }
        int Thickness { get; }
        int Style { get; }
    }

    public interface ISearchSetReader : IDomReader
    {
        string Name { get; }
        string Description { get; }
        string LanguageCode { get; }
        string SecurityCode { get; }
        IEnumerable<Search> Searches { get; }
    }

    public interface ISearchReader : IDomReader
    {
        string Name { get; }
        string Description { get; }
        bool Disabled { get; }
        bool PairedSearch { get; }
        string ResultsCaption { get; }
        string DisplayFieldName { get; }
        string DisplayFieldDescription { get; }
        SearchFieldType DisplayFieldType { get; }
        IEnumerable<SearchKey> SearchKeys { get; }
        Search.SearchSaveMode SaveMode { get; }
        string MenuText { get; }
    }

    public interface ISearchKeyReader : IDomReader
    {
        string Caption { get; }
        SearchFieldType FieldType { get; }
        string NonNoiseCharacters { get; }
        IEnumerable<KeyValuePair<string, string>> SearchFields { get; }
    }

    public interface ISearchFieldMapReader : IDomReader
    {
        SearchFieldMap.SpecialProcessingType SpecialProcessingType { get; }
        List<string> Keys { get; }
        List<string> ValueStrings { get; }
        List<int> ValueInts { get; }
        string PublisherCode { get; }
        string BookCode { get; }
        string FieldName { get; }
        string Location { get; }
        SearchFieldType FieldType { get; }
        DateTime PublishedDate { get; }
    }
}
