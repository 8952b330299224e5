using AttributeReaders;

namespace EmbeddedData
{
    /// <summary>
    /// The vector data of a picture resource (.ilg of type Vector), once expanded. It is stored as
    /// enhanced-metafile records, so the EMF is the data itself.
    /// </summary>
    internal class VectorImage
    {
        private readonly byte[] _data;
        private readonly GraphicHeader _info;

        public VectorImage(byte[] data, GraphicHeader info)
        {
            _data = data;
            _info = info;
        }

        public byte[] ToEmf()
        {
            return _data;
        }
    }
}
