using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Collections.Generic;
using Zallara.GalsaRen.Content;
using Zallara.GalsaRen.Content.File;
using Zallara.GalsaRen.Dom;
using Zallara.GalsaRen.Exceptions;
using Zallara.GalsaRen.Common;
using Zallara.GalsaRen.Common.Collections;
using Zallara.GalsaRen.Provider;
using Zallara.GalsaRen.Provider.Api;
using Zallara.GalsaRen.Provider.Persist;
using Catalogue.Publishing;
using FileAccessChecks;
using Localization;

using System.Diagnostics;

namespace Zallara.GalsaRen.Provider.Persist
{
	#region Public Class  -  publisher

	/// <summary>
	///  Publisher
	///  Manages a manual publishers    
	/// </summary>
	public sealed class Publisher : IPersistPublisher
	{
		#region  Constants and Fields

		internal const string DefinitionFileName = "man.def";
		internal const string PublishNoticeFileName = "publish.not";
		internal const string ButtonsImageFileName = "buttons.bmp";
		private const string BookListFileName = "book.lst";
		private const string BookListUnicodeFileName = "book.lstx";
		internal const string HelpFileName = "man.hlp";
		internal const string HelpExtension = ".hlp";
		internal const string ChmFileName = "man.chm";
		internal const string ChmExtension = ".chm";

		internal const string TitleRecordName = "TITLE";
		internal const string TimeRecordName = "TIME";
		internal const string CategoryDescriptionRecordName = "CAT_DESC";
		internal const string ManFileRecordName = "MAN_FILE";
		private const string CodePageRecordName = "CODEPAGE";
		internal const string TimestampFormat = "yyyyMMddHHmmss";

		private string publisherCode;
		private string publisherDescription;
		private string location;
		private Library library;
		private TranslationCollection publisherDescriptionTranslations;
		private TranslationCollection defaultPublisherDescriptionTranslations;
		private Dictionary<string, TranslationCollection> bookCategoryTranslations;
		/// <summary>
		/// Used as a case-insensitive set of file names; the values are always null.
		/// </summary>
		private Dictionary<string, Object> additionalFiles = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
		private List<CategoryAnnotation> categoryAnnotations = new List<CategoryAnnotation>();
		private BookCollection books;
		private Catalog pubCatalog;
		private bool freshChecked;
		private FileCache fileCache;
		private DateTime cacheExpiry;
		private DateTime lastVerified = DateTime.MinValue;
		private bool bookListFetched;
		private Encoding codePage;
		private bool? validSyncLocation;
		private FileProvider fileProvider;

		#endregion  Constants and Fields

		#region Constructor

		/// <summary>
		///  Initializes a new instance of the <see cref="Publisher"/> class
		/// </summary>
		/// <param name="library">
		///  <see cref="Library"/> object which will host this publisher object		
		/// </param>
		/// <param name="publisherCode">
		/// Publisher Code
		/// </param>
		/// <param name="publisherInfo">
		///  Record which will establish default attributes for this publisher object
		/// </param>
		internal Publisher(Library library, string publisherCode, PublisherCollection.PublisherRecordInfo publisherInfo)
		{
			this.publisherCode = publisherCode;
			this.library = library;
			this.location = SafeIO.Combine(library.ResolvedLocation, publisherCode);

			// if attributes are available, initialise instance
			if (publisherInfo != null)
			{
				defaultPublisherDescriptionTranslations = publisherInfo.translations;
				// This is kept as an object separate from the defaults because ReadManDef clears
				// it and rebuilds it from defaultPublisherDescriptionTranslations.
				publisherDescriptionTranslations = new TranslationCollection(publisherInfo.translations);
				publisherDescription = publisherInfo.DefaultDescription;
			}
			else //default
			{
				publisherDescription = string.Empty;
				publisherDescriptionTranslations = new TranslationCollection(this.publisherCode);
				// With no record, man.def is fetched and then parsed. The fetch does nothing for
				// Browse or Deployed libraries or for a path that is not writable.
				FetchPublisherFile(DefinitionFileName);
				// Local time, compared only with DateTime.Now in FreshCheck.
				lastVerified = DateTime.Now;
				ReadManDef();
			}

			InitialiseCache();
		}

		#endregion

		#region Internal - Test Cache
		/// <summary>
		/// Test if cache contents are still valid to avoid coming back to file system
		/// </summary>
		internal bool IsValid
		{
			get
			{
				return (cacheExpiry > System.DateTime.UtcNow && fileCache.ValidateDirectory(string.Empty));
			}
		}

		internal DateTime CacheExpiry
		{
			get
			{
				return cacheExpiry;
			}
		}

		private void InitialiseCache()
		{
			// The cache tracks man.def. IsValid also requires FileCache.ValidateDirectory to pass.
			fileCache = new FileCache(null, new string[] { SafeIO.Combine(location, DefinitionFileName) });
			// Browse and Deployed libraries, and publishers built during a sync, never expire.
			cacheExpiry = System.DateTime.MaxValue;

			if (library.ResolvedLibraryType != LibraryType.Browse && library.ResolvedLibraryType != LibraryType.Deployed)
			{
				if (library.Manager == null || !library.Manager.Syncing)
				{
					DateTime t = LastVerifiedTime;

					// Example: last verified at 10:00 with a 30 minute interval gives an expiry of
					// 10:30.
					if ((t.AddMinutes(library.UpdateIntervalMinutes)) > DateTime.UtcNow)
					{
						cacheExpiry = LastVerifiedTime.AddMinutes(library.UpdateIntervalMinutes);
					}
				}
			}
		}
		#endregion

		#region Internal - Dependency Files

		internal IEnumerable<string> DependencyFiles
		{
			get
			{
				yield return SafeIO.Combine(location, DefinitionFileName);
				yield return SafeIO.Combine(location, ResolvedBookListFileName);
			}
		}
		#endregion

		/// <summary>
		/// Returns true if a valid location for sync
		/// </summary>
		/// <value><c>true</c> if [sync location]; otherwise, <c>false</c>.</value>
		internal bool IsValidSyncLocation
		{
			get
			{
				var result = false;

				if (library.IsValidSyncLocation == true && !Provider.IsOffline)
				{
					// The answer is cached per instance. Failure and ExceptionOccured leave it
					// unset, so the next call asks the server again.
					if (!this.validSyncLocation.HasValue)
					{
						var file = Zallara.GalsaRen.Content.Utility.GetValidUri(SyncUri, ResolvedBookListFileName);

						if (file == null)
						{
							this.validSyncLocation = false;
						}
						else
						{
							// The baseline is one day back, so a listing changed within the last
							// day is downloaded and checked.
							switch (Provider.FileDownload.DownloadIfModified(file, DateTime.UtcNow.AddDays(-1)))
							{
								case FileDownloader.DownloadResult.Success:
								case FileDownloader.DownloadResult.NotModified:
									// No data, as with NotModified, is accepted as valid.
									// Otherwise the downloaded listing must pass
									// IsValidPublisherListing.
									if (Provider.FileDownload.Data == null)
									{
										this.validSyncLocation = true;
									}
									else
									{
										var list = this.Provider.UseUnicodeListings ? System.Text.Encoding.UTF8.GetString(this.Provider.FileDownload.Data) : this.Provider.Encoding.GetString(this.Provider.FileDownload.Data);
										this.validSyncLocation = Library.IsValidPublisherListing(list);
									}

									break;

								case FileDownloader.DownloadResult.FileNotFound:
									this.validSyncLocation = false;
									break;
							}
						}
					}

					result = this.validSyncLocation.HasValue && this.validSyncLocation.Value;
				}

				return result;
			}
		}

		#region Internal - Additional Files

		internal IList<string> AdditionalFiles
		{
			get
			{
				// A read-only snapshot, so callers are not affected when ReadManDef later clears
				// the set.
				return new List<string>(additionalFiles.Keys).AsReadOnly();
			}
		}
		#endregion

		#region IPublisher Members - Catalog

		/// <summary>
		/// Gets the catalog for the books of this publisher.
		/// </summary>
		public Catalog Catalog
		{
			get
			{
				if (pubCatalog == null)
				{
					// The catalog keeps the Books it was built with; ResetCache and ResetCatalog
					// drop it.
					pubCatalog = new Catalog(this.Books, this);
				}

				return pubCatalog;
			}
		}
		#endregion

