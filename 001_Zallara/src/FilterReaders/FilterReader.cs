/*
 * Maps one XML element to a filter. The name and value are lower-cased with the invariant culture,
 * and the scope is always Model with Read access.
 */
using System;
using System.Xml;
using F = Zallara.GalsaRen.Dom;

namespace FilterReaders
{
    internal static class FilterReader
    {
        public static F.Filtering.Filter Read(XmlElement from)
        {
            // A "fixed" attribute equal to "true" in any letter case selects Fixed; a missing
            // attribute or any other value gives Search.
            bool isFixedDefinition = string.Equals(from.GetAttribute("fixed"), "true", StringComparison.OrdinalIgnoreCase);

            return new F.Filtering.Filter(
                    from.GetAttribute("name").ToLowerInvariant(),
                    from.GetAttribute("value").ToLowerInvariant(),
                    isFixedDefinition ? F.Filtering.FilterType.Fixed : F.Filtering.FilterType.Search,
                    F.Filtering.FilterScope.Model,
                    F.Filtering.FilterAccess.Read);

        }

    }
}
