/*
 * Builds a list of fields from the direct "field" child elements of an XML element, each converted
 * by Headers.FieldReader.Read in document order.
 */
using System.Collections.Generic;
using System.Xml;
using F = Zallara.GalsaRen.Dom;

namespace FieldListReaders
{
    internal static class FieldListReader
    {
        public static List<F.Field> ReadFields(XmlElement from)
        {            
            List<F.Field> to = new List<F.Field>();

            foreach (XmlElement field in from.SelectNodes("field"))
            {
                to.Add(Headers.FieldReader.Read(field));
            }

            return to;
        }
    }
}