		#region Public - PublisherDescription Translations

		/// <summary>
		/// Returns the collection of translations for the Publisher description
		/// </summary>
		public TranslationCollection PublisherDescriptionTranslations
		{
			get
			{
				return publisherDescriptionTranslations;
			}
		}
		#endregion

		#region Internal - LastVerified Time

		/// <summary>
		/// Gets or sets the time the publisher was last verified.
		/// </summary>
		internal DateTime LastVerifiedTime
		{
			get
			{
				return library.GetPublisherVerified(this);
			}
			set
			{
				library.SetPublisherVerified(this, value);
			}
		}
		#endregion

		#region Internal - LastSynced Time

		/// <summary>
		/// Gets or sets the time the publisher was last synchronized.
		/// </summary>
		internal DateTime LastSyncedTime
		{
			get
			{
				return library.GetPublisherStoredTime(this);
			}
			set
			{
				library.SetPublisherSynced(this, value);
			}
		}
		#endregion

		#region Public - Books
		/// <summary>
		/// Returns the host books.
		/// </summary>
		/// <value>BooksCollection</value>
		internal BookCollection Books
		{
			get
			{
				if (this.Library.Manager != null && !this.Library.Manager.Syncing)
				{
					FreshCheck();
				}

				// Rebuilding is serialized on this instance, and FreshCheck runs before the lock
				// is taken.
				lock (this)
				{
					if (books == null || !books.IsValid)
					{
						books = new BookCollection(this);
					}
					return books;
				}
			}
		}
		#endregion

		#region IPersistPublisher Members - BookCategoryTranslations
		/// <summary>
		/// Gets the book category translations.
		/// </summary>
		/// <value>The book category translations.</value>
		public IDictionary<string, TranslationCollection> BookCategoryTranslations
		{
			get
			{
				// if none loaded, load it
				if (bookCategoryTranslations == null)
				{
					// The file is only loaded while the dictionary is null, and ReadManDef fills
					// it too. After an IO error the empty dictionary stays cached.
					bookCategoryTranslations = new Dictionary<string, TranslationCollection>(StringComparer.OrdinalIgnoreCase);

					try
					{
						string manFilePath = SafeIO.Combine(location, DefinitionFileName);

						// Decoded in the code page its CODEPAGE record names, as ReadManDef does.
						byte[] manFileContent = SafeIO.ReadAllBytes(manFilePath);
						this.DetermineCodePage(manFileContent);
						Csv file = new Csv((this.codePage ?? this.Provider.Encoding).GetString(manFileContent), true);

						while (file.More)
						{
							string recordName = file.Record.UpperName;

							switch (recordName)
							{
								case CategoryDescriptionRecordName:
									// Field order is language, category code, then text. Records
									// with empty text are ignored.
									string language = file.Record[0];
									string code = file.Record[1];
									string text = file.Record[2];
									
									if (!string.IsNullOrEmpty(text))
									{
										AddBookCategoryTranslation(code, language, text);
									}
									break;
							}

							file.Next();
						}
					}
					catch (Exceptions.IOException ex)
					{
						if (Zallara.GalsaRen.Provider.Tracing.TraceSwitch.TraceError)
						{
							Zallara.GalsaRen.Common.Tracing.TraceCall(TraceLevel.Error, ex.Message);
						}
					}
				}

				return bookCategoryTranslations;
			}
		}
		#endregion

		#region Internal - Library

		/// <summary>
		/// This returns the library which has this publisher
		/// </summary>
		internal Library Library
		{
			get
			{
				return library;
			}
		}

		/// <summary>
		/// Convenience type to access the provider.
		/// </summary>
		internal FileProvider Provider
		{
			get
			{
				if (fileProvider == null)
				{
					fileProvider = library.Provider;
				}
				return fileProvider;
			}
		}
		#endregion

		#region Internal - LibraryURI

		/// <summary>
		/// Returns the sync uri for this books of publisher.
		/// </summary>
		/// <value>
		///  Uri for Publishers Folder
		/// </value>
		internal Uri SyncUri
		{
			get
			{
				return Zallara.GalsaRen.Content.Utility.GetValidUri(library.SyncUri, publisherCode + "/");
			}
		}
		#endregion

		#region IPersistPublisher - Remove

		/// <summary>
		/// Delete this publisher from the library.
		/// </summary>
		public void Remove()
		{
			// The folder goes first, then the verified time and the collection entry. The listing
			// is rewritten last, so it no longer names this publisher.
			SafeIO.DeleteDirectory(location, true);

			library.ClearPublisherVerified(this);
			library.Publishers.RemovePublisher(publisherCode);

			library.WritePublisherListing();
		}
		#endregion

		#region Public - Prepare
		/// <summary>
		/// This method creates all required prepared files in the respective book directories.
		/// </summary>
		/// <returns><c>true</c> if successful, else <c>false</c></returns>
		public bool Prepare(bool includeBookContent)
		{
			// Drops the cached books and catalog so later reads see the files Prepare writes.
			this.ResetCache();

			return library.Manager.RunLogged("Preparing", new Manager.TaskStep(() => {
				return this.PrepareContent(includeBookContent);
			}));
		}

		internal bool PrepareContent(bool includeBookContent)
		{
			if (Library.Manager.ReportingLevel >= ReportingLevel.Info)
			{
				System.Diagnostics.Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : Preparing publisher : {1}", System.DateTime.Now, location));
			}

			if (!this.Library.IsPreparable(includeBookContent))
			{
				if (this.Library.Manager.ReportingLevel >= ReportingLevel.Error)
				{
					System.Diagnostics.Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : Unable to Prepare Publisher : {1}", System.DateTime.Now, location));
				}

				return false;
			}
			
			var result = true;

			if (includeBookContent)
			{
				//prepare the books in this publisher

				foreach (Book book in Publisher.GetAllBooksInLocation(location, this.publisherCode, this.Provider))
				{
					if (this.Provider.WorkOffline)
						break;

					//if cancelled
					if (this.Provider.Cancelled)
						throw new CancelledException();

					// &= keeps preparing the remaining books after one fails.
					result &= book.PrepareBook();
				}
			}

			// man.def and the book list are regenerated only when every book prepared. The book
			// list is written only after man.def.
			if (result)
			{
				Csv manDefFile = this.GenerateManDef();
				// Written in the code page its CODEPAGE record names, which is how ReadManDef reads it back.
				result = this.GeneratePublisherFile(manDefFile.Content, DefinitionFileName, "definition", this.codePage ?? this.Provider.Encoding);

				if (result)
				{
					Csv bookList = this.GenerateBookList(Publisher.GetAllBooksInLocation(location, this.publisherCode, this.Provider), true);
					result &= this.GeneratePublisherFile(bookList.Content, ResolvedBookListFileName, ResolvedBookListFileName, this.Provider.UseUnicodeListings ? Encoding.UTF8 : this.Provider.Encoding);
				}
			}

			return result;
		}
		#endregion
				
