/*
 * Converts one XML element into a field that holds its name and value.
 */
using System.Xml;
using F = Zallara.GalsaRen.Dom;

namespace Headers
{
    internal static class FieldReader
    {
        public static F.Field Read(XmlElement from)
        {
            string name = from.GetAttribute("name");
            // Inner text is used only when there is no value attribute; an empty value attribute
            // still wins.
            string value =  from.GetAttributeNode("value") == null ? from.InnerText : from.GetAttribute("value");
           
            return new F.Field(new Annotations.XmlNameValue(name, value));
        }
    }
}
