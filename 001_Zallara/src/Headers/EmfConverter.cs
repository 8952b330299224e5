namespace Headers {
    using System.IO;
    using AttributeReaders;
    using BookFiles;
    using Zallara.GalsaRen.Codec;

    /// <summary>
    /// An object to read a graphic vector resource.
    /// </summary>
    internal class EmfConverter {
        private byte[] data;

        /// <summary>
        /// Stays empty, and Data null, until ReadEmf completes.
        /// </summary>
        private string mimeType = string.Empty;

        /// <summary>
        /// Reads the graphic data.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="info">The graphic information to use.</param>
        public void ReadEmf(BinaryReader reader, GraphicHeader info) {
            // The reader must sit just past the 40-byte graphic header. DataSize bytes are read
            // and, when compressed, expanded to PreCompressedDataSize bytes; unlike DecodeRaster,
            // info.DataSize is not updated.
            byte[] imageData;
            switch (info.Compression) {
                case CompressionScheme.Lzw:
                    imageData = CodecEngine.ClassicDecompress(
                        reader.ReadBytes(info.DataSize),
                        info.PreCompressedDataSize);
                    break;
                case CompressionScheme.Crusher:
                    imageData = CodecEngine.CrusherDecompress(
                        reader.ReadBytes(info.DataSize),
                        info.PreCompressedDataSize);
                    break;
                default:
                    // Any scheme other than LZW or Crusher is passed through as stored.
                    imageData = reader.ReadBytes(info.DataSize);
                    break;
            }

            EmbeddedData.VectorImage vecFormat = new EmbeddedData.VectorImage(imageData, info);

            this.data = vecFormat.ToEmf();
            this.mimeType = "image/emf";
        }
        /// <summary>
        /// Gets the image data.
        /// </summary>
        /// <value>An array of <see cref="byte"/>s containing the image data.</value>
        public byte[] Data {
            get {
                return this.data;
            }
        }

        /// <summary>
        /// Gets the mime type.
        /// </summary>
        /// <value>The mime type.</value>
        public string MimeType {
            get {
                return this.mimeType;
            }
        }
    }
}