		#region GenerateManDef
		/// <summary>
		/// Generates a Csv file content which represents a man.def file
		/// </summary>
		/// <returns>Csv file content which represents a man.def file</returns>
		private Csv GenerateManDef()
		{
			// Refreshes from disk so the generated file keeps the translations, file names and
			// annotations already there.
			ReadManDef(); //need to refresh

			Csv file = new Csv();
			CsvRecord record = new CsvRecord();
			// This must stay the first record, because ReadManDef takes the first record's name as
			// the publisher description.
			record.Name = PublisherDescription;
			file.Add(record);

			// code page must go in to man.def
			if (codePage != null)
			{
				record = new CsvRecord();
				record.Name = CodePageRecordName;
				// Invariant digits, so DetermineCodePage's int.TryParse reads the number back.
				record.AddField(codePage.CodePage.ToString(CultureInfo.InvariantCulture));
				file.Add(record);
			}

			record = new CsvRecord();
			record.Name = TimeRecordName;
			// Fourteen digits in UTC, 24-hour clock, invariant culture.
			record.AddField(DateTime.UtcNow.ToString(TimestampFormat, DateTimeFormatInfo.InvariantInfo));
			file.Add(record);

			foreach (Translation translation in publisherDescriptionTranslations)
			{
				record = new CsvRecord();
				record.Name = TitleRecordName;
				record.AddField(translation.LanguageCode);
				record.AddField(translation.TranslatedValue);
				file.Add(record);
			}

			foreach (string category in bookCategoryTranslations.Keys)
			{
				foreach (Translation translation in bookCategoryTranslations[category])
				{
					record = new CsvRecord();
					record.Name = CategoryDescriptionRecordName;
					record.AddField(translation.LanguageCode);
					record.AddField(category);
					record.AddField(translation.TranslatedValue);
					file.Add(record);
				}
			}

			// rebuild resource files list from manual and man.def
			List<string> depFileNames = new List<string>(additionalFiles.Keys);

			foreach (string depFileName in depFileNames)
			{
				if (!SafeIO.FileExists(SafeIO.Combine(location, depFileName)))
				{
					additionalFiles.Remove(depFileName);
				}
			}

			// ensure these built in browser files are added to man.def list
			if (SafeIO.FileExists(SafeIO.Combine(location, PublishNoticeFileName)))
			{
				additionalFiles[PublishNoticeFileName] = null;
			}
			if (SafeIO.FileExists(SafeIO.Combine(location, ButtonsImageFileName)))
			{
				additionalFiles[ButtonsImageFileName] = null;
			}

			string manHlp = publisherCode + HelpExtension;
			if (SafeIO.FileExists(SafeIO.Combine(location, manHlp)))
			{
				additionalFiles[manHlp] = null;
			}

			string manChm = publisherCode + ChmExtension;
			if (SafeIO.FileExists(SafeIO.Combine(location, manChm)))
			{
				additionalFiles[manChm] = null;
			}

			foreach (String path in SafeIO.GetFiles(location, @"*man.*"))
			{
				string fileName = Path.GetFileName(path);
				string ext = Path.GetExtension(fileName);

				// The base name length is the file name minus the extension including its dot.
				// "man.chm" gives 7 - 4 = 3, and "de_man.hlp" gives 10 - 4 = 6. Only .chm and .hlp
				// files are added.
				if ((fileName.ToUpperInvariant().Contains("MAN") && fileName.Length - ext.Length == 3) || (fileName.ToUpperInvariant().Contains("_MAN") && fileName.Length - ext.Length == 6))
				{
					if (string.Equals(ext, ChmExtension, StringComparison.OrdinalIgnoreCase) || string.Equals(ext, HelpExtension, StringComparison.OrdinalIgnoreCase))
					{
						additionalFiles[fileName] = null;
					}
				}
			}

			foreach (string fileName in additionalFiles.Keys)
			{
				record = new CsvRecord();
				record.Name = ManFileRecordName;
				record.AddField(fileName);
				file.Add(record);
			}

			foreach (CategoryAnnotation annotation in categoryAnnotations)
			{
				file.Add(annotation.ToRecord());
			}

			return file;
		}
		#endregion

		#region GenerateBooksList
		/// <summary>
		/// Generates a Csv file content which represents a booklist.
		/// </summary>
		/// <param name="bookCollection">A collection of <see cref="Book"/> objects to be added to the list.</param>
		/// <param name="filterByFileSystem">if set to <c>true</c> [filter by file system].</param>
		/// <returns>
		/// A Csv file content which represents a booklist.
		/// </returns>
		private Csv GenerateBookList(BookCollection bookCollection, bool filterByFileSystem)
		{
			var bookListFile = this.Provider.UseUnicodeListings ? SafeIO.Combine(this.location, BookListUnicodeFileName) : SafeIO.Combine(this.location, BookListFileName);
			var oldBookListFile = SafeIO.Combine(this.location, BookListFileName);

			// book.lstx is created from book.lst (provider encoding to UTF-8) before ReadBookList
			// reads the resolved name. That way entries from the old list, and their title
			// markers, carry over.
			if (this.Provider.UseUnicodeListings 
				&& !SafeIO.FileExists(bookListFile)
				&& SafeIO.FileExists(oldBookListFile))
			{
				var text = SafeIO.ReadAllText(oldBookListFile, this.Provider.Encoding);
				SafeIO.WriteAllText(bookListFile, text, System.Text.Encoding.UTF8);
			}

			Csv file = new Csv();
			Dictionary<string, BookCollection.BookEntry> bookListing = new Dictionary<string, BookCollection.BookEntry>(StringComparer.OrdinalIgnoreCase);

			if (filterByFileSystem)
			{
				Csv bookListFileContent = ReadBookList(false);

				if (bookListFileContent != null)
				{
					while (bookListFileContent.More)
					{
						// Names with invalid path characters are skipped before Combine. Entries
						// whose book folder is gone are dropped.
						if ((bookListFileContent.Record.Name.IndexOfAny(System.IO.Path.GetInvalidPathChars()) < 0) && SafeIO.DirectoryExists(SafeIO.Combine(location, bookListFileContent.Record.Name)))
						{
							bookListing[bookListFileContent.Record.Name] = new BookCollection.BookEntry(bookListFileContent.Record);
						}
						bookListFileContent.Next();
					}
				}
			}

			foreach (Book book in bookCollection)
			{
				//verify if the book actually exists
				if (SafeIO.DirectoryExists(SafeIO.Combine(location, book.BookCode)))
				{
					BookCollection.BookEntry bookListingEntry = (bookListing.ContainsKey(book.BookCode) ? bookListing[book.BookCode] : null);

					CsvRecord record = null;
					record = new CsvRecord();
					record.Name = book.BookCode;

					string bookTitle = book.BookDescription;
					bool bookIsSecure = bookListingEntry != null && Book.IsSpecialCode(bookListingEntry.Title);

					// The existing listing decides whether the title is special. A "|" is prefixed
					// when the old title was special and the description is not; otherwise a
					// special description loses its first character.
					if (bookIsSecure)
					{
						if (!Book.IsSpecialCode(book.BookDescription))
						{
							bookTitle = bookTitle.Insert(0, "|");
						}
					}
					else if (Book.IsSpecialCode(book.BookDescription))
					{
						bookTitle = bookTitle.Remove(0, 1);
					}

					record.AddField(bookTitle);

					// The category is written even when empty if translations follow, keeping
					// translations in the fourth field.
					if (!string.IsNullOrEmpty(book.BookCategory) || book.BookDescriptionTranslations.Count > 0)
					{
						record.AddField(book.BookCategory);
					}

					if (book.BookDescriptionTranslations.Count > 0)
					{
						record.AddField(string.Empty);


						// Translations are packed as a nested CSV row in one field, with items
						// such as "de=Titel".
						CsvRecord btRecord = new CsvRecord();

						foreach (Translation translation in book.BookDescriptionTranslations)
						{
							string translatedTitle = translation.TranslatedValue;

							// Per language, the old listing's "|" marker wins. Languages missing
							// from the old listing are written as given.
							if (bookListingEntry != null)
							{
								if (bookListingEntry.translations.Contains(translation.LanguageCode))
								{
									if (IsHiddenTitle(bookListingEntry.translations[translation.LanguageCode]))
									{
										if (!IsHiddenTitle(translatedTitle))
										{
											translatedTitle = translatedTitle.Insert(0, "|");
										}
									}
									else if (IsHiddenTitle(translatedTitle))
									{
										translatedTitle = translatedTitle.Remove(0, 1);
									}
								}
							}

							btRecord.AddField(translation.LanguageCode + "=" + translatedTitle);
						}


						record.AddField(btRecord.Content);
					}

					file.Add(record);
				}
			}

			return file;
		}
		#endregion

		#region GeneratePublisherFile
		/// <summary>
		/// Generates a publisher file.
		/// </summary>
		/// <param name="content">The Csv file content for the file to be generated.</param>
		/// <param name="fileName">The name of the file to create.</param>
		/// <param name="logDescription">The description to use in the log.</param>
		/// <param name="encoding">The encoding to use when saving the file.</param>
		/// <returns><c>true</c> if generating file is successful, else <c>false</c></returns>
		private bool GeneratePublisherFile(string content, string fileName, string logDescription, Encoding encoding)
		{
			bool result;
			string path = SafeIO.Combine(this.location, fileName);

			Manager.RetryableStep writeStep = new Manager.RetryableStep(() =>
			{
				FileProvider fileProvider = this.Provider;

				fileProvider.OnPrepareProgress(new LibraryProgressEventArgs(InstallerStrings.Description_Provider_Preparing, location));

				if (this.Library.Manager.ReportingLevel >= ReportingLevel.Verbose)
				{
					System.Diagnostics.Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : Preparing publisher {1} : {2}", System.DateTime.Now, logDescription, path));
				}

				SafeIO.WriteAllText(path, content, encoding);

				return true;
			});
			
			Manager.ErrorHandler errorHandler = new Manager.ErrorHandler((exception) =>
			{
				if (this.Library.Manager.ReportingLevel >= ReportingLevel.Error)
				{
					System.Diagnostics.Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : Preparing publisher {1} error : {2}", System.DateTime.Now, logDescription, exception.Message));
				}

				return this.Provider.OnPrepareProgress(new LibraryProgressEventArgs(exception));
			});

			result = this.Library.Manager.RunWithRetry(writeStep, errorHandler);

			// Returns false once the provider works offline, even if the write succeeded.
			return result && !this.Provider.WorkOffline;
		}
		#endregion

