using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace FieldListReaders
{
    /// <summary>
    /// The CatalogIndex class provides read/write support for string association records embedded in CMF files.
    /// </summary>
    internal class CatalogIndex
    {
        private Dictionary<int, string> _offsetToString = new Dictionary<int, string>();
        private Dictionary<string, int> _stringToOffset = new Dictionary<string, int>();
        private Encoding _encoding;
        private int _count;
        private byte[] _rawData;

        public CatalogIndex(Encoding encoding)
        {
            _encoding = encoding;
        }

        /// <summary>
        /// The character encoding that each of the strings in this associtation will be written or read in.
        /// </summary>
        public Encoding Encoding
        {
            get { return _encoding; }
        }

        private const string BuildCodePageMarker = "BUILD_CODEPAGE";
        /// <summary>
        /// Reads stringLength * stringCount bytes. This overload does not build the lookups, so
        /// SetEncoding must be called afterwards before GetString can find anything.
        /// </summary>
        public void ReadBlock(BinaryReader binaryReader, int stringLength, int stringCount, bool expandCodePage)
        {
            // Setting the count to the block size makes later AddString calls append after the
            // existing data.
            _count = stringLength * stringCount;
            _rawData = binaryReader.ReadBytes(_count);

            if (_rawData.Length > 0)
            {
                // The last byte is forced to NUL so the final string always ends. For example,
                // with 4 x 8 = 32 bytes, byte 31 is zeroed.
                _rawData[_rawData.Length - 1] = (byte)'\0';
            }

            if (expandCodePage)
            {
                ExpandCodePage();
            }
                
        }

        public void ReadBlock(BinaryReader binaryReader, int stringLength, int stringCount)
        {
            ReadBlock(binaryReader, stringLength, stringCount,false);
            ReadStrings();
        }

        /// <summary>
        /// Sets the character encoding used to read/write file records.
        /// </summary>
        /// <param name="encoding">The encoding.</param>
        public void SetEncoding(Encoding encoding)
        {
            // A null encoding keeps the current one, which may have come from the code-page
            // marker.
            if (encoding != null)
            {
                _encoding = encoding;
            }
            // Does nothing once the strings have been parsed, because the raw data is discarded
            // then.
            ReadStrings();
        }

        private void ReadStrings()
        {
            if (_rawData != null)
            {
                int index = 0;

                // For example, the bytes "AB\0C\0" map offset 0 to "AB" and offset 3 to "C". For a
                // repeated string, the reverse lookup keeps its last offset.
                for (int i = 0; i < _rawData.Length; ++i)
                {
                    if (_rawData[i] == 0)
                    {
                        string value = _encoding.GetString(_rawData, index, i - index);
                        _offsetToString[index] = value;
                        _stringToOffset[value] = index;
                        index = i + 1;
                    }
                }
                _rawData = null;
            }
        }

        /// <summary>
        /// When the first string is BUILD_CODEPAGE (case-insensitive), the second is a code-page
        /// number. For example, "1252" switches decoding to that encoding. A non-numeric or
        /// unsupported value keeps the current encoding.
        /// </summary>
        private void ExpandCodePage()
        {
            if (_rawData != null)
            {
                string value = string.Empty;
                int startIndex = 0;
                for (int i = startIndex; i < _rawData.Length; i++)
                {
                    if (_rawData[i] == 0) // null terminator
                    {
                        value = _encoding.GetString(_rawData,startIndex, i - startIndex);
                        startIndex = i + 1;
                        break;
                    }
                }

                // If the block has no NUL, value stays empty and the marker does not match.
                if (string.Equals(BuildCodePageMarker, value, StringComparison.OrdinalIgnoreCase))
                {
                    for (int i = startIndex; i < _rawData.Length; i++)
                    {
                        if (_rawData[i] == 0)
                        {
                            value= _encoding.GetString(_rawData, startIndex, i - startIndex);
                            int codePage = 0;
                            if (!int.TryParse(value, out codePage))
                            {
                                break;
                            }
                            try
                            {
                                _encoding = Encoding.GetEncoding(codePage);
                            }
                            catch (ArgumentOutOfRangeException)
                            {
                            }
                            catch (ArgumentException)
                            {
                            }
                            catch(NotSupportedException)
                            {
                            } 
                        
                            break;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// The string at a given offset in the string association.
        /// </summary>
        /// <param name="offset">The offset in the association at which the string can be looked up.</param>
        /// <returns>The string for the offset, string.empty if not found.</returns>
        public string GetString(int offset)
        {
            string result;
            if (!_offsetToString.TryGetValue(offset, out result))
            {
                return String.Empty;
            }
            return result;
        }


        /// <summary>
        /// Returns the offset into the string table that the given value appears at, adding it if it isn't already present.
        /// </summary>
        /// <param name="value">The string for which to obtain an offset.</param>
        /// <returns>The offset of the given string.</returns>
        public int AddString(string value)
        {
            // New strings go at the current end. A table of 32 bytes plus "abc" in a single-byte
            // encoding gives offset 32 and a count of 36.
            int offset;
            if(!_stringToOffset.TryGetValue(value, out offset))
            {
                offset = _count;
                _count += _encoding.GetByteCount(value) + 1;

                _stringToOffset[value] = offset;
                _offsetToString[offset] = value;
            }
           
            return offset;
        }
        /// <summary>
        /// Writes the string association out.
        /// </summary>
        /// <param name="binaryWriter"></param>
        /// <param name="encoding"></param>
        public void WriteTable(BinaryWriter binaryWriter, Blocks.BookHandle.BookStringNames encoding)
        {
             // Strings are written back to back in offset order (the order they were read or
             // added), repeats included, so each position here equals the offset handed out for it.
             _count = 0;
            foreach (string s in _offsetToString.Values)
            {
                _count += _encoding.GetBytes(s).Length + 1;
            }

            // The header is the encoding id, a ushort 1 and the total byte count including the
            // NULs, followed by the strings.
            binaryWriter.Write((ushort)encoding);
            binaryWriter.Write((ushort)1);
            binaryWriter.Write((uint)_count);

            foreach (string s in _offsetToString.Values)
            {
                binaryWriter.Write(_encoding.GetBytes(s));
                binaryWriter.Write((byte)0);
            }
        }
    }
}
