/*
 * Reads and writes a 16-byte timestamp written as ASCII digits: four for the year, two each for
 * month, day, hour, minute and second, then 2 padding bytes. The parts are kept as separate
 * integers, and HeaderTimeStamp combines them into a local DateTime.
 */
using System;
using System.IO;
using System.Globalization;
using System.Text;

namespace EmbeddedData
{
    class DateHeader
    {

        /// <summary>
        /// The default stamp is year 1970, month 1, day 1, with hour, minute and second left at 0.
        /// </summary>
        public DateHeader()
        {
            year = 1970;
            month = 1;
            day = 1;
        }

        public DateHeader(DateTime dateTime)
        {
            year = dateTime.Year;
            month = dateTime.Month;
            day = dateTime.Day;
            hour = dateTime.Hour;
            minute = dateTime.Minute;
            second = dateTime.Second;
        }
        
        public void ReadHeader(BinaryReader reader)
        {
            // Any part that doesn't parse as an integer, such as blanks, becomes 0 instead of
            // throwing.
            if (!int.TryParse(new string(reader.ReadChars(4)), out year))
                year = 0;
            if (!int.TryParse(new string(reader.ReadChars(2)), out month))
                month = 0;
            if (!int.TryParse(new string(reader.ReadChars(2)), out day))
                day = 0;
            if (!int.TryParse(new string(reader.ReadChars(2)), out hour))
                hour = 0;
            if (!int.TryParse(new string(reader.ReadChars(2)), out minute))
                minute = 0;
            if (!int.TryParse(new string(reader.ReadChars(2)), out second))
                second = 0;

            // Skips the 2 padding bytes so the reader ends just after the header.
            reader.BaseStream.Seek(2, SeekOrigin.Current);
        }

        public void WriteHeader(BinaryWriter writer)
        {
            byte[] buffer = new byte[4];

            // D4 pads with zeros, so 812 is written as "0812"; the Math.Min copy keeps only the
            // first four characters of a longer value.
            string s = string.Format(CultureInfo.InvariantCulture, "{0:D4}", year);
            Encoding.ASCII.GetBytes(s, 0, Math.Min(buffer.Length, s.Length), buffer, 0);
            writer.Write(buffer);

            // The 2-byte buffer is reused for the rest; D2 always gives at least two characters,
            // so each write overwrites both bytes, and month 7 becomes "07".
            buffer = new byte[2];
            
            s = string.Format(CultureInfo.InvariantCulture, "{0:D2}", month);
            Encoding.ASCII.GetBytes(s, 0, Math.Min(buffer.Length, s.Length), buffer, 0);
            writer.Write(buffer);

            s = string.Format(CultureInfo.InvariantCulture, "{0:D2}", day);
            Encoding.ASCII.GetBytes(s, 0, Math.Min(buffer.Length, s.Length), buffer, 0);
            writer.Write(buffer);

            s = string.Format(CultureInfo.InvariantCulture, "{0:D2}", hour);
            Encoding.ASCII.GetBytes(s, 0, Math.Min(buffer.Length, s.Length), buffer, 0);
            writer.Write(buffer);

            s = string.Format(CultureInfo.InvariantCulture, "{0:D2}", minute);
            Encoding.ASCII.GetBytes(s, 0, Math.Min(buffer.Length, s.Length), buffer, 0);
            writer.Write(buffer);

            s = string.Format(CultureInfo.InvariantCulture, "{0:D2}", second);
            Encoding.ASCII.GetBytes(s, 0, Math.Min(buffer.Length, s.Length), buffer, 0);
            writer.Write(buffer);

            // Two zero bytes fill the padding so the header stays 16 bytes.
            writer.Write(new byte[2]);
        }

        public DateTime HeaderTimeStamp
        {

            get
            {
                // A blank stamp reads as zeros and has no date; it gives MinValue rather than throwing.
                if (year == 0 || month == 0 || day == 0)
                    return DateTime.MinValue;
                // Parts out of range, such as month 13 or hour 24, make the DateTime constructor
                // throw ArgumentOutOfRangeException.
                return new DateTime(year, month, day, hour, minute, second, DateTimeKind.Local);
            }
        }

        int year;
        int month;
        int day;
        int hour;
        int minute;
        int second;

    }
}
