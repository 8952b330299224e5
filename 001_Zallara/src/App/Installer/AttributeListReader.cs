/*
 * Collects attributes from the direct "attribute" child elements of an XML element, converting
 * each one through AttributeReader.Read in document order. With no such children, the list is
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using F = Zallara.GalsaRen.Dom;

namespace App.Installer
{
    internal static class AttributeListReader
    {
        public static List<F.Attributes.Attribute> ReadAttributes(XmlElement from)
        {
            List<F.Attributes.Attribute> to = new List<F.Attributes.Attribute>();

            foreach (XmlElement attribute in from.SelectNodes("attribute"))
            {
                to.Add(AttributeReaders.AttributeReader.Read(attribute));
            }

            return to;
        }
    }
}
