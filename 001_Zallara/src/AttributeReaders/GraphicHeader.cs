namespace AttributeReaders {
    using System.IO;
    using Blocks;
    using Book;
    using BookFiles;
    using Localization;
    using Zallara.GalsaRen.Exceptions;

    /// <summary>
    /// An object to store information about a graphic.
    /// </summary>
    internal class GraphicHeader {
        /// <summary>
        /// Filled by ReadHeader or ReadLegacyHeader. Fields that a branch does not read keep their
        /// previous values, which are zero on a new instance.
        /// </summary>
        private ImageKind graphicType;

        private CompressionScheme compression;

        private int dataSize;

        private int preCompressedDataSize;

        private int width;

        private int height;

        private int bitsPerPel;

        private int bytesPerLine;

        private int paletteEntries;

        private Blocks.Compression rasterEncoding;

        private ScanDirection rasterDataFormat;

        private int originX;

        private int originY;

        /// <summary>
        /// This method will populate the information stored in the new GraphicInfo object.
        /// </summary>
        /// <param name="reader">The reader.</param>
        public void ReadHeader(BinaryReader reader) {
            // Both branches consume 40 bytes, counting this type word (raster:
            // 2+2+5×2+2×2+2+4+8+8). That leaves the stream at the palette or image data the
            // converters read next.
            this.graphicType = (ImageKind)reader.ReadUInt16();

            switch (this.graphicType) {
                case ImageKind.Raster:
                    reader.BaseStream.Seek(2, SeekOrigin.Current);
                    this.width = reader.ReadUInt16();
                    this.height = reader.ReadUInt16();
                    this.bitsPerPel = reader.ReadUInt16();
                    this.bytesPerLine = reader.ReadUInt16();
                    this.paletteEntries = reader.ReadUInt16();
                    this.originX = reader.ReadInt16();
                    this.originY = reader.ReadInt16();
                    reader.BaseStream.Seek(2, SeekOrigin.Current);
                    this.rasterEncoding = (Blocks.Compression)reader.ReadByte();
                    this.compression = (CompressionScheme)reader.ReadByte();
                    this.rasterDataFormat = (ScanDirection)reader.ReadByte();
                    reader.BaseStream.Seek(1, SeekOrigin.Current);
                    // dataSize is the stored byte count. preCompressedDataSize is passed to the
                    // decompressors as the expected output length.
                    this.dataSize = reader.ReadInt32();
                    this.preCompressedDataSize = reader.ReadInt32();
                    reader.BaseStream.Seek(8, SeekOrigin.Current);
                    break;

                // Vector headers carry no pixel depth, line length, palette count or raster
                // encoding, so those fields keep their previous values.
                case ImageKind.Vector:
                    reader.BaseStream.Seek(2, SeekOrigin.Current);
                    this.width = reader.ReadUInt16();
                    this.height = reader.ReadUInt16();
                    this.originX = reader.ReadInt16();
                    this.originY = reader.ReadInt16();
                    this.compression = (CompressionScheme)reader.ReadByte();
                    reader.BaseStream.Seek(3, SeekOrigin.Current);
                    this.dataSize = reader.ReadInt32();
                    this.preCompressedDataSize = reader.ReadInt32();
                    reader.BaseStream.Seek(16, SeekOrigin.Current);
                    break;

                default:
                    // Any other type value ends the read here, so callers only ever see Raster or
                    // Vector.
                    throw new BookReadException(InstallerStrings.Exception_GraphicReader_UnknownImageFormat);
            }
        }

        /// <summary>
        /// Reads a pcx file header.
        /// </summary>
        /// <param name="reader">The reader</param>
        public void ReadLegacyHeader(BinaryReader reader) {
            // Consumes exactly 128 bytes: 2 skipped, the encoding, the depth, four 16-bit bounds,
            // 54 skipped, the line length and 60 skipped. The data follows directly.
            reader.BaseStream.Seek(2, SeekOrigin.Current);
            // Only 1 and 2 are mapped; any other value leaves rasterEncoding unchanged.
            switch (reader.ReadByte()) {
                case 1:
                    this.rasterEncoding = Blocks.Compression.RunLength;
                    break;

                case 2:
                    this.rasterEncoding = Blocks.Compression.Group4;
                    break;

                default:
                    break;
            }

            this.bitsPerPel = reader.ReadByte();
            this.originX = reader.ReadInt16();
            this.originY = reader.ReadInt16();
            // Bounds are inclusive: x from 0 to 639 gives a width of 640.
            this.width = reader.ReadInt16() - this.originX + 1;
            this.height = reader.ReadInt16() - this.originY + 1;
            reader.BaseStream.Seek(54, SeekOrigin.Current);
            this.bytesPerLine = reader.ReadUInt16();
            reader.BaseStream.Seek(60, SeekOrigin.Current);
            this.graphicType = ImageKind.Raster;
            // Overrides the depth byte read above, so every legacy image is decoded as one bit per
            // pel with no palette.
            this.bitsPerPel = 1;
            this.paletteEntries = 0;
            this.compression = CompressionScheme.None;
            this.rasterDataFormat = ScanDirection.TopToBottom;
            // Expected unpacked size, e.g. 80 bytes per line × 480 lines = 38400.
            this.preCompressedDataSize = this.bytesPerLine * this.height;
            // Everything from the end of the header to the end of the stream counts as image data.
            this.dataSize = (int)(reader.BaseStream.Length - reader.BaseStream.Position);
        }

        /// <summary>
        /// Gets the type of the graphic.
        /// </summary>
        /// <value>The one of the valid graphic types in the ImageKind enumeration.</value>
        public ImageKind GraphicType {
            get {
                return this.graphicType;
            }
        }

        /// <summary>
        /// Gets the compression type of the graphic.
        /// </summary>
        /// <value>The one of the valid compression types in the CompressionScheme enumeration.</value>
        public CompressionScheme Compression {
            get {
                return this.compression;
            }
        }

        /// <summary>
        /// This property detemines the rasterspecific encoding format for the graphic.
        /// Using this information, a reader can detemine how the data will need
        /// to be decoded 
        /// </summary>
        /// <value>The raster encoding.</value>
        public Blocks.Compression RasterEncoding {
            get {
                return this.rasterEncoding;
            }
        }

        /// <summary>
        /// This property identifies how the raster data is arranged.  It determines the 
        /// location of the 'origin' or are where data will need to be pulled from.
        /// </summary>
        /// <value>The raster data format.</value>
        public ScanDirection RasterDataFormat {
            get {
                return this.rasterDataFormat;
            }
        }

        /// <summary>
        /// This property gets the real number of BitsPerPel; i.e., if bit masks were
        /// used, this value represents the actual significant bit count.
        /// </summary>
        /// <value>The raster bits per pel.</value>
        public int RasterBitsPerPel {
            get {
                return this.bitsPerPel;
            }
        }

        /// <summary>
        /// This field indicates the number of bytes of decompressed
        /// raster data for the line.
        /// </summary>
        /// <value>The raster bytes per line.</value>
        public int RasterBytesPerLine {
            get {
                return this.bytesPerLine;
            }
        }

        /// <summary>
        /// This property returns the possible number of entries in the color
        /// palette table.
        /// </summary>
        /// <value>The raster palette entries.</value>
        public int RasterPaletteEntries {
            get {
                return this.paletteEntries;
            }
        }

        /// <summary>
        /// This property gets the size of the data of the file. In a bid to keep memory
        /// footprint small, the data of the file may not be read. In this case,
        /// this property will still hold the value of the file's data size.
        /// </summary>
        /// <value>The size of data.</value>
        public int DataSize {
            get {
                return this.dataSize;
            }

            // Set by RasterConverter to the decoded length after each decompression step.
            set {
                this.dataSize = value;
            }
        }

        /// <summary>
        /// Gets the pre compressed data size.
        /// </summary>
        /// <value>The size of the pre compressed data.</value>
        public int PreCompressedDataSize {
            get {
                return this.preCompressedDataSize;
            }
        }

        /// <summary>
        /// Gets the width.
        /// </summary>
        /// <value>The width.</value>
        public int Width {
            get {
                return this.width;
            }
        }

        /// <summary>
        /// Gets the height.
        /// </summary>
        /// <value>The height.</value>
        public int Height {
            get {
                return this.height;
            }
        }

        /// <summary>
        /// Gets the origin x.
        /// </summary>
        /// <value>The origin x.</value>
        public int OriginX {
            get {
                return this.originX;
            }
        }

        /// <summary>
        /// Gets the origin y.
        /// </summary>
        /// <value>The origin y.</value>
        public int OriginY {
            get {
                return this.originY;
            }
        }
    }
}
