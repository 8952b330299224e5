/*
 * Turns one raster graphic into PNG bytes. ConvertToPng picks a decoder from the header's raster
 * encoding. The Group 4 and plain or run-length paths build a bitmap shaped by the header, read
 * any palette, decompress the pixels and copy them in row by row. JPEG data is byte-transformed
 * and loaded directly. The reader must sit just past the graphic header, because palette and pixel
 * bytes are read in sequence using the header's sizes. The result is saved as PNG into Data, and
 * Dispose releases the stream a Group 4 bitmap is reloaded from.
 */
namespace AttributeReaders {
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Runtime.InteropServices;
    using Blocks;
    using BookFiles;
    using Localization;
    using Zallara.GalsaRen.Codec;
    using Zallara.GalsaRen.Exceptions;

    /// <summary>
    /// Converts a raster graphic image resource into a png image.
    /// </summary>
    internal class RasterConverter : IDisposable {
        private string mimeType = string.Empty;

        private byte[] data;

        private bool isVector;

        /// <summary>
        /// Holds the BMP bytes that the Group 4 result is reloaded from; a GDI+ image loaded from a
        /// stream needs that stream open while the image is used, so it is released only in
        /// Dispose.
        /// </summary>
        private MemoryStream bitmapStream;

        /// <summary>
        /// This method reads and decodes an image.  The image data is then stored in 
        /// the this instance's <see cref="Data"/> property as a png image.
        /// </summary>
        /// <param name="reader">The reader to use.</param>
        /// <param name="info">The graphic information to use.</param>
        public void ConvertToPng(BinaryReader reader, GraphicHeader info) {
            Bitmap bitmapData;

            // Group 4 and JPEG get their own decoders; every other encoding, including run-length
            // and none, goes through DecodeRaster, which also handles the stream-level
            // compression.
            switch (info.RasterEncoding) {
                case Blocks.Compression.Group4:
                    bitmapData = this.DecodeGroup4(reader, info);
                    break;

                case Blocks.Compression.Jpeg:
                    bitmapData = DecodeJpeg(reader, info);
                    break;

                default:
                    bitmapData = DecodeRaster(reader, info);
                    break;
            }

            MemoryStream memstream = new MemoryStream();

            try {
                // The decoded bitmap is disposed right after saving, so the Group 4 bitmap is no
                // longer in use by the time Dispose closes its backing stream.
                bitmapData.Save(memstream, ImageFormat.Png);
                bitmapData.Dispose();
                this.data = memstream.ToArray();
                this.mimeType = "image/png";
                this.isVector = false;
            } finally {
                if (memstream != null) {
                    memstream.Dispose();
                }
            }
        }

        private Bitmap DecodeGroup4(BinaryReader reader, GraphicHeader info) {
            // CreateBitmap runs first because any palette sits in the stream ahead of the
            // compressed pixels it reads next.
            Bitmap bitmapData = CreateBitmap(reader, info);
            byte[] compressed = reader.ReadBytes(info.DataSize);

            byte[] decompressed = CodecEngine.G4Decompress(
                compressed,
                info.Height,
                info.Width,
                info.RasterBytesPerLine);

            BitmapData bits = bitmapData.LockBits(
                new Rectangle(0, 0, info.Width, info.Height),
                ImageLockMode.WriteOnly,
                PixelFormat.Format1bppIndexed);
            // When the rows line up, one copy fills the whole bitmap. Otherwise each row is copied
            // separately: for width 100 at 1 bit, stride is 16 (13 bytes rounded up to 4), so a
            // 13-byte source row i lands at offset i*16.
            if (info.RasterBytesPerLine == bits.Stride) {
                Marshal.Copy(decompressed, 0, bits.Scan0, bits.Stride * info.Height);
            } else {
                int rowLength = Math.Min(info.RasterBytesPerLine, bits.Stride);
                for (int i = 0; i < info.Height; i++) {
                    Marshal.Copy(
                        decompressed,
                        (i * info.RasterBytesPerLine),
                        IntPtr.Add(bits.Scan0, i * bits.Stride),
                        rowLength);
                }
            }

            bitmapData.UnlockBits(bits);

            this.bitmapStream = new MemoryStream();
            // The filled bitmap is written out as BMP and loaded back from bitmapStream, and the
            // reloaded copy is what gets returned.
            bitmapData.Save(this.bitmapStream, ImageFormat.Bmp);
            bitmapData.Dispose();

            this.bitmapStream.Position = 0;

            bitmapData = Image.FromStream(this.bitmapStream, false) as Bitmap;

            return bitmapData;
        }

        private static Bitmap DecodeJpeg(BinaryReader reader, GraphicHeader info) {
            byte[] data = reader.ReadBytes(info.DataSize);
            // Each byte is rotated left by two bits and inverted before the result is parsed as an
            // image; for example 0x41 becomes 0x05, then 0xFA.
            for (int i = 0; i < data.Length; i++) {
                byte xlat = data[i];
                xlat = (byte)(((xlat << 2) | (xlat >> 6)) ^ 255);
                data[i] = xlat;
            }

            Bitmap bitmapData = new Bitmap(new MemoryStream(data));

            // Rotate180 combined with FlipX amounts to a vertical flip, so rows stored bottom
            // first end up top first.
            if (info.RasterDataFormat == ScanDirection.BottomToTop) {
                bitmapData.RotateFlip(RotateFlipType.Rotate180FlipX);
            }

            return bitmapData;
        }