		#region Publisher Update

		/// <summary>
		/// Synchronize new updates from a remote server.
		/// </summary>
		/// <returns>
		/// Returns <see langword="true"/> if successful else <see langword="false"/>.
		/// </returns>
		public bool Sync()
		{
			bool result = this.library.Manager.RunLogged("Synchronizing", new Manager.TaskStep(() => {
				return this.DoSync();
			}));

			this.library.Manager.WriteSyncSummary();

			return result;
		}

		/// <summary>
		/// Sync of books in this publisher at remote server to local folder
		/// </summary>
		/// <param name="configServerDisabled">if set to <c>true</c> the books are not synchronized.</param>
		/// <returns><c>true</c> if the sync was successful, else <c>false</c></returns>
		internal bool SyncContent(bool configServerDisabled)
		{
			bool result = false;

			try
			{
				// The Offline sync type counts as success without contacting the server.
				if (this.Library.SyncType == SyncType.Offline)
				{
					result = true;
				}
				else
				{
					if (!this.IsValidSyncLocation)
					{
						if (this.Library.Manager.ReportingLevel >= ReportingLevel.Error)
						{
							System.Diagnostics.Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : Not Synchronizing invalid publisher location : {1} from {2}", System.DateTime.Now, Location, (this.SyncUri == null ? string.Empty : this.SyncUri.ToString())));
						}
					}
					else
					{
						Uri syncUri;

						result = true;

						if (this.Library.Manager.ReportingLevel >= ReportingLevel.Info)
						{
							System.Diagnostics.Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : Synchronizing publisher : {1} from {2} : librarytype : {3} ; synctype : {4} ; purgeinterval : {5}", System.DateTime.Now, location, (this.SyncUri == null ? string.Empty : this.SyncUri.AbsoluteUri), this.Library.LibraryType.ToString(), this.Library.SyncType.ToString(), this.Library.PurgeIntervalMinutes.ToString(CultureInfo.InvariantCulture)));
						}

						syncUri = this.SyncUri;

						if (syncUri != null && library.SyncType != SyncType.Offline && !this.Provider.WorkOffline)
						{
							if (this.Provider.Cancelled)
								throw new CancelledException();

							string publisherFilePath = SafeIO.Combine(location, DefinitionFileName);

							this.Provider.OnProgress(new LibraryProgressEventArgs(InstallerStrings.Description_Provider_Synchronising, new object[] { publisherFilePath }));

							// This is taken before the download, so a publisher whose man.def
							// arrives for the first time is reported as Added rather than Updated.
							bool isNew = !SafeIO.FileExists(publisherFilePath);
							bool changed = false;
							FileDownloader.DownloadResult downloadResult = FileDownloader.DownloadResult.Failure;
							List<string> files = new List<string>();

							result = this.Library.Manager.RunWithRetry(new Manager.RetryableStep(() =>
							{
								downloadResult = this.CheckPublisherFile(syncUri, DefinitionFileName);
								// This covers only a man.def that already existed; per-file
								// downloads below also set it.
								changed = downloadResult == FileDownloader.DownloadResult.Success && !isNew;

								switch (downloadResult)
								{
									case FileDownloader.DownloadResult.FileNotFound:
										PurgeIfRemoved();
										break;

									case FileDownloader.DownloadResult.Success:
									case FileDownloader.DownloadResult.NotModified:
										PurgeUnlistedBooks();
										// ReadManDef refreshes additionalFiles so the file list
										// below follows the new man.def.
										ReadManDef();

										// Manifest sync refreshes only listed files already
										// present locally; other types fetch every listed file.
										if (library.SyncType == SyncType.Manifest)
										{
											foreach (String existingFile in SafeIO.GetFiles(location))
											{
												if (additionalFiles.ContainsKey(Path.GetFileName(existingFile)))
												{
													files.Add(Path.GetFileName(existingFile));
												}
											}
										}
										else
										{
											files.AddRange(additionalFiles.Keys);
										}
										break;
								}

								return true;
							}), new Manager.ErrorHandler(this.FireException));

							foreach (string fileName in files)
							{
								if (this.Provider.WorkOffline)
									break;

								//if cancelled
								if (this.Provider.Cancelled)
									throw new CancelledException();

								publisherFilePath = SafeIO.Combine(location, fileName);

								this.Provider.OnProgress(new LibraryProgressEventArgs(InstallerStrings.Description_Provider_Synchronising, new object[] { publisherFilePath }));

								// A single & rather than &&, so every file is still attempted
								// after one has failed.
								result = result & this.Library.Manager.RunWithRetry(new Manager.RetryableStep(() =>
								{
									FileDownloader.DownloadResult status = this.CheckPublisherFile(syncUri, fileName);

									if (status != FileDownloader.DownloadResult.Success)
									{
										// A file gone from the server is deleted locally; other
										// failures keep the local copy.
										if (status == FileDownloader.DownloadResult.FileNotFound && SafeIO.FileExists(publisherFilePath))
										{
											if (this.Library.Manager.ReportingLevel >= ReportingLevel.Verbose)
											{
												System.Diagnostics.Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : Deleting publisher file : {1}", System.DateTime.Now, publisherFilePath));
											}

											SafeIO.DeleteFile(publisherFilePath);
										}
									}
									else
									{
										changed = true;
									}

									return true;
								}), new Manager.ErrorHandler(this.FireFileException));
							}

							if (isNew && downloadResult == FileDownloader.DownloadResult.Success)
							{
								this.Library.Manager.AddChange(Manager.ChangeKind.Added, this.publisherCode, this.publisherDescription, string.Empty, string.Empty);
							}
							else if (changed)
							{
								this.Library.Manager.AddChange(Manager.ChangeKind.Updated, this.publisherCode, this.publisherDescription, string.Empty, string.Empty);
							}

							//only surface this if we actually did synchronize and not working offline
							if (!this.Provider.WorkOffline)
							{
								// With this set, FreshCheck does nothing for the rest of this
								// instance's life.
								this.freshChecked = true;
								this.LastSyncedTime = DateTime.UtcNow;

								if (!configServerDisabled)
								{
									foreach (Book book in this.Books)
									{
										if (this.Provider.WorkOffline)
											break;

										//if cancelled
										if (this.Provider.Cancelled)
											throw new CancelledException();

										book.SyncBook();
									}
								}
							}
						}
					}
				}
			}
			catch (Exceptions.CancelledException)
			{
				//we need to ensure publisher details get cached.
				if (result && !this.Provider.WorkOffline)
				{
					this.SaveBookList();
				}

				throw;
			}
			
			//we need to ensure publisher details get cached.
			if (result && !this.Provider.WorkOffline)
			{
				this.SaveBookList();
			}

            return result && !this.Provider.WorkOffline;
		}

		/// <summary>
		/// Expands the publisher.
		/// </summary>
		/// <returns><c>true</c> if successful, else <c>false</c></returns>
		public bool Expand()
		{
			return this.library.Manager.RunLogged("Expanding", new Manager.TaskStep(() => {
				return this.ExpandBooks(this.Provider, this.library.Manager.ReportingLevel);
			}));
		}

		/// <summary>
		/// Expands the books for a publisher.
		/// </summary>
		/// <param name="provider">The provider.</param>
		/// <param name="reportingLevel">The reporting level.</param>
		/// <returns><c>true</c> if successful, else <c>false</c></returns>
		internal bool ExpandBooks(FileProvider provider, ReportingLevel reportingLevel)
		{
			bool result = true;

			if (reportingLevel >= ReportingLevel.Info)
			{
				System.Diagnostics.Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : Expanding publisher : {1}", System.DateTime.Now, location));
			}

			foreach (Book book in this.Books)
			{
				if (provider.WorkOffline)
					break;

				//if cancelled
				if (provider.Cancelled)
					throw new CancelledException();

				result &= book.QueueExpandTask(provider, reportingLevel, true);
			}

			return result && !provider.WorkOffline;
		}
		#endregion

