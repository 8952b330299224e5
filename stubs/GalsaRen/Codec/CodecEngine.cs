// Stand-in for the viewer engine's codecs (Zallara.GalsaRen.Codec.CodecEngine). The engine's own "Classic"
// and "Crusher" formats are not known, so both are Deflate here (they round-trip with each other's
// Compress only); CCITT Group 4 is decoded through LibTiff.NET; RLE is the PCX run-length scheme.
using System;
using System.IO;
using System.IO.Compression;
using BitMiracle.LibTiff.Classic;
using Zallara.GalsaRen.Exceptions;

namespace Zallara.GalsaRen.Codec
{
    public static class CodecEngine
    {
        public static byte[] ClassicCompress(byte[] data)
        {
            return Deflate(data, CompressionLevel.Fastest);
        }

        /// <summary>Expands ClassicCompress output to at most expandedLength bytes.</summary>
        public static byte[] ClassicDecompress(byte[] data, int expandedLength)
        {
            return Inflate(data, expandedLength);
        }

        public static byte[] CrusherCompress(byte[] data)
        {
            return Deflate(data, CompressionLevel.Optimal);
        }

        /// <summary>Expands CrusherCompress output to at most expandedLength bytes.</summary>
        public static byte[] CrusherDecompress(byte[] data, int expandedLength)
        {
            return Inflate(data, expandedLength);
        }

        /// <summary>
        /// Decodes a raw CCITT Group 4 strip into height rows of bytesPerLine bytes, 1 bit per pixel with
        /// the first pixel in the high bit; a set bit is white, a clear bit black.
        /// </summary>
        public static byte[] G4Decompress(byte[] data, int height, int width, int bytesPerLine)
        {
            byte[] result = new byte[height * bytesPerLine];
            MemoryStream tiffFile = new MemoryStream();
            using (Tiff writer = Tiff.ClientOpen("g4", "w", tiffFile, new TiffStream()))
            {
                writer.SetField(TiffTag.IMAGEWIDTH, width);
                writer.SetField(TiffTag.IMAGELENGTH, height);
                writer.SetField(TiffTag.BITSPERSAMPLE, 1);
                writer.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                writer.SetField(TiffTag.ROWSPERSTRIP, height);
                writer.SetField(TiffTag.COMPRESSION, Compression.CCITTFAX4);
                writer.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISWHITE);
                writer.SetField(TiffTag.FILLORDER, FillOrder.MSB2LSB);
                writer.WriteRawStrip(0, data, data.Length);
            }

            using (Tiff reader = Tiff.ClientOpen("g4", "r", new MemoryStream(tiffFile.ToArray()), new TiffStream()))
            {
                if (reader == null)
                    throw new BookReadException("Group 4 data could not be decoded.");
                byte[] row = new byte[reader.ScanlineSize()];
                int copy = Math.Min(row.Length, bytesPerLine);
                for (int y = 0; y < height; y++)
                {
                    if (!reader.ReadScanline(row, y))
                        throw new BookReadException("Group 4 data could not be decoded.");
                    // The decoder gives 1 for black (MinIsWhite); the engine's bitmaps want 1 for white.
                    for (int x = 0; x < copy; x++)
                        result[y * bytesPerLine + x] = (byte)~row[x];
                }
            }
            return result;
        }

        /// <summary>
        /// Expands PCX run-length data to height rows of bytesPerLine bytes: a byte with its two top bits set
        /// repeats the next byte (its low six bits) times, any other byte is itself. bitsPerPel does not
        /// change the scheme (rows are counted in bytes).
        /// </summary>
        public static byte[] RleDecompress(byte[] data, int height, int bytesPerLine, int bitsPerPel)
        {
            byte[] result = new byte[height * bytesPerLine];
            int output = 0;
            for (int input = 0; input < data.Length && output < result.Length; input++)
            {
                byte value = data[input];
                if ((value & 0xC0) == 0xC0 && input + 1 < data.Length)
                {
                    int count = value & 0x3F;
                    byte repeated = data[++input];
                    for (int i = 0; i < count && output < result.Length; i++)
                        result[output++] = repeated;
                }
                else
                {
                    result[output++] = value;
                }
            }
            return result;
        }

        private static byte[] Deflate(byte[] data, CompressionLevel level)
        {
            using (MemoryStream compressed = new MemoryStream())
            {
                using (DeflateStream deflate = new DeflateStream(compressed, level, true))
                    deflate.Write(data, 0, data.Length);
                return compressed.ToArray();
            }
        }

        private static byte[] Inflate(byte[] data, int expandedLength)
        {
            try
            {
                using (DeflateStream inflate = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress))
                using (MemoryStream expanded = new MemoryStream())
                {
                    byte[] buffer = new byte[8192];
                    int read;
                    while ((expandedLength < 0 || expanded.Length < expandedLength)
                        && (read = inflate.Read(buffer, 0, expandedLength < 0 ? buffer.Length : (int)Math.Min(buffer.Length, expandedLength - expanded.Length))) > 0)
                        expanded.Write(buffer, 0, read);
                    return expanded.ToArray();
                }
            }
            catch (InvalidDataException ex)
            {
                throw new BookReadException(ex.Message, ex);
            }
        }
    }
}
