/*
 * Reads one unsigned 32-bit text offset; Resolve then looks it up in the string index to set text,
 * which is null until then.
 */
namespace Catalogue.Publishing
{
    using System.IO;
    using global::FieldListReaders;

    internal class StringRef
    {
        private int textOffset;

        public string text;

        public StringRef(BinaryReader content)
        {
            textOffset = (int)content.ReadUInt32();
        }

        public void Resolve(CatalogIndex strings)
        {
            text = strings.GetString(textOffset);
        }
    }
}