        /// <summary>
        /// This method decodes a galsaren picture.
        /// </summary>
        /// <param name="reader">The reader to use.</param>
        /// <param name="info">The information to use.</param>
        /// <returns>The decoded image.</returns>
        private static Bitmap DecodeRaster(BinaryReader reader, GraphicHeader info) {
            Bitmap bitmapData = CreateBitmap(reader, info);

            byte[] imageData;

            // LZW and Crusher data are inflated to PreCompressedDataSize. DataSize is then
            // overwritten on the shared header with the inflated length, so later steps and
            // callers see the decompressed size.
            switch (info.Compression) {
                case CompressionScheme.Lzw:
                    byte[] rawData = reader.ReadBytes(info.DataSize);
                    imageData = CodecEngine.ClassicDecompress(
                        rawData,
                        info.PreCompressedDataSize);
                    info.DataSize = imageData.Length;
                    break;
                case CompressionScheme.Crusher:
                    byte[] compressed = reader.ReadBytes(info.DataSize);

                    imageData = CodecEngine.CrusherDecompress(
                        compressed,
                        info.PreCompressedDataSize);
                    info.DataSize = imageData.Length;
                    break;
                default:
                    imageData = reader.ReadBytes(info.DataSize);
                    break;
            }

            // Run-length decoding runs after any stream decompression, so data that is both LZW
            // and run-length is inflated first and then expanded row by row using height, bytes
            // per line and bits per pixel.
            if (info.RasterEncoding == Blocks.Compression.RunLength) {
                imageData = CodecEngine.RleDecompress(
                    imageData,
                    info.Height,
                    info.RasterBytesPerLine,
                    info.RasterBitsPerPel);

                info.DataSize = imageData.Length;
            }

            // The bitmap is locked once and filled row by row: under Mono (libgdiplus) locking one
            // row at a time of an indexed bitmap writes the rows to the wrong places.
            BitmapData bits = bitmapData.LockBits(
                new Rectangle(0, 0, info.Width, info.Height),
                ImageLockMode.WriteOnly,
                bitmapData.PixelFormat);
            // Each row starts at i times RasterBytesPerLine in the source and at i times Stride in
            // the bitmap, copying the shorter of the two lengths so neither buffer is overrun.
            for (int i = 0; i < info.Height; i++) {
                Marshal.Copy(imageData, (i * info.RasterBytesPerLine), IntPtr.Add(bits.Scan0, i * bits.Stride), Math.Min(info.RasterBytesPerLine, bits.Stride));
            }
            bitmapData.UnlockBits(bits);

            if (info.RasterDataFormat == ScanDirection.BottomToTop) {
                bitmapData.RotateFlip(RotateFlipType.Rotate180FlipX);
            }

            return bitmapData;
        }

        private static Bitmap CreateBitmap(BinaryReader reader, GraphicHeader info) {
            Bitmap bitmapData;
            // Bit depths 1, 4 and 8 map to indexed formats, and 16, 24 and 32 map to RGB formats.
            // Any other depth throws before anything is read from the stream.
            switch (info.RasterBitsPerPel) {
                case 1:
                    bitmapData = new Bitmap(info.Width, info.Height, PixelFormat.Format1bppIndexed);
                    break;
                case 4:
                    bitmapData = new Bitmap(info.Width, info.Height, PixelFormat.Format4bppIndexed);
                    break;
                case 8:
                    bitmapData = new Bitmap(info.Width, info.Height, PixelFormat.Format8bppIndexed);
                    break;
                case 16:
                    bitmapData = new Bitmap(info.Width, info.Height, PixelFormat.Format16bppRgb555);
                    break;
                case 24:
                    bitmapData = new Bitmap(info.Width, info.Height, PixelFormat.Format24bppRgb);
                    break;
                case 32:
                    bitmapData = new Bitmap(info.Width, info.Height, PixelFormat.Format32bppRgb);
                    break;
                default:
                    throw new BookReadException(InstallerStrings.Exception_GraphicReader_UnknownImageFormat);
            }

            if (info.RasterPaletteEntries > 0) {
                ColorPalette pal;
                // The palette is taken from a throwaway 1x1 bitmap of the same format, and the
                // filled palette must be assigned back to the bitmap for it to take effect.
                using (Bitmap bmp = new Bitmap(1, 1, bitmapData.PixelFormat)) {
                    pal = bmp.Palette;
                }

                // Each stored entry uses four bytes, three colour bytes and one skipped. Slots
                // beyond RasterPaletteEntries stay white; an 8-bit image with 16 entries reads 64
                // bytes and whitens the remaining 240 slots.
                for (int i = 0; i < bitmapData.Palette.Entries.Length; i++) {
                    if (i < info.RasterPaletteEntries) {
                        int r = reader.ReadByte();
                        int g = reader.ReadByte();
                        int b = reader.ReadByte();
                        reader.BaseStream.Seek(1, SeekOrigin.Current);
                        pal.Entries[i] = Color.FromArgb(b, g, r);
                    } else {
                        pal.Entries[i] = Color.White;
                    }
                }

                bitmapData.Palette = pal;
            }

            return bitmapData;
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

        /// <summary>
        /// Gets a value indicating whether this instance is a vector image.
        /// </summary>
        /// <value><c>true</c> if this instance is vector; otherwise, <c>false</c>.</value>
        public bool IsVector {
            get {
                return this.isVector;
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Releases resources.
        /// </summary>
        public void Dispose() {
            // The stream field is cleared after disposal, so calling Dispose a second time does
            // nothing more.
            if (bitmapStream != null) {
                this.bitmapStream.Dispose();
                this.bitmapStream = null;
            }

            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
