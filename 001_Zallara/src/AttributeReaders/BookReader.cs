using System.Collections.Generic;
using System.Xml;
using F = Zallara.GalsaRen.Dom;

namespace AttributeReaders
{
    /// <summary>
    /// A book described by XML (as a dynamic derived book hands it over): the direct children
    /// attribute, field, optionvalue and page of the root element.
    /// </summary>
    internal class BookReader
    {
        private List<F.Attributes.Attribute> _attributes = new List<F.Attributes.Attribute>();
        private List<F.Field> _fields = new List<F.Field>();
        private List<F.Filtering.Filter> _filters = new List<F.Filtering.Filter>();
        private List<KeyValuePair<string, string>> _pages = new List<KeyValuePair<string, string>>();

        protected void Load(string xml)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(xml);
            XmlElement root = document.DocumentElement;

            _attributes = App.Installer.AttributeListReader.ReadAttributes(root);
            _fields = FieldListReaders.FieldListReader.ReadFields(root);
            _filters = Annotations.FilterListReader.ReadFilters(root);
            _pages = BookFiles.PageReferenceReader.ReadPages(root);
        }

        public IEnumerable<F.Attributes.Attribute> Attributes { get { return _attributes; } }

        public IEnumerable<F.Field> Fields { get { return _fields; } }

        public IEnumerable<F.Filtering.Filter> Filters { get { return _filters; } }

        /// <summary>Linked pages as (book code, page reference).</summary>
        public IEnumerable<KeyValuePair<string, string>> Pages { get { return _pages; } }
    }
}
