/*
 * Gathers the value attribute of every direct "license" child element into a list of strings, in
 * document order.
 */
using System.Collections.Generic;
using System.Xml;

namespace Headers
{
    internal static class LicenseReader
    {
        public static List<string> ReadLicenses(XmlElement from)
        {
            List<string> to = new List<string>();

            foreach (XmlElement license in from.SelectNodes("license"))
            {
                // A missing value attribute adds an empty string instead of skipping the entry.
                string url = license.GetAttribute("value");

                to.Add(url);                
            }

            return to;
        }
    }
}
