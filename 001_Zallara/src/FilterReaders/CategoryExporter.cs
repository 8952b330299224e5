using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Catalogue.Publishing;
using FileAccessChecks;
using Zallara.GalsaRen.Content;
using Zallara.GalsaRen.Content.File;
using Zallara.GalsaRen.Dom.Notes;

namespace FilterReaders
{
	/// <summary>
	/// Used to save a CategoryCollection for a specific category file.
	/// </summary>
	internal class CategoryExporter
	{
		private DateTime _timestamp;
		private CategoryCollection _categories;
		private Access _categoryAccess;
		private string _filepath;
		private string _publisherCode;

		/// <summary>
		/// The encoder for the file.  Conversion will take place when writing / reading the output stream.
		/// </summary>
		private Encoding _encoding;

		/// <summary>
		/// Initialises a new instance based on the specified version of the buildCategoryCollection.
		/// </summary>
		/// <param name="encoding">The encoding to be used when writing the buildCategoryCollection file.</param>
		public CategoryExporter(CategoryCollection categoryCollection, string directory, Access categoryAccess, Encoding encoding)
			: this(categoryCollection, directory, categoryAccess, null, encoding)
		{
		}

		/// <summary>
		/// Initialises a new instance of the CategoryExporter class that will only update the manual categories of the specified publisher.
		/// </summary>
		/// <param name="encoding">The encoding to be used when writing the buildCategoryCollection file.</param>
		public CategoryExporter(CategoryCollection categoryCollection, string directory, string publisherCode, Encoding encoding)
			: this(categoryCollection, directory, Access.MANUAL, publisherCode, encoding)
		{
		}

		/// <summary>
		/// The file name follows the access: MANUAL writes "man.def", PRIVATE "category.pri",
		/// PUBLIC "category.pub"; any other access leaves the path empty. The publisher code only
		/// filters manual categories.
		/// </summary>
		private CategoryExporter(CategoryCollection categoryCollection, string directory, Access categoryAccess, string publisherCode, Encoding encoding)
		{
			_categories = categoryCollection;
			_categoryAccess = categoryAccess;
			_publisherCode = publisherCode;
			_encoding = encoding;

			switch (categoryAccess)
			{
				case Access.MANUAL:
					_filepath = Path.Combine(directory, "man.def");
					break;
				case Access.PRIVATE:
					_filepath = Path.Combine(directory, "category.pri");
					break;
				case Access.PUBLIC:
					_filepath = Path.Combine(directory, "category.pub");
					break;
				default:
					_filepath = String.Empty;
					break;
			}
		}

		/// <summary>
		/// Saves all categories of the exporter's access into its category file when any of them has changed.
		/// </summary>
		public void Export()
		{
			Csv content = new Csv();
			bool hasChanged = false;
			// Taken once per export, so every new or updated record and the file's time line carry
			// the same value.
			this._timestamp = DateTime.Now;

			foreach (Category category in this._categories)
			{
				// If this category is for the correct divider, then add it.
				if (category.Access == this._categoryAccess)
				{
					// Manual categories must also match the publisher code, ignoring case; with a
					// null code only categories without one match. Private and public files take
					// every category of their access.
					bool useCategory = this._categoryAccess != Access.MANUAL || String.Equals(category.PublisherCode, this._publisherCode, StringComparison.OrdinalIgnoreCase);
					if (useCategory)
					{
						// Any status other than CLEAN, DELETED included, forces a rewrite, even
						// though deleted categories are left out of the content.
						hasChanged |= (category.Status != Status.CLEAN);

						if (category.Status != Status.DELETED)
						{
							content.Add(getNewCategoryRecord(category));
						}
					}
				}

				// If this category was once for the correct divider, then we need to remove it.
				if ((category.OriginalCategory != null) && (category.OriginalCategory.Access == this._categoryAccess))
				{
					// A category moved to another access no longer adds a record here, so the file
					// must be rewritten to drop it.
					if (category.Access != category.OriginalCategory.Access)
					{
						hasChanged = true;
					}
				}
			}

			// Nothing is written unless something changed and the file is writable.
			if ((hasChanged) && (WritableCheck.IsFileWritable(this._filepath)))
			{
				if (this._categoryAccess == Access.MANUAL)
				{
					// The manual file holds other records as well, so it is merged rather than
					// overwritten.
					saveCommonCategories(content);
				}
				else
				{
					saveMCD(content);
				}
			}
		}

