/*
 * Reads a name offset and a description offset as two unsigned 32-bit values; Resolve later looks
 * both up in the given CatalogIndex to set name and description.
 */
namespace Annotations
{
    using System.IO;
    using global::FieldListReaders;

    internal class NamePair
    {
        private int nameOffset;

        private int descriptionOffset;

        public string name;

        public string description;

        public NamePair(BinaryReader content)
        {
            nameOffset = (int)content.ReadUInt32();
            descriptionOffset = (int)content.ReadUInt32();
        }

        public void Resolve(CatalogIndex heap)
        {
            description = heap.GetString(descriptionOffset);
            name = heap.GetString(nameOffset);
        }
    }
}
