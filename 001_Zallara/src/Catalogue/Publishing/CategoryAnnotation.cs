/*
 * Reads one ANNO_CAT csv record into typed fields and writes those fields back as a record of the
 * same shape. The flags use "1" for visible and "0" for a predefined image, with an empty field
 * meaning false.
 */
using System;
using System.Globalization;
using Zallara.GalsaRen.Content.File;

namespace Catalogue.Publishing
{
    /// <summary>
    /// Abstracts the creation and manipulation of a category record in a csv.
    /// </summary>
    internal class CategoryAnnotation
    {
        #region Private fields

        private string _code;
        private bool _visibility;
        private string _imageId;
        private bool _isPredefinedImage;
        private string _languageCode;
        private string _translation;
        private DateTime _timeStamp;
        #endregion


        #region Public Methods
        public static bool IsAnnotationRecord(Csv csv)
        {
            return csv.More && csv.Record.UpperName == "ANNO_CAT";
        }
        #endregion

        #region Private/Internal Methods

        /// <summary>
        /// Does nothing unless the current record is ANNO_CAT, so the fields keep the values from
        /// the previous call; CategoryCache reuses one instance across all records.
        /// </summary>
        public void ReadRecord(Csv csv)
        {
            if (IsAnnotationRecord(csv))
            {
                _code = csv.Record.Field(0);
                _visibility = csv.Record.Field(1) == "1";
                _imageId = csv.Record.Field(2);
                // The test is inverted: "0" means predefined, and any other value, including an
                // empty one, means not.
                _isPredefinedImage = csv.Record.Field(3) == "0";
                _languageCode = csv.Record.Field(4);
                _translation = csv.Record.Field(5);

                // Uses a fixed invariant-culture format; a missing or malformed value becomes
                // DateTime.MinValue, which ToRecord later writes back in the same format.
                if (!DateTime.TryParseExact(csv.Record.Field(6), "ddd MMM dd HH:mm:ss yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out _timeStamp))
                {
                    _timeStamp = DateTime.MinValue;
                }
            }
        }

        public CsvRecord ToRecord()
        {
            var record = new CsvRecord();
            record.Name = "ANNO_CAT";
            record.AddField(_code);
            // False is written as an empty field, which ReadRecord reads back as false.
            record.AddField(_visibility ? "1" : string.Empty);
            record.AddField(_imageId);
            record.AddField(_isPredefinedImage ? "0" : string.Empty);
            record.AddField(_languageCode);
            record.AddField(_translation);
            record.AddField(_timeStamp.ToString("ddd MMM dd HH:mm:ss yyyy", DateTimeFormatInfo.InvariantInfo));

            return record;
        }
        #endregion

        #region Public Properties

        public string Code
        {
            get { return _code; }
        }

        public bool Visibility
        {
            get { return _visibility; }
        }

        public string ImageId
        {
            get { return _imageId; }
        }

        public bool IsPredefinedImage
        {
            get { return _isPredefinedImage; }
        }

        public string LanguageCode
        {
            get { return _languageCode; }
        }

        public string Translation
        {
            get { return _translation; }
        }

        public DateTime TimeStamp
        {
            get { return _timeStamp; }
        }
        #endregion
    }
}
