/*
 * Holds one signed 32-bit text offset; text stays null until Resolve looks it up in the string
 * index.
 */
using System.IO;

namespace Book
{
    using global::FieldListReaders;

    internal class Section
    {
        private int textOffset;

        public string text;

        public Section(BinaryReader content)
        {
            textOffset = content.ReadInt32();
        }

        public void Resolve(CatalogIndex strings)
        {
            text = strings.GetString(textOffset);
        }
    }
}