		/// <summary>
		/// Converts a category from its memory object into a record for the categories file.
		/// </summary>
		/// <param name="category">The category containing the data to be placed into the record.</param>
		/// <returns>A record containing all the information</returns>
		private CsvRecord getNewCategoryRecord(Category category)
		{
			CsvRecord record = new CsvRecord();

			record.UpperName = CsvTokens.AnnoCategoryTag;
			record.AddField(category.Code);
			record.AddField(category.Visible ? "1" : "0");
			record.AddField(category.ImageId);
			// Inverted flag: "0" for a predefined image, "1" otherwise.
			record.AddField(category.IsPredefinedImage ? "0" : "1");
			record.AddField(category.LanguageCode);
			record.AddField(category.Translation);

			// Changes the category itself: new and updated ones take the export time, clean ones
			// keep their stored time.
			if ((category.Status == Status.NEW) || (category.Status == Status.UPDATED))
			{
				category.TimeStamp = this._timestamp;
			}

			record.AddField(category.TimeStamp.ToString(CsvTokens.DateFormat, CultureInfo.InvariantCulture));

			return record;
		}

		/// <summary>
		/// Saves the categories as a private or public categories file, deleting the file when there are none.
		/// </summary>
		private void saveMCD(Csv content)
		{
			// With no records the file is deleted rather than left with only a header.
			if (content.RecordIndex > 0)
			{
				string directory = System.IO.Path.GetDirectoryName(this._filepath);

				if (!Directory.Exists(directory))
				{
					SafeIO.CreateDirectory(directory);
				}

				// FileMode.Create truncates any existing file before the header and records are
				// written.
				using (StreamWriter writer = SafeIO.CreateStreamWriter(SafeIO.Open(this._filepath, FileMode.Create), this._encoding))
				{
					SafeIO.WriteLine(writer, CsvTokens.TimestampTag + CsvTokens.FieldSeparator + this._timestamp.ToString(CsvTokens.DateFormat, CultureInfo.InvariantCulture));
					SafeIO.Write(writer, content.Content);
				}
			}
			else if (SafeIO.FileExists(this._filepath))
			{
				SafeIO.DeleteFile(this._filepath);
			}
		}

		/// <summary>
		/// Saves the categories into the manual categories file, keeping the file's other records.
		/// </summary>
		private void saveCommonCategories(Csv content)
		{
			if (content.RecordIndex > 0)
			{
				string directory = Path.GetDirectoryName(this._filepath);
				if (!Directory.Exists(directory))
				{
					SafeIO.CreateDirectory(directory);
				}
			}

			// Even with no categories an existing file is rewritten, so its old category records
			// go while other records stay.
			if ((content.RecordIndex > 0) || (SafeIO.FileExists(this._filepath)))
			{
				using (Stream stream = SafeIO.Open(this._filepath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read))
				{
					Csv otherCategories = new Csv();

					StreamReader reader = SafeIO.CreateStreamReader(stream, this._encoding);
					Csv csvReader = new Csv(reader.ReadToEnd(), false);
					while (csvReader.More)
					{
						// Old TIME and category records are dropped because fresh ones are written
						// below.
						if ((csvReader.Record.UpperName != "TIME") && (csvReader.Record.UpperName != CsvTokens.AnnoCategoryTag))
						{
							otherCategories.Add(csvReader.Record);
						}

						csvReader.Next();
					}

					StreamWriter writer = SafeIO.CreateStreamWriter(stream, this._encoding);

					// The file is read and rewritten through the same stream, so it has to be
					// rewound and truncated before writing.
					SafeIO.Seek(stream, 0, SeekOrigin.Begin);
					SafeIO.SetLength(stream, 0); // clear out the current content

					SafeIO.Write(writer, otherCategories.Content);
					// This time line uses a compact 14-digit, year-first format, not the TIMESTAMP
					// date format of the other files.
					SafeIO.WriteLine(writer, "TIME" + CsvTokens.FieldSeparator + this._timestamp.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
					SafeIO.Write(writer, content.Content);

					// The writer is never disposed, so without this flush buffered text would be
					// lost when the stream closes.
					writer.Flush();
				}
			}
		}
	}

	internal enum ResultKind
	{
		Entry = 0, List = 1
	}
}
