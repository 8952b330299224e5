/*
 * Packs a block of bytes into a record made of a two-byte method code, a compressed length and an
 * expanded length, and reads such records back as expanded bytes. To write, callers fill the
 * Compressor writer, then call WriteBlock, which compresses that buffer with the chosen method and
 * emits the header, any extra bytes and then the payload. To read, ReadHeader must run before
 * ReadPayload or OpenReader, because it sets the method and both lengths those methods use.
 * Dispose releases the buffered writer.
 */
using Zallara.GalsaRen.Codec;
using Zallara.GalsaRen.Exceptions;

using System;
using System.IO;

using FieldListReaders;
using Localization;

namespace Archive
{
    /// <summary>
    /// Support for record-level compression/decompression with variable algorithms.
    /// </summary>
    internal class BookPayload : IDisposable
    {
        #region Fields

        /// <summary>
        /// Crusher payloads below this many bytes are stored uncompressed; for example, a 200-byte
        /// buffer is written with method None.
        /// </summary>
        const int TheresNoPointInCompressingLessThanThis = 300;

        ContentFormat _methodUsed;

        int _expandedLength, _compressedLength;

        /// <summary>
        /// Created on first use of Compressor and holds the bytes to be written; WriteBlock reads
        /// Compressor before calling CompressedData, so the buffer exists by then.
        /// </summary>
        BinaryWriter _compressor;

        #endregion

        #region Public Constructors

        public BookPayload()
        {
        }

        public BinaryWriter Compressor
        {
            get
            {
                if (_compressor == null)
                    _compressor = new BinaryWriter(new MemoryStream());
                return _compressor;
            }
        }

        public BookPayload(ContentFormat type)
        {
            _methodUsed = type;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Builds a compression record into the given BinaryWriter.
        /// </summary>
        public void WriteBlock(BinaryWriter compression, byte[] stringData)
        {
            // Reading Compressor here also creates the buffer when nothing was written, so an
            // empty block gets an expanded length of zero and, under Crusher, is stored as None.
            _expandedLength = ((MemoryStream)Compressor.BaseStream).ToArray().Length;

            // The downgrade stays on this instance, so later blocks written through it also use
            // None.
            if (_methodUsed == ContentFormat.Crusher && _expandedLength < TheresNoPointInCompressingLessThanThis)
                _methodUsed = ContentFormat.None;

            byte[] bytesOut = CompressedData();
            _compressedLength = bytesOut.Length;

            // The header is method, then compressed length, then expanded length, which is the
            // order ReadHeader reads when swapped is false; for None both lengths are equal.
            compression.Write((ushort)_methodUsed);
            compression.Write((uint)_compressedLength);
            compression.Write((uint)_expandedLength);
            // The extra bytes sit between the header and the payload and are counted in neither
            // length.
            if(stringData != null) compression.Write(stringData);

            compression.Write(bytesOut);
        }

        /// <summary>
        /// Reads the header information associated with a compression record from the given BinaryReader.
        /// </summary>
        public ContentFormat ReadHeader(BinaryReader binaryReader)
        {
            return ReadHeader(binaryReader, false);
        }

        /// <summary>
        /// With swapped true the expanded length is read before the compressed length. Lengths are
        /// read as signed values, so any above Int32.MaxValue become negative and are rejected by
        /// the length checks.
        /// </summary>
        public ContentFormat ReadHeader(BinaryReader binaryReader, bool swapped)
        {
            _methodUsed = (ContentFormat)binaryReader.ReadUInt16();
            if (swapped)
            {
                _expandedLength = binaryReader.ReadInt32();
                _compressedLength = binaryReader.ReadInt32();
            }
            else
            {
                _compressedLength = binaryReader.ReadInt32();
                _expandedLength = binaryReader.ReadInt32();
            }

            return _methodUsed;
        }

        /// <summary>
        /// Returns a BinaryReader for the uncompressed data in the current compression record.
        /// </summary>
        public BinaryReader OpenReader(BinaryReader binaryReader)
        {
            return new BinaryReader(new MemoryStream(ReadPayload(binaryReader)));
        }

        /// <summary>
        /// Returns the expanded (uncompressed) data from the current compression record.
        /// </summary>
        public byte[] ReadPayload(BinaryReader binaryReader)
        {
            byte[] data;

            // Each method checks its lengths before reading, so a negative or oversized length
            // raises BookReadException instead of a short read; an unknown method code raises the
            // same exception.
            switch (_methodUsed)
            {
                case ContentFormat.None:

                    CheckStoredLength(binaryReader, _expandedLength);
                    data = binaryReader.ReadBytes(_expandedLength);
                    break;

                case ContentFormat.Lzw:

                    CheckStoredLength(binaryReader, _compressedLength);
                    CheckExpandedLength(_expandedLength);
                    data = CodecEngine.ClassicDecompress(binaryReader.ReadBytes(_compressedLength), _expandedLength);
                    break;

                case ContentFormat.Crusher:

                    CheckStoredLength(binaryReader, _compressedLength);
                    CheckExpandedLength(_expandedLength);
                    data = CodecEngine.CrusherDecompress(binaryReader.ReadBytes(_compressedLength), _expandedLength);
                    break;

                default:

                    throw new BookReadException(InstallerStrings.Exception_Content_FileCompression);
            }

            return data;
        }

        #endregion

        #region Private/Internal Methods

        private static void CheckStoredLength(BinaryReader binaryReader, int length)
        {
            if (length < 0)
                throw new BookReadException(InstallerStrings.Exception_Content_FileCompression);

            Stream stream = binaryReader.BaseStream;
            // The remaining-bytes test applies only to seekable streams; for other streams only
            // the sign is checked. For example, 100 bytes left and a length of 150 throws.
            if (stream.CanSeek && length > stream.Length - stream.Position)
                throw new BookReadException(InstallerStrings.Exception_Content_FileCompression);
        }

        private static void CheckExpandedLength(int length)
        {
            if (length < 0)
                throw new BookReadException(InstallerStrings.Exception_Content_FileCompression);
        }

        /// <summary>
        /// Returns the buffered bytes compressed with the current method; for None they are
        /// returned as read from the buffer.
        /// </summary>
        private byte[] CompressedData()
        {
            byte[] bytesOut = ((MemoryStream)_compressor.BaseStream).ToArray();
            switch (_methodUsed)
            {
                case ContentFormat.None:
                    break;

                case ContentFormat.Lzw:

                    bytesOut = CodecEngine.ClassicCompress(bytesOut);
                    break;

                case ContentFormat.Crusher:

                    bytesOut = CodecEngine.CrusherCompress(bytesOut);
                    break;

                default:

                    throw new BookReadException(InstallerStrings.Exception_Content_FileCompression);
            }
            return bytesOut;
        }

        public void Dispose()
        {
            if (_compressor != null)
            {
                // Disposing the writer also closes its memory stream; clearing the field means a
                // later Compressor access starts a fresh, empty buffer.
                _compressor.Dispose();
                _compressor = null;
            }

            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
