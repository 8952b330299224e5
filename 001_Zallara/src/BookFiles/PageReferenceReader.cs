/*
 * Reads the "page" child elements of an XML element into pairs of book code and page reference.
 * Document order and duplicate pairs are kept.
 */
using System.Collections.Generic;
using System.Xml;

namespace BookFiles
{
    internal static class PageReferenceReader
    {
        public static List<KeyValuePair<string, string>> ReadPages(XmlElement from)
        {
            List<KeyValuePair<string, string>> to = new List<KeyValuePair<string, string>>();

            string bookCode;
            string pageReference; 

            foreach (XmlElement page in from.SelectNodes("page"))
            {                
                bookCode =  page.GetAttribute("bookcode");                
                pageReference = page.GetAttribute("pagereference");
              
                // A page whose bookcode attribute is missing or empty is skipped, because
                // GetAttribute returns an empty string when the attribute is absent. An empty
                // pagereference is still kept.
                if (bookCode.Length > 0)
                {
                    to.Add(new KeyValuePair<string, string>(bookCode, pageReference));
                }
            }

            return to;
        }
    }
}