		#region Publisher Compress

		/// <summary>
		/// Compress any books to their distributable formats.
		/// </summary>
		/// <remarks>Compress does not take any filters into account</remarks>
		/// <returns><c>true</c> if successful, else <c>false</c></returns>
		public bool Compress()
		{
			return library.Manager.RunLogged("Compressing", new Manager.TaskStep(() => {
				return this.CompressBooks(this.Provider, this.Library.Manager.ReportingLevel);
			}));
		}

		/// <summary>
		/// Compresses the books.
		/// </summary>
		/// <param name="provider">The provider.</param>
		/// <param name="reportingLevel">The reporting level.</param>
		/// <returns><c>true</c> if successful, else <c>false</c></returns>
		/// <exception cref="CancelledException"></exception>
		internal bool CompressBooks(FileProvider provider, ReportingLevel reportingLevel)
		{
			bool result = true;

			if (reportingLevel >= ReportingLevel.Info)
			{
				System.Diagnostics.Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : Compressing publisher : {1}", System.DateTime.Now, location));
			}

			//iterate over all books in this publisher and compress them
			foreach (Book book in this.Books)
			{
				if (provider.WorkOffline)
					break;

				//if cancelled
				if (provider.Cancelled)
					throw new CancelledException();

				result &= book.QueueCompressTask(provider, reportingLevel);
			}

			return result && !provider.WorkOffline;
		}


		#endregion


		#region DoSync Helpers

		/// <summary>
		/// Purges removed books and, when the publisher no longer exists remotely and may be purged, deletes the publisher folder.
		/// </summary>
		private bool PurgeIfRemoved()
		{
			bool result = true;

			bool entireLocationMissingRemotely = false;

			var file = Zallara.GalsaRen.Content.Utility.GetValidUri(SyncUri, DefinitionFileName);

			// Confirmed with a full Download rather than DownloadIfModified.
			if (file != null && Provider.FileDownload.Download(file) == FileDownloader.DownloadResult.FileNotFound)
			{
				// A publisher that was never synced has no time to measure from. Stamping now
				// makes CanPurge wait a full PurgeIntervalMinutes from this point before the
				// folder can go.
				if (LastSyncedTime == System.DateTime.MinValue)
					LastSyncedTime = System.DateTime.UtcNow;

				entireLocationMissingRemotely = true;
			}

			if (!this.Provider.WorkOffline)
			{
				foreach (Book book in this.Books)
				{
					if (this.Provider.WorkOffline)
					{
						// Going offline before every book was checked cancels deleting the folder.
						entireLocationMissingRemotely = false;
						break;
					}

					//if cancelled
					if (this.Provider.Cancelled)
						throw new CancelledException();

					result &= book.PurgeIfRemoved();
				}

				// The folder is removed only when no book remains after the purge above.
				if (entireLocationMissingRemotely && CanPurge && this.Books.Count == 0)
				{
					this.Provider.OnProgress(new LibraryProgressEventArgs(InstallerStrings.Description_Provider_Purging, location));

					if (this.Library.Manager.ReportingLevel >= ReportingLevel.Verbose)
					{
						System.Diagnostics.Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : Deleting publisher : {1}", System.DateTime.Now, location));
					}

					// A single & rather than &&, so the folder is still removed when a book purge
					// above failed, and that failure is kept in the result.
					result = result & this.Library.Manager.RunWithRetry(new Manager.RetryableStep(this.RemoveDestinationFolder), new Manager.ErrorHandler(this.FirePurgeException));
				}
			}

			return result;
		}

