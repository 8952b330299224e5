// Stand-in for the viewer engine's search DOM (Zallara.GalsaRen.Dom.Searching): search sets, searches,
// their keys, and the kind of field a search key or search field map covers.
using System;
using System.Collections.Generic;
using Zallara.GalsaRen.Dom.Reader;

namespace Zallara.GalsaRen.Dom.Searching
{
    /// <summary>
    /// Kind of searched field. A search key's Entry/List mode names the same field kinds as the map's
    /// EntryField/ListField (a key's fields are looked up in the map of that kind), so they share values.
    /// </summary>
    public enum SearchFieldType
    {
        EntryField = 0,
        ListField = 1,
        PartNameField = 2,
        TextField = 3,
        Entry = EntryField,
        List = ListField
    }

    [Serializable]
    public class SearchSet
    {
        public SearchSet(ISearchSetReader reader)
        {
            Name = reader.Name;
            Description = reader.Description;
            LanguageCode = reader.LanguageCode;
            SecurityCode = reader.SecurityCode;
            Searches = Copy.List(reader.Searches);
        }

        public string Name { get; private set; }
        public string Description { get; private set; }
        public string LanguageCode { get; private set; }
        public string SecurityCode { get; private set; }
        public IList<Search> Searches { get; private set; }
    }

    [Serializable]
    public class Search
    {
        public enum SearchSaveMode
        {
            Entry,
            List
        }

        public Search(ISearchReader reader)
        {
            Name = reader.Name;
            Description = reader.Description;
            Disabled = reader.Disabled;
            PairedSearch = reader.PairedSearch;
            ResultsCaption = reader.ResultsCaption;
            DisplayFieldName = reader.DisplayFieldName;
            DisplayFieldDescription = reader.DisplayFieldDescription;
            DisplayFieldType = reader.DisplayFieldType;
            SearchKeys = Copy.List(reader.SearchKeys);
            SaveMode = reader.SaveMode;
            MenuText = reader.MenuText;
        }

        public string Name { get; private set; }
        public string Description { get; private set; }
        public bool Disabled { get; private set; }
        public bool PairedSearch { get; private set; }
        public string ResultsCaption { get; private set; }
        public string DisplayFieldName { get; private set; }
        public string DisplayFieldDescription { get; private set; }
        public SearchFieldType DisplayFieldType { get; private set; }
        public IList<SearchKey> SearchKeys { get; private set; }
        public SearchSaveMode SaveMode { get; private set; }
        public string MenuText { get; private set; }
    }

    [Serializable]
    public class SearchKey
    {
        public SearchKey(ISearchKeyReader reader)
        {
            Caption = reader.Caption;
            FieldType = reader.FieldType;
            NonNoiseCharacters = reader.NonNoiseCharacters;
            SearchFields = Copy.List(reader.SearchFields);
        }

        public string Caption { get; private set; }
        public SearchFieldType FieldType { get; private set; }
        public string NonNoiseCharacters { get; private set; }
        public IList<KeyValuePair<string, string>> SearchFields { get; private set; }
    }
}
