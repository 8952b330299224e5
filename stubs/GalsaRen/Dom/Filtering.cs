// Stand-in for the viewer engine's filtering DOM (Zallara.GalsaRen.Dom.Filtering): page/catalogue options,
// their definitions, and the filters (name/value pairs) a view is limited by.
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using Zallara.GalsaRen.Dom.Reader;

namespace Zallara.GalsaRen.Dom.Filtering
{
    public enum FilterType
    {
        Fixed,
        Search
    }

    public enum FilterScope
    {
        Model
    }

    public enum FilterAccess
    {
        Read
    }

    /// <summary>An option set on a page, picture, zone or entry.</summary>
    [Serializable]
    public abstract class Option
    {
        protected Option(IOptionReader reader)
        {
            Name = reader.Name;
            Type = reader.Type;
            LowerValue = reader.LowerValue;
            UpperValue = reader.UpperValue;
            Value = reader.Value;
        }

        public string Name { get; private set; }
        public OptionType Type { get; private set; }
        public string LowerValue { get; private set; }
        public string UpperValue { get; private set; }
        public string Value { get; private set; }
    }

    [Serializable]
    public class RangeOption : Option
    {
        public RangeOption(IOptionReader reader) : base(reader) { }
    }

    [Serializable]
    public class SelectOption : Option
    {
        public SelectOption(IOptionReader reader) : base(reader) { }
    }

    [Serializable]
    public class SwitchOption : Option
    {
        public SwitchOption(IOptionReader reader) : base(reader) { }
    }

    /// <summary>The definition of an option: its name, description and allowed values.</summary>
    [Serializable]
    public abstract class OptionDefinition
    {
        protected OptionDefinition(IOptionDefinitionReader reader)
        {
            Name = reader.Name;
            Description = reader.Description;
            Type = reader.Type;
            Values = Copy.List(reader.Values);
        }

        public string Name { get; private set; }
        public string Description { get; private set; }
        public OptionType Type { get; private set; }
        public IList<string> Values { get; private set; }
    }

    [Serializable]
    public class RangeOptionDefinition : OptionDefinition
    {
        public RangeOptionDefinition(IOptionDefinitionReader reader) : base(reader) { }
    }

    [Serializable]
    public class SelectOptionDefinition : OptionDefinition
    {
        public SelectOptionDefinition(IOptionDefinitionReader reader) : base(reader) { }
    }

    [Serializable]
    public class SwitchOptionDefinition : OptionDefinition
    {
        public SwitchOptionDefinition(IOptionDefinitionReader reader) : base(reader) { }
    }

    [Serializable]
    public class Filter
    {
        public Filter(string name, string value, FilterType type, FilterScope scope, FilterAccess access)
        {
            Name = name;
            Value = value;
            Type = type;
            Scope = scope;
            Access = access;
        }

        /// <summary>A catalogue option value; a fixed one gives a Fixed filter, else a Search filter.</summary>
        public Filter(IOptionValueReader reader)
            : this(reader.Name, reader.Value, reader.Fixed ? FilterType.Fixed : FilterType.Search, FilterScope.Model, FilterAccess.Read)
        {
        }

        public string Name { get; private set; }
        public string Value { get; private set; }
        public FilterType Type { get; private set; }
        public FilterScope Scope { get; private set; }
        public FilterAccess Access { get; private set; }
    }

    /// <summary>
    /// Filters plus view settings, kept as text for passing to a dynamic book: "&amp;"-separated
    /// url-encoded "key=value" items (keys "superseded", "language", "query", then "filter" items as name=value).
    /// </summary>
    [Serializable]
    public class FilterCollection : List<Filter>
    {
        public FilterCollection()
        {
        }

        public FilterCollection(string text)
        {
            foreach (string item in (text ?? string.Empty).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int split = item.IndexOf('=');
                string key = HttpUtility.UrlDecode(split < 0 ? item : item.Substring(0, split));
                string value = split < 0 ? string.Empty : HttpUtility.UrlDecode(item.Substring(split + 1));
                switch (key)
                {
                    case "superseded":
                        ShowSupersededEntries = value == "1";
                        break;
                    case "language":
                        LanguageOption = value;
                        break;
                    case "query":
                        SpecificQuery = value;
                        break;
                    case "filter":
                        int nameEnd = value.IndexOf('=');
                        Add(new Filter(nameEnd < 0 ? value : value.Substring(0, nameEnd), nameEnd < 0 ? string.Empty : value.Substring(nameEnd + 1),
                            FilterType.Search, FilterScope.Model, FilterAccess.Read));
                        break;
                }
            }
        }

        public bool ShowSupersededEntries { get; set; }
        public string LanguageOption { get; set; }
        public string SpecificQuery { get; set; }

        public override string ToString()
        {
            StringBuilder text = new StringBuilder("superseded=" + (ShowSupersededEntries ? "1" : "0"));
            if (LanguageOption != null)
                text.Append("&language=").Append(HttpUtility.UrlEncode(LanguageOption));
            if (SpecificQuery != null)
                text.Append("&query=").Append(HttpUtility.UrlEncode(SpecificQuery));
            foreach (Filter filter in this)
                text.Append("&filter=").Append(HttpUtility.UrlEncode(filter.Name + "=" + filter.Value));
            return text.ToString();
        }
    }
}
