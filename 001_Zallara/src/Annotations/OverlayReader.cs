/*
 * Builds the data for one overlay of a picture. The constructor picks the options whose reference
 * key is the picture number times 255 plus the overlay index. It then adds a suffix for the
 * overlay to the picture's unaliased file name and resolves that name through the alias map to get
 * the location. The properties return these values, and the error list is always empty.
 */
using System.Collections.Generic;
using Zallara.GalsaRen.Dom;
using Zallara.GalsaRen.Dom.Filtering;
using Zallara.GalsaRen.Dom.Reader;
using Zallara.GalsaRen.Exceptions;
using Zallara.GalsaRen.Common.Collections;
using App.Installer;
using EmbeddedData;
namespace Annotations
{
    internal class OverlayReader : IOverlayReader
    {
        private int number;
        private string location;
        private List<Option> options;
        public OverlayReader(int overlayIndex, int pictureNumber, string pictureUnaliasedFileName, NameMapList graphicAliases, RecordList options)
        {
            this.number = overlayIndex;
            // For example, overlay 3 of picture 2 uses key 2 * 255 + 3 = 513.
            this.options = new List<Option>(options.OptionsFor(OptionReader.ReferenceKind.Overlay, pictureNumber * 255 + this.number));
            string text = pictureUnaliasedFileName;
            // Indices 1 to 26 add a single letter from 'a' to 'z' (96 + 1 is 'a'), and higher
            // indices add "_" plus the decimal number, so 30 gives "_30". Index 0 keeps the bare
            // picture name.
            if (this.number > 26)
            {
                text = text + "_" + overlayIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                if (this.number > 0)
                {
                    text += new string((char)(96 + this.number), 1);
                }
            }
            this.location = graphicAliases.Lookup(text);
        }
        public Overlay DomOverlay { get { return new Overlay(this); } }
        public IEnumerable<Option> Options { get { return this.options; } }
        public int Number { get { return this.number; } }
        public string Location { get { return this.location; } }
        public IEnumerable<BaseException> Errors { get { return CollectionsHelper.ZeroElementEnumerable<BaseException>(); } }
    }
}
