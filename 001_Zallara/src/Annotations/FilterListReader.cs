/*
 * Builds a list of filters from the direct "optionvalue" child elements of an XML element. Each
 * one is converted by FilterReader.Read, and document order is kept.
 */
using System.Collections.Generic;
using System.Xml;
using F = Zallara.GalsaRen.Dom;

namespace Annotations
{
    internal static class FilterListReader
    {
        public static List<Zallara.GalsaRen.Dom.Filtering.Filter> ReadFilters(XmlElement from)
        {
            List<F.Filtering.Filter> to = new List<F.Filtering.Filter>();

            // If no child matches, the result is an empty list, not null.
            foreach (XmlElement filter in from.SelectNodes("optionvalue"))
            {
                to.Add(FilterReaders.FilterReader.Read(filter));
            }

            return to;
        }
    }
}
