/*
 * Reads and writes a fixed 22-byte file header made of three ASCII text fields and two pad bytes,
 * followed by a timestamp for format versions 3 and later. ReadHeader maps the version text to a
 * number, and that number decides whether the timestamp comes from the stream or from the content
 * file's last write time. The two-argument constructor builds a header for writing, and
 * WriteHeader emits the same layout that ReadHeader expects.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

using EmbeddedData;
using Zallara.GalsaRen.Content;

namespace Blocks
{
    /// <summary>
    /// Header associated with a Compiled File comprised of VersionComponents that can be stored, inspected, or compared against.
    /// </summary>
    internal class BookHeader
    {
        #region Fields

        string _filetype;
        string _fileFormat;
        string _formatVersion;

        int _fileFormatVersion;
        bool _canContainAll;

        DateHeader _timestamp;

        #endregion

        #region Public Constructors

        /// <summary>
        /// Create a new BookHeader.
        /// </summary>
        public BookHeader()
        {
            // The text fields stay null and the version stays -1 until ReadHeader fills them.
            _fileFormatVersion = -1;
            _timestamp = new DateHeader();
        }

        /// <summary>
        /// Create a new BookHeader to associate with one that is written. Compiled Files Version >= 3 contain an embedded timestamp,
        /// earlier versions don't.
        /// </summary>
        /// <param name="fileType">Tells the header which type of file it should create the CMF header for.</param>
        /// <param name="version">Version number to create Tracing data / Version Constructor for.</param>
        public BookHeader(string fileType, int version)
        {
            _filetype = "ImageLink";
            _fileFormat = fileType;
            // Version 5 gives "05.000", one of the texts ReadHeader maps back to 5; a two-digit
            // version gives seven characters, which WriteHeader cuts to six.
            _formatVersion = string.Format(CultureInfo.InvariantCulture, "0{0}.000", version);
            _fileFormatVersion = version;
            _timestamp = new DateHeader(DateTime.Now);
            _canContainAll = true;
        }
        #endregion

        #region Public Methods/Properties


        public void ReadHeader(BinaryReader binaryReader, string contentPath)
        {
            // Each field has a fixed width, and trailing spaces and zero bytes are trimmed, so the
            // 9-character "ImageLink" written into 10 zero-padded bytes reads back intact.
            _filetype = new string(Encoding.ASCII.GetChars(binaryReader.ReadBytes(10))).TrimEnd(' ', '\0');
            _fileFormat = new string(Encoding.ASCII.GetChars(binaryReader.ReadBytes(4))).TrimEnd(' ', '\0');
            _formatVersion = new string(Encoding.ASCII.GetChars(binaryReader.ReadBytes(6))).TrimEnd(' ', '\0');
            // Skips the two pad bytes that WriteHeader writes after the version field.
            binaryReader.BaseStream.Seek(2, SeekOrigin.Current);

            // Any other file type gives version -1, which sends ReadTimestamp to the file's write
            // time.
            _canContainAll = _filetype == "GalsaRen" || _filetype == "ImageLink";
            if (_canContainAll)
            {
                if (_formatVersion == "05.000")
                {
                    _fileFormatVersion = 5;
                }
                else if (_formatVersion == "04.000" || _formatVersion == "04.030" || _formatVersion == "04.100")
                {
                    // Several minor revisions share one number; for example, "04.030" becomes 4.
                    _fileFormatVersion = 4;
                }
                else if (_formatVersion == "03.000" || _formatVersion == "03.100")
                {
                    _fileFormatVersion = 3;
                }
                else if (_formatVersion == "02.000")
                {
                    _fileFormatVersion = 2;
                }
                else if (_formatVersion == "00.000")
                {
                    _fileFormatVersion = 1;
                }
                else
                {
                    _fileFormatVersion = -1;
                }
            }
            else
            {
                _fileFormatVersion = -1;
            }

            ReadTimestamp(binaryReader, contentPath);
        }

        private void ReadTimestamp(BinaryReader binaryReader, string contentPath)
        {
            // Versions below 3, including unknown ones at -1, carry no timestamp in the stream, so
            // the content file's last write time is used; if that lookup fails, the error is
            // traced and a default DateHeader is used.
            if (_fileFormatVersion < 3)
            {
                try
                {
                    _timestamp = new DateHeader(SafeIO.GetLastWriteTime(contentPath));
                }
                catch (Zallara.GalsaRen.Exceptions.IOException ex)
                {
                    Zallara.GalsaRen.Common.Tracing.TraceError(Zallara.GalsaRen.Provider.Tracing.TraceSwitch, ex);
                    _timestamp = new DateHeader();
                }
            }
            else
            {
                _timestamp.ReadHeader(binaryReader);
            }
        }

        public void WriteHeader(BinaryWriter binaryWriter)
        {
            byte[] fileFormatBytes = new byte[10];
            // Strings longer than the field are cut to its width, and shorter ones leave the rest
            // of the field as zero bytes.
            Encoding.ASCII.GetBytes(_filetype, 0, Math.Min(fileFormatBytes.Length, _filetype.Length), fileFormatBytes, 0);
            binaryWriter.Write(fileFormatBytes);

            fileFormatBytes = new byte[4];
            Encoding.ASCII.GetBytes(_fileFormat, 0, Math.Min(fileFormatBytes.Length, _fileFormat.Length), fileFormatBytes, 0);
            binaryWriter.Write(fileFormatBytes);

            fileFormatBytes = new byte[6];
            Encoding.ASCII.GetBytes(_formatVersion, 0, Math.Min(fileFormatBytes.Length, _formatVersion.Length), fileFormatBytes, 0);
            binaryWriter.Write(fileFormatBytes);

            binaryWriter.Write(new byte[2]);

            // Matches ReadTimestamp: versions 3 and up write the timestamp, and lower versions
            // write none.
            if (_fileFormatVersion > 2) _timestamp.WriteHeader(binaryWriter);
        }

        public int VersionNumber { get { return _fileFormatVersion; } }

        public DateTime TimeStamp { get { return _timestamp.HeaderTimeStamp; } }
        #endregion
    }
}
