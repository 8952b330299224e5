// Stand-in for the viewer engine's page attributes, layouts and embedded objects
// (Zallara.GalsaRen.Dom.Attributes, .Layouts, .EmbeddedObjects): plain data objects.
using System;
using Zallara.GalsaRen.Dom.Reader;

namespace Zallara.GalsaRen.Dom.Attributes
{
    /// <summary>A named page attribute.</summary>
    [Serializable]
    public class Attribute
    {
        public Attribute(IFieldReader reader)
        {
            Name = reader.Name;
            Value = reader.Value;
        }

        public string Name { get; private set; }
        public string Value { get; private set; }
    }
}

namespace Zallara.GalsaRen.Dom.Layouts
{
    /// <summary>A physical page layout, as its layout text plus page and group names.</summary>
    [Serializable]
    public class Layout
    {
        public Layout(string groupNames, string layoutText, string pageNames, string layoutInfo)
        {
            GroupNames = groupNames;
            LayoutText = layoutText;
            PageNames = pageNames;
            LayoutInfo = layoutInfo;
        }

        public string GroupNames { get; private set; }
        public string LayoutText { get; private set; }
        public string PageNames { get; private set; }
        public string LayoutInfo { get; private set; }
    }
}

namespace Zallara.GalsaRen.Dom.EmbeddedObjects
{
    public interface IEmbeddedObject
    {
        string Name { get; }
    }

    [Serializable]
    public abstract class EmbeddedObject : IEmbeddedObject
    {
        protected EmbeddedObject(IEmbeddedObjectReader reader)
        {
            Name = reader.Name;
            CName = reader.CName;
            Type = reader.Type;
        }

        public string Name { get; private set; }
        public string CName { get; private set; }
        public string Type { get; private set; }
    }

    /// <summary>A file stored in the book.</summary>
    [Serializable]
    public class EmbeddedFile : EmbeddedObject
    {
        public EmbeddedFile(IEmbeddedObjectReader reader) : base(reader) { }
    }

    [Serializable]
    public class EmbeddedUrlFilter : EmbeddedObject
    {
        public EmbeddedUrlFilter(IEmbeddedObjectReader reader) : base(reader) { }
    }

    [Serializable]
    public class EmbeddedWebsiteLink : EmbeddedObject
    {
        public EmbeddedWebsiteLink(IEmbeddedObjectReader reader) : base(reader) { }
    }

    [Serializable]
    public class EmbeddedWebLogOn : EmbeddedObject
    {
        public EmbeddedWebLogOn(IEmbeddedObjectReader reader) : base(reader) { }
    }
}
