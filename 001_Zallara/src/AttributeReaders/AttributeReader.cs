/*
 * Converts one XML element into an attribute that wraps its name and value as an XmlNameValue.
 */
using System;
using System.Xml;
using F = Zallara.GalsaRen.Dom;

namespace AttributeReaders
{
    internal static class AttributeReader
    {
        public static F.Attributes.Attribute Read(XmlElement from)
        {            
            string name = from.GetAttribute("name");
            // A value attribute wins whenever it is present, even if it is empty; otherwise the
            // element's inner text is used.
            string value = from.HasAttribute("value") ? from.GetAttribute("value") : from.InnerText;
            
            return new F.Attributes.Attribute(new Annotations.XmlNameValue(name, value));
        }
    }
}