		/// <summary>
		/// Removes local book folders which are no longer part of the publisher once the purge interval has passed.
		/// </summary>
		private void PurgeUnlistedBooks()
		{
			if (library.SyncType == SyncType.Full && SafeIO.DirectoryExists(location) && this.IsValidSyncLocation)
			{
				List<string> lostBooks = new List<string>();

				foreach (string localBookLocation in SafeIO.GetDirectories(location))
				{
					// Only folders holding a book definition count, so other subfolders are never
					// deleted here.
					if (!this.Books.Contains(Path.GetFileName(localBookLocation)) && Book.HasBookDefinition(localBookLocation))
					{
						lostBooks.Add(localBookLocation);
					}
				}

				foreach (string localBook in lostBooks)
				{
					string localBookName = Path.GetFileName(localBook);
					DateTime lastChanged = library.GetBookCodeTime(publisherCode, localBookName);

					// A book first seen unlisted gets the current time, so its deletion waits a
					// full interval.
					if (lastChanged == DateTime.MinValue)
					{
						lastChanged = DateTime.UtcNow;
						library.SetBookSyncedByCode(publisherCode, localBookName, lastChanged);
					}

					// A negative interval disables purging, and 0 deletes on the same run. With
					// 1440, a book is removed no earlier than 24 hours after it was first seen
					// unlisted.
					if (library.PurgeIntervalMinutes >= 0 && lastChanged.AddMinutes(library.PurgeIntervalMinutes) <= System.DateTime.UtcNow)
					{
						if (this.Library.Manager.ReportingLevel >= ReportingLevel.Verbose)
						{
							System.Diagnostics.Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : Book at location {1} not on remote server, removing", System.DateTime.Now, localBook));
						}

						try
						{
							SafeIO.DeleteDirectory(localBook, true);

							this.Library.Manager.AddChange(Manager.ChangeKind.Purged, this.publisherCode, this.publisherDescription, Path.GetFileName(localBook), Path.GetFileName(localBook));
						}
						catch (Exceptions.IOException ioe)
						{
							if (Zallara.GalsaRen.Provider.Tracing.TraceSwitch.TraceError)
							{
								Zallara.GalsaRen.Common.Tracing.TraceCall(TraceLevel.Error, ioe.Message);
							}

							if (this.Library.Manager.ReportingLevel >= ReportingLevel.Error)
							{
								System.Diagnostics.Trace.TraceInformation("{0} : {1}", System.DateTime.Now, ioe.Message);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Determines if a this publisher can be purged based on purge interval & last synced time.
		/// </summary>
		/// <value><c>true</c> if this instance [can purge]; otherwise, <c>false</c>.</value>
		private bool CanPurge
		{
			get
			{
				// A negative interval never purges. Example: last synced at 08:00 with a 90 minute
				// interval gives true from 09:30.
				if (library.PurgeIntervalMinutes >= 0)
				{
					return (this.LastSyncedTime.AddMinutes(library.PurgeIntervalMinutes) <= DateTime.UtcNow);
				}

				return false;
			}
		}

		/// <summary>
		/// Checks a publisher file against the remote server and stores it locally when it was modified.
		/// </summary>
		/// <param name="syncUri">The sync URI.</param>
		/// <param name="fileName">Name of the file.</param>
		/// <returns>
		/// The result of the download.
		/// </returns>
		internal FileDownloader.DownloadResult CheckPublisherFile(Uri syncUri, string fileName)
		{
			FileDownloader.DownloadResult status = FileDownloader.DownloadResult.Failure;

			if (!this.Provider.WorkOffline)
			{
				if (this.Provider.Cancelled)
					throw new CancelledException();

				DateTime backupLastModified;
				try
				{
					// The local write time is the if-modified baseline. MinValue, used when it
					// cannot be read, asks for a full copy.
					backupLastModified = SafeIO.GetLastWriteTime(SafeIO.Combine(location, fileName));
				}
				catch (Exceptions.IOException)
				{
					//if we cant access the local file for some extreme reason (its locked)
					//  - retrieve as per default (null) behaviour
					backupLastModified = DateTime.MinValue;
				}

				if (this.Library.Manager.ReportingLevel >= ReportingLevel.Verbose)
				{
					System.Diagnostics.Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : Checking publisher file : {1}", System.DateTime.Now, SafeIO.Combine(location, fileName)));
				}

				status = this.Provider.FileDownload.DownloadIfModified(Zallara.GalsaRen.Content.Utility.GetValidUri(syncUri, fileName), backupLastModified);

				switch (status)
				{
					case FileDownloader.DownloadResult.Success:
						if (this.Library.Manager.ReportingLevel >= ReportingLevel.Verbose)
						{
							System.Diagnostics.Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : Downloaded publisher file : {1}", System.DateTime.Now, SafeIO.Combine(location, fileName)));
						}

						if (!SafeIO.DirectoryExists(location))
						{
							SafeIO.CreateDirectory(location);
						}

						SafeIO.WriteAllBytes(SafeIO.Combine(location, fileName), this.Provider.FileDownload.Data);

						if (this.Provider.FileDownload.LastModified != DateTime.MinValue)
						{
							// Stamping the local copy with the server's Last-Modified makes the
							// next DownloadIfModified call compare against the server's time
							// rather than the local write time.
							SafeIO.SetLastWriteTime(SafeIO.Combine(location, fileName), this.Provider.FileDownload.LastModified);
						}
						break;

					case FileDownloader.DownloadResult.NotModified:
						if (this.Library.Manager.ReportingLevel >= ReportingLevel.Verbose)
						{
							System.Diagnostics.Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : Publisher file not modified : {1}", System.DateTime.Now, SafeIO.Combine(location, fileName)));
						}
						break;

					case FileDownloader.DownloadResult.FileNotFound:
						if (this.Library.Manager.ReportingLevel >= ReportingLevel.Error)
						{
							System.Diagnostics.Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : Publisher file not found on remote server : {1}", System.DateTime.Now, SafeIO.Combine(location, fileName)));
						}
						break;

					case FileDownloader.DownloadResult.ExceptionOccured:
					case FileDownloader.DownloadResult.Failure:
						if (Zallara.GalsaRen.Provider.Tracing.TraceSwitch.TraceError)
						{
							Zallara.GalsaRen.Common.Tracing.TraceCall(TraceLevel.Error, (this.Provider.FileDownload.Exception == null ? string.Empty : this.Provider.FileDownload.Exception.Message));
						}

						if (this.Library.Manager.ReportingLevel >= ReportingLevel.Error)
						{
							System.Diagnostics.Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : Checking publisher file error : {1}", System.DateTime.Now, (this.Provider.FileDownload.Exception == null ? string.Empty : this.Provider.FileDownload.Exception.Message)));
						}
						break;
				}
			}

			return status;
		}
		#endregion

		#region Internal - Open Publisher File

		internal Stream OpenPublisherFile(string filePath)
		{
			// Refreshes stale publisher files before opening.
			FreshCheck();

			Stream fileStream = null;

			filePath = SafeIO.Combine(location, filePath);

			if (SafeIO.FileExists(filePath))
			{
				// ReadWrite sharing lets the file be opened for writing elsewhere while this
				// stream is open. A missing file gives null.
				fileStream = SafeIO.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			}

			return fileStream;
		}
		#endregion

		#region Private - Fresh Check

		/// <summary>
		/// Refreshes the publisher files from the remote server when the cached copies are out of date.
		/// </summary>
		private void FreshCheck()
		{
			// This does its work at most once per instance. When it is skipped for Browse or
			// Deployed, offline or no SyncUri, the flag stays false and later calls try again.
			if (!freshChecked)
			{
				if (library.ResolvedLibraryType != LibraryType.Browse && library.ResolvedLibraryType != LibraryType.Deployed)
				{
					if (!this.Provider.IsOffline)
					{
						if (this.SyncUri != null)
						{
							bool cacheExpired; //cache age?

							DateTime t;

							t = LastVerifiedTime;
							// Uses the UTC verification time stored by the library, not
							// lastVerified.
							cacheExpired = (t.AddMinutes(library.UpdateIntervalMinutes)) <= DateTime.UtcNow;

							if (cacheExpired || (!SafeIO.FileExists(SafeIO.Combine(location, DefinitionFileName))))
							{
								FileDownloader.DownloadResult status = FetchPublisherFile(DefinitionFileName);

								if (status == FileDownloader.DownloadResult.Success || status == FileDownloader.DownloadResult.NotModified)
								{
									ReadManDef();
								}
							}
							else if (lastVerified.AddMinutes(library.UpdateIntervalMinutes) <= DateTime.Now)
							{
								ReadManDef();
							}

							// Browse-only libraries skip additional files and do not advance
							// LastVerifiedTime.
							if (!library.IsBrowseOnly)
							{
								foreach (string file in additionalFiles.Keys)
								{
									if (cacheExpired || (!SafeIO.FileExists(SafeIO.Combine(location, file))))
									{
										FetchPublisherFile(file);
									}
								}

								LastVerifiedTime = DateTime.UtcNow;
								// Example: verified at 10:00 with a 30 minute interval means
								// IsValid turns false at 10:30.
								cacheExpiry = LastVerifiedTime.AddMinutes(library.UpdateIntervalMinutes);
							}

							freshChecked = true;
						}
					}
				}
			}
		}

		/// <summary>
		/// Downloads a publisher file when it was modified on the remote server.
		/// </summary>
		/// <param name="fileName">Name of the file.</param>
		/// <returns>
		/// The result of the download.
		/// </returns>
		private FileDownloader.DownloadResult FetchPublisherFile(string fileName)
		{
			FileDownloader.DownloadResult status = FileDownloader.DownloadResult.Failure;

			string path = SafeIO.Combine(location, fileName);

			if (library.ResolvedLibraryType != LibraryType.Browse && library.ResolvedLibraryType != LibraryType.Deployed)
			{
				// Nothing is downloaded unless the path is writable, and the result then stays
				// Failure.
				if (WritableCheck.IsFileWritable(path))
				{
					System.Uri syncFile = Zallara.GalsaRen.Content.Utility.GetValidUri(SyncUri, fileName);

					if (syncFile != null)
					{
						DateTime backupLastModified;
						try
						{
							backupLastModified = SafeIO.GetLastWriteTime(path);
						}
						catch (Exceptions.IOException)
						{
							//if we cant access the local file for some extreme reason (its locked) , retrieve as per default (null) behaviour
							backupLastModified = DateTime.MinValue;
						}

						status = library.Provider.FileDownload.DownloadIfModified(syncFile, backupLastModified);

						if (status == FileDownloader.DownloadResult.Success)
						{
							if (!SafeIO.DirectoryExists(location))
							{
								SafeIO.CreateDirectory(location);
							}

							SafeIO.WriteAllBytes(path, library.Provider.FileDownload.Data);

							DateTime lastModified = library.Provider.FileDownload.LastModified;

							if (lastModified != DateTime.MinValue)
							{
								SafeIO.SetLastWriteTime(path, lastModified);
							}
						}
					}
				}
			}

			return status;
		}
		#endregion

		#region Internal - Book List

		/// <summary>
		/// Writes the book list of the books found in the publisher location.
		/// </summary>
		internal void SaveBookList()
		{
			this.WriteBooksFile(Publisher.GetAllBooksInLocation(location, this.publisherCode, this.Provider), true);
		}

		/// <summary>
		/// Returns the book list of this publisher as a Csv object.
		/// </summary>
		/// <param name="checkIfMoreRecentOnServer">if set to <c>true</c> [check if more recent on server].</param>
		/// <returns>The book list, or <c>null</c> if it could not be read.</returns>
		internal Csv ReadBookList(bool checkIfMoreRecentOnServer)
		{
			string content = null;

			try
			{
				byte[] bytes = null;
				string bookListFilePath = SafeIO.Combine(location, this.ResolvedBookListFileName);

				if (checkIfMoreRecentOnServer)
				{
					this.FetchBookList(out bytes);
				}

				// Without fresh bytes, the local file is read in the same encoding it was written
				// with. An IO error returns null.
				if (bytes == null)
				{
					content = SafeIO.ReadAllText(bookListFilePath, this.Provider.UseUnicodeListings ? System.Text.Encoding.UTF8 : this.Provider.Encoding);
				}
				else
				{
					content = this.Provider.UseUnicodeListings ? System.Text.Encoding.UTF8.GetString(bytes) : this.Provider.Encoding.GetString(bytes);
				}
			}
			catch (Exceptions.IOException ioe)
			{
				if (Zallara.GalsaRen.Provider.Tracing.TraceSwitch.TraceError)
				{
					Zallara.GalsaRen.Common.Tracing.TraceCall(TraceLevel.Error, ioe.Message);
				}
			}

			return content == null ? null : new Csv(content, true);
		}
		#endregion

		#region Private - Fetch Book List

		/// <summary>
		/// Retrieves the book list if it has been modified remotely.
		/// </summary>
		/// <param name="bookList">The book list.</param>
		/// <returns>
		/// The result of the download.
		/// </returns>
		private FileDownloader.DownloadResult FetchBookList(out byte[] bookList)
		{
			// The default is NotModified, so a call that checks nothing reports the list as
			// unchanged.
			FileDownloader.DownloadResult status = FileDownloader.DownloadResult.NotModified;
			bookList = null;

			try
			{
				// This is a one-shot per instance, but it is only set outside a sync, so calls
				// during a sync always check the server.
				if (!bookListFetched)
				{
					System.Uri file = Zallara.GalsaRen.Content.Utility.GetValidUri(SyncUri, ResolvedBookListFileName);

					if (file != null)
					{

						string booksFilePath = SafeIO.Combine(location, ResolvedBookListFileName);

						bool checkIfMoreRecentOnServer = (library.Manager != null && library.Manager.Syncing);

						// A download is checked when syncing a Full library, when an Online
						// library has no local list, or when the verification interval has run out
						// outside Browse and Deployed.
						bool checkIfLatestFileAtServer =
							(checkIfMoreRecentOnServer && library.SyncType == SyncType.Full)
							||
							(!checkIfMoreRecentOnServer && library.ResolvedLibraryType == LibraryType.Online && !SafeIO.FileExists(booksFilePath))
							||
							(!checkIfMoreRecentOnServer && library.ResolvedLibraryType != LibraryType.Browse && library.ResolvedLibraryType != LibraryType.Deployed
							&& !this.Provider.IsOffline && this.LastVerifiedTime.AddMinutes(library.UpdateIntervalMinutes) <= DateTime.UtcNow);


						if (checkIfLatestFileAtServer)
						{

							DateTime backupLastModified = DateTime.MinValue;

							// While syncing, the baseline stays MinValue, so a full copy is always
							// requested. The bytes go to the caller and are not written to disk.
							if (!checkIfMoreRecentOnServer)
							{
								try
								{
									backupLastModified = SafeIO.GetLastWriteTime(booksFilePath);
								}
								catch (Exceptions.IOException)
								{
									//if we cant access the local file for some extreme reason (its locked) , retrieve as per default (null) behaviour
									backupLastModified = DateTime.MinValue;
								}
							}

							status = this.Provider.FileDownload.DownloadIfModified(file, backupLastModified);

							if (status == FileDownloader.DownloadResult.Success)
							{
								bookList = this.Provider.FileDownload.Data;
							}

							if (!checkIfMoreRecentOnServer)
							{
								//If remote server file is modified and we're not syncing, write it to disk.
								if (status == FileDownloader.DownloadResult.Success)
								{
									if (!SafeIO.DirectoryExists(location))
									{
										SafeIO.CreateDirectory(location);
									}

									SafeIO.WriteAllBytes(booksFilePath, bookList);

									DateTime lastModified = this.Provider.FileDownload.LastModified;

									if (lastModified != DateTime.MinValue)
									{
										SafeIO.SetLastWriteTime(booksFilePath, lastModified);
									}
								}
								else if (status == FileDownloader.DownloadResult.FileNotFound)
								{
									//locations change over time
									if (SafeIO.FileExists(booksFilePath))
									{
										SafeIO.DeleteFile(booksFilePath);
									}
								}

								bookListFetched = true;
							}
						}
					}
				}
			}
			catch (CancelledException)
			{
			}

			return status;
		}
		#endregion

		#region Private - GenerateManDef

		/// <summary>
		/// Reads the man.def file into memory.
		/// </summary>
		private void ReadManDef()
		{
			additionalFiles.Clear();
			categoryAnnotations.Clear();
			publisherDescriptionTranslations.Clear();
			// A new dictionary, not Clear: a non-null value also marks category translations as
			// loaded, so BookCategoryTranslations does not reread the file afterwards.
			bookCategoryTranslations = new Dictionary<string, TranslationCollection>(StringComparer.OrdinalIgnoreCase);
			
			// The defaults are reapplied before the file is parsed. TITLE records below only add
			// languages not already present, so a language in the defaults keeps its default text
			// over man.def's.
			if (this.defaultPublisherDescriptionTranslations != null)
			{
				publisherDescriptionTranslations = new TranslationCollection(this.defaultPublisherDescriptionTranslations);
			}

            try
            {
                string manFilePath = SafeIO.Combine(location, DefinitionFileName);

                byte[] manFileContent = SafeIO.ReadAllBytes(manFilePath);

				// DetermineCodePage must run before decoding, because the encoding used below
				// comes from it. The code page it sets is kept in codePage. PrepareContent writes
				// man.def in that same code page, so the file is read back the way it was written.
				this.DetermineCodePage(manFileContent);

				var encoding = this.codePage == null ? this.Provider.Encoding : this.codePage;

				Csv file = new Csv(encoding.GetString(manFileContent), true);

				// The first record carries only the publisher description in its name.
				if (file.More)
				{
					publisherDescription = file.Record.Name;
					publisherDescriptionTranslations.DefaultTranslatedValue = publisherDescription;
					file.Next();

					while (file.More)
					{
						string recordName = file.Record.UpperName;

						string languageCode = string.Empty;
						string code = string.Empty;
						string text = string.Empty;

						switch (recordName)
						{
							case TitleRecordName:
								languageCode = file.Record[0];
								text = file.Record[1];

								if (!publisherDescriptionTranslations.Contains(languageCode) && !string.IsNullOrEmpty(text) && languageCode != null)
								{
									publisherDescriptionTranslations[languageCode] = text.Trim();
								}
								break;

							case CategoryDescriptionRecordName:
								languageCode = file.Record[0];
								code = file.Record[1];
								text = file.Record[2];
								
								if (!string.IsNullOrEmpty(text))
								{
									AddBookCategoryTranslation(code, languageCode, text); 
								}
								break;

							case ManFileRecordName:
								// Only the file name is kept; a repeated name in any case stays
								// one entry.
								additionalFiles[file.Record[0]] = null;
								break;

							default:
								if (CategoryAnnotation.IsAnnotationRecord(file))
								{
									CategoryAnnotation annotation = new CategoryAnnotation();

									annotation.ReadRecord(file);

									AddCategoryAnnotation(annotation);
								}

								break;
						}

						file.Next();
					}
				}
			}
			catch (Exceptions.IOException ioe)
			{
				if (Zallara.GalsaRen.Provider.Tracing.TraceSwitch.TraceError)
				{
					Zallara.GalsaRen.Common.Tracing.TraceCall(TraceLevel.Error, ioe.Message);
				}
			}
		}

		/// <summary>
		/// Determines the code page for the manifest file.
		/// </summary>
		/// <param name="manFileContent">Content of the man file.</param>
		private void DetermineCodePage(byte[] manFileContent)
		{
			if (manFileContent != null && manFileContent.Length > 0)
			{
				// The code page is not known yet, so the bytes are decoded as ASCII only to find
				// the CODEPAGE line. This relies on that line being stored as single-byte ASCII
				// characters.
				string content = Encoding.ASCII.GetString(manFileContent);

				if (content.IndexOf(CodePageRecordName, StringComparison.OrdinalIgnoreCase) >= 0)
				{
					string[] lines = content.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
					string[] fields;

					foreach (string line in lines)
					{
						// This is a plain comma split with no quote handling, so the line must
						// read like "CODEPAGE,65001", with no spaces around the record name. The
						// first usable number wins. Numbers that are unknown or unsupported are
						// skipped, and the next CODEPAGE line is tried. codePage is never reset to
						// null here, so a value found earlier stays when the file no longer names
						// one.
						fields = line.Split(new char[] { ',' });

						if (fields.Length >= 2 && string.Equals(fields[0], CodePageRecordName, StringComparison.OrdinalIgnoreCase))
						{
							int value = 0;

							if (int.TryParse(fields[1], out value))
							{
								Encoding result;

								try
								{
									result = Encoding.GetEncoding(value);

									// if we got an encoding then exit the loop.
									if (result != null)
									{
										this.codePage = result;
										break;
									}
								}
								catch (ArgumentException)
								{
									// we got an invalid codepage so let's move on.
								}
								catch (NotSupportedException)
								{
									// the platform does not support this codepage, so let's move on.
								}
							}
						}
					}
				}
			}
		}
		#endregion


		private void AddBookCategoryTranslation(string code, string translationLanguage, string text)
		{
			TranslationCollection translations;

			// Category codes match ignoring case, and the first text for a language wins.
			if (!bookCategoryTranslations.TryGetValue(code, out translations))
			{
				translations = new TranslationCollection(code);
				bookCategoryTranslations.Add(code, translations);
			}

			if (!translations.Contains(translationLanguage))
			{
				translations.Add(translationLanguage, text);
			}
		}

		private void AddCategoryAnnotation(CategoryAnnotation annotation)
		{
			categoryAnnotations.Add(annotation);
		}

		#region Private - Book List Helpers

		/// <summary>
		/// Writes the book list file for the given books, or deletes it when the list is empty.
		/// </summary>
		/// <param name="bookCollection">The books to list.</param>
		/// <param name="filterByFileSystem">if set to <c>true</c> [filter by file system].</param>
		private void WriteBooksFile(BookCollection bookCollection, bool filterByFileSystem)
		{
			var file = GenerateBookList(bookCollection, filterByFileSystem);

			try
			{
				// An empty list deletes the file instead of writing an empty one.
				if (!string.IsNullOrEmpty(file.Content))
				{
					SafeIO.WriteAllText(SafeIO.Combine(location, this.ResolvedBookListFileName), file.Content, this.Provider.UseUnicodeListings ? System.Text.Encoding.UTF8 : this.Provider.Encoding);
				}
				else
				{
					//empty publisher
					SafeIO.DeleteFile(SafeIO.Combine(location, this.ResolvedBookListFileName));
				}
			}
			catch (Exceptions.IOException ioe)
			{
				if (Zallara.GalsaRen.Provider.Tracing.TraceSwitch.TraceError)
				{
					Zallara.GalsaRen.Common.Tracing.TraceCall(TraceLevel.Error, ioe.Message);
				}
			}
		}
		#endregion

		/// <summary>
		/// Gets all books within a location.
		/// </summary>
		/// <param name="location">The location to get the books from.</param>
		/// <param name="publisherCode">The publisher code for the books.</param>
		/// <param name="provider">The provider.</param>
		/// <returns>All the books from a location.</returns>
		private static BookCollection GetAllBooksInLocation(string location, string publisherCode, FileProvider provider)
		{
			// A throwaway Browse library with Offline sync, so its publisher and BookCollection
			// read local files only.
			Library library = new Library(SafeIO.GetDirectoryName(location), new Manager(provider, null));
			library.LibraryType = LibraryType.Browse;
			library.SyncType = SyncType.Offline;

			Publisher browsingPublisher = new Publisher(library, publisherCode, null);

			return new BookCollection(browsingPublisher, true);
		}

		/// <summary>
		/// Returns the filename of the book list file.
		/// </summary>
		/// <value>The name of the book list file.</value>
		internal string ResolvedBookListFileName
		{
			get
			{
				// Every read and write of the book list must use this name so the encoding choice
				// stays consistent.
				return this.Provider.UseUnicodeListings ? Publisher.BookListUnicodeFileName : Publisher.BookListFileName;
			}
		}

		/// <summary>
		/// Determines whether a book title is hidden.
		/// </summary>
		/// <param name="title">The title.</param>
		/// <returns>
		/// <c>true</c> if the title is hidden; otherwise, <c>false</c>.
		/// </returns>
		internal static bool IsHiddenTitle(string title)
		{
			// "|" marks a hidden title.
			return title.StartsWith("|", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Does the sync.
		/// </summary>
		/// <returns><c>true</c> if successful, else <c>false</c></returns>
		private bool DoSync()
		{
			bool result = this.SyncContent(false);

			if (result)
			{
				// The publisher listing is rewritten only after a successful sync.
				this.library.WritePublisherListing();
			}

			return result;
		}

		/// <summary>
		/// Fires the exception.
		/// </summary>
		/// <param name="exception">The exception.</param>
		/// <returns><c>true</c> if successful, else <c>false</c>.</returns>
		private bool FireException(Exception exception)
		{
			if (this.Library.Manager.ReportingLevel >= ReportingLevel.Error)
			{
				System.Diagnostics.Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : {1}", System.DateTime.Now, exception.Message));
			}

			return this.Provider.OnProgress(new LibraryProgressEventArgs(exception));
		}

		/// <summary>
		/// Fires the exception raised while synchronizing a publisher file.
		/// </summary>
		/// <param name="exception">The exception.</param>
		/// <returns><c>true</c> if successful, else <c>false</c>.</returns>
		private bool FireFileException(System.Exception exception)
		{
			if (this.Library.Manager.ReportingLevel >= ReportingLevel.Error)
			{
				System.Diagnostics.Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : {1}", System.DateTime.Now, exception.Message));
			}

			return this.Provider.OnProgress(new LibraryProgressEventArgs(exception));
		}

		/// <summary>Removes the content and directory of this publisher.</summary>
		/// <returns>true if successful.</returns>
		private bool RemoveDestinationFolder()
		{
			if (SafeIO.DirectoryExists(this.location))
			{
				SafeIO.DeleteDirectory(this.location, true);
			}

			this.library.ClearPublisherVerified(this);
			this.library.Publishers.RemovePublisher(this.PublisherCode);

			return true;
		}


		/// <summary>
		/// Fires the exception raised while purging the publisher.
		/// </summary>
		/// <param name="exception">The exception.</param>
		/// <returns><c>true</c> if successful, else <c>false</c>.</returns>
		private bool FirePurgeException(Exception exception)
		{
			if (this.Library.Manager.ReportingLevel >= ReportingLevel.Error)
			{
				System.Diagnostics.Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : {1}", System.DateTime.Now, exception.Message));
			}

			return this.Provider.OnProgress(new LibraryProgressEventArgs(exception));
		}

		/// <summary>
		/// Clears the books and catalog held in memory
		/// </summary>
		internal void ResetCache()
		{
			books = null;
			pubCatalog = null;
		}

		/// <summary>
		/// Clears the catalog held in memory.
		/// </summary>
		internal void ResetCatalog()
		{
			pubCatalog = null;
		}

		/// <summary>
		/// Implementation for IPersistPublisher
		/// The Library this Publisher is part of.
		/// </summary>
		IPersistLibrary IPersistPublisher.Library
		{
			get
			{
				return this.Library;
			}
		}

		/// <summary>
		/// Implementation for IPersistPublisher
		/// getting access to publisher description translations.
		/// </summary>
		IDictionary<string, string> IPersistPublisher.PublisherDescriptionTranslations
		{
			get
			{
				Dictionary<string, string> translations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

				CollectionsHelper.ForEach<ITranslation>(this.PublisherDescriptionTranslations, delegate(ITranslation translation)
				{
					// Add throws ArgumentException if two translations share a language code,
					// ignoring case.
					translations.Add(translation.LanguageCode, translation.TranslatedValue);
				});

				return translations;
			}
		}

		/// <summary>
		/// Implementation for IPersistPublisher
		/// The location of the publisher in the file system.
		/// </summary>
		public string Location
		{
			get
			{
				return location;
			}
		}

		/// <summary>
		/// Implementation for IPersistPublisher
		/// Gets  PublisherCode.
		/// </summary>
		public string PublisherCode
		{
			get
			{
				return publisherCode;
			}
		}

		/// <summary>
		/// Implementation for IPersistPublisher
		/// Gets  PublisherDescription.
		/// </summary>
		public string PublisherDescription
		{
			get
			{
				return publisherDescription;
			}
		}

		/// <summary>
		/// Implementation for IPersistPublisher
		/// Gets the collection of Books for this Publisher.
		/// </summary>
		IPersistBookCollection IPersistPublisher.Books
		{
			get
			{
				return this.Books;
			}
		}

		/// <summary>
		/// Implementation for IPersistPublisher
		/// Gets the Catalog for this Publisher.
		/// </summary>
		IPersistCatalog IPersistPublisher.Catalog
		{
			get
			{
				return this.Catalog;
			}
		}

		internal static bool HasDefinitionFile(string location)
		{
			// A man.def file is what marks a folder as a publisher.
			return SafeIO.FileExists(SafeIO.Combine(location, DefinitionFileName));
		}
	}
	#endregion Public Class  -  publisher
}
