/*
 * Reads two signed 32-bit offsets in stream order when built; Resolve later turns each into a
 * string from the CatalogIndex, so key and Second stay null until then.
 */
namespace Archive
{
    using System.IO;
    using global::FieldListReaders;

    internal class IndexedRef
    {
        private int keyOffset;

        private int secondOffset;

        public string key;

        public string Second;

        public IndexedRef(BinaryReader content)
        {
            keyOffset = content.ReadInt32();
            secondOffset = content.ReadInt32();
        }

        public void Resolve(CatalogIndex strings)
        {
            key = strings.GetString(keyOffset);
            Second = strings.GetString(secondOffset);
        }
    }
}
