// Stand-in for the viewer engine's redline note XML helpers (Zallara.GalsaRen.Content.Notes) and its
// layout text reader (Zallara.GalsaRen.Content.Layout).
using System.Xml;
using Zallara.GalsaRen.Dom.Layouts;
using Zallara.GalsaRen.Dom.Notes;

namespace Zallara.GalsaRen.Content.Notes
{
    public static class RedlineNoteReader
    {
        /// <summary>The drawing held by a redline note's data text (its XML, trailing line breaks removed).</summary>
        public static string Parse(string content)
        {
            return (content ?? string.Empty).TrimEnd('\r', '\n');
        }
    }

    public static class RedlineNoteWriter
    {
        /// <summary>The note's drawing as an XML document; empty when the note has no drawing.</summary>
        public static XmlDocument GenerateRedlineNoteContent(RedlineNote note)
        {
            XmlDocument document = new XmlDocument();
            if (!string.IsNullOrEmpty(note.DrawingElements))
                document.LoadXml(note.DrawingElements);
            return document;
        }
    }
}

namespace Zallara.GalsaRen.Content.Layout
{
    /// <summary>Builds a Layout from the texts of a book's layout record.</summary>
    public class LayoutReader
    {
        public LayoutReader(string groupNames, string layoutText, string pageNames, string layoutInfo)
        {
            Layout = new Zallara.GalsaRen.Dom.Layouts.Layout(groupNames, layoutText, pageNames, layoutInfo);
        }

        public Zallara.GalsaRen.Dom.Layouts.Layout Layout { get; private set; }
    }
}
