/*
 * Manages one stored book folder: it reads its definition file for the title, translations,
 * category and code page, and syncs its files from the publisher's remote location. Syncing checks
 * each file's stored header timestamp and length against the book's catalog. It also converts the
 * book between separate files and a single container file. Content reads go through a cached
 * FileSystemBook whose key is built from the book location and the provider encoding, so every
 * rewrite of the catalog is followed by ClearCatalogCache. On synced libraries, reads first call
 * ValidateRead, which refreshes the catalog once the update interval has passed. The public Sync,
 * Expand, Compress and Prepare operations run a step through the manager's RunLogged, and per-file
 * work runs through RunWithRetry with a matching error handler.
 */
using System;

using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Globalization;
using System.Diagnostics;

using Zallara.GalsaRen.Content;
using Zallara.GalsaRen.Dom;
using Zallara.GalsaRen.Exceptions;
using Zallara.GalsaRen.Common;
using Zallara.GalsaRen.Common.Collections;

using CacheEntryFactory = global::FileAccessChecks.CacheEntryFactory;
using DownloadResult = global::FileAccessChecks.FileDownloader.DownloadResult;
using FileCache = global::FileAccessChecks.FileCache;
using PersistCache = global::FileAccessChecks.PersistCache;
using WritableCheck = global::FileAccessChecks.WritableCheck;
using FileIndex = global::Archive.FileIndex;
using FileSystemBook = global::Book.FileSystemBook;
using BookHeader = global::Blocks.BookHeader;
using InstallerStrings = global::Localization.InstallerStrings;

namespace Zallara.GalsaRen.Provider.Persist
{
	/// <summary>
	/// Provides access to stored Book details.  
	/// </summary>
	public sealed class Book : IPersistBook
	{
		// book info elements
		private const string KeyPublisher = "PUB";
		/// <summary>
		/// KeyCategories and KeyTitles are matched against the upper-cased record name in
		/// LoadTranslations. KeyCodePage is matched case-insensitively in FindCodePage, and
		/// KeyPublisher against the first field of a category record.
		/// </summary>
		private const string KeyCategories = "CAT";
		private const string KeyTitles = "TITLE";
		private const string KeyCodePage = "CODEPAGE";

		/// <summary>
		/// CR and LF are separate split characters; together with RemoveEmptyEntries a CRLF pair
		/// yields no empty line between records.
		/// </summary>
		private static char[] NEWLINE = new char[] { '\r', '\n' };

		/// <summary>
		/// The name of the single file book.
		/// </summary>
		internal const string SingleFileName = "book.sfb";
		/// <summary>
		/// The filename containing the properties of a book (title, translations, etc.)
		/// </summary>
		internal const string DefinitionFileName = "book.def";
		/// <summary>
		/// The filename containing the catalog of a book (the index of its files).
		/// </summary>
		internal const string CatalogFileName = "book.cat";
		/// <summary>
		/// The filename containing the file details of all files within a book.
		/// </summary>
		internal const string BookIndexFileName = "book.bbi";

		private string m_bookCode;
		private string m_bookDescription;
		/// <summary>
		/// Backslash-separated category path with trailing backslashes already trimmed;
		/// CategoryCodes splits it into parts.
		/// </summary>
		private string m_bookCategory;
		private string m_publisherCode;
		private string m_publisherDescription;

		/// <summary>
		/// Folder of this book: the publisher location combined with the book code, or the path
		/// given to the second constructor.
		/// </summary>
		private string m_location;
		private Publisher m_publisher;
		private Zallara.GalsaRen.Dom.TranslationCollection m_bookDescriptionTranslations;
		/// <summary>
		/// Null until first needed when the book was created from a publisher; the Provider getter
		/// then fills it from the publisher.
		/// </summary>
		private Zallara.GalsaRen.Provider.FileProvider m_provider;

		/// <summary>
		/// Set once ValidateRead has refreshed the catalog, after which ValidateRead does nothing
		/// more for the life of this instance.
		/// </summary>
		private bool m_NoLongerSync = false;
		/// <summary>
		/// Dependency cache rebuilt by Reset; IsValid asks it to validate the book directory.
		/// </summary>
		private FileCache m_fileCache;
		/// <summary>
		/// UTC moment after which IsValid reports false; DateTime.MaxValue means it does not expire
		/// by time.
		/// </summary>
		private DateTime m_CacheExpiry;

		/// <summary>
		/// Full paths of files this book depends on, or null when Reset was told there are none.
		/// </summary>
		private List<string> m_DependencyFiles;

		/// <summary>
		/// Null with m_encodingFound true means a lookup already ran and found no code page, so the
		/// getter falls back to the provider encoding without reading the file again.
		/// </summary>
		private Encoding m_messageEncoding;
		private bool m_encodingFound;
		/// <summary>
		/// Local time (DateTime.Now), unlike the UTC times used elsewhere; MinValue makes the first
		/// ValidateRead also re-check the definition file.
		/// </summary>
		private DateTime m_LastComputed = DateTime.MinValue;

		/// <summary>
		/// When a book-list entry is supplied, the title, translations and category come from it
		/// and the definition file is not read. Otherwise they are loaded from the definition file
		/// on disk.
		/// </summary>
		internal Book(Publisher publisher, string bookCode, BookCollection.BookEntry bookInfo)
		{
			m_publisher = publisher;
			m_publisherCode = publisher.PublisherCode;
			m_publisherDescription = publisher.PublisherDescription;
			m_bookCode = bookCode;
			m_location = SafeIO.Combine(publisher.Location, bookCode);

			if (bookInfo != null)
			{
				m_bookDescription = bookInfo.Title;
				m_bookDescriptionTranslations = bookInfo.translations;
				m_bookCategory = bookInfo.Category;
				// Entry data already describes the book, so no dependency files are registered.
				Reset(false);
			}
			else
			{
				// The translation collection must exist before LoadTranslations writes into it.
				m_bookDescription = string.Empty;
				m_bookDescriptionTranslations = new TranslationCollection(m_bookDescription);
				// Runs before LoadTranslations so that on a synced library a stale or missing
				// definition file is downloaded before being parsed.
				AddDependency(DefinitionFileName);
				// Records that the definition file was just checked, so ValidateRead skips
				// re-checking it until the update interval passes.
				m_LastComputed = DateTime.Now;
				LoadTranslations();
				Reset(true);
			}
		}

		/// <summary>
		/// Creates a book without a publisher, so Library is null, LibraryType is None and SyncUri
		/// is null; the sync and download paths then have nothing to reach, and the descriptions
		/// default to the codes.
		/// </summary>
		internal Book(string publisherCode, string bookCode, string location, FileProvider provider)
		{
			m_provider = provider;
			m_location = location;
			m_bookCode = bookCode;
			m_bookDescription = bookCode;
			m_publisherCode = publisherCode;
			m_publisherDescription = publisherCode;
			m_bookDescriptionTranslations = new TranslationCollection(m_bookCode);
			LoadTranslations();

			Reset(true);
		}

		internal bool IsValid
		{
			get
			{
				// Both conditions must hold: the expiry lies in the future and the file cache
				// still validates the book directory.
				return m_CacheExpiry > DateTime.UtcNow && m_fileCache.ValidateDirectory(string.Empty);
			}
		}

		internal DateTime CacheExpiry
		{
			get { return m_CacheExpiry; }
		}

		/// <summary>
		/// Rebuilds the dependency list and file cache, and computes the expiry. The expiry is
		/// MaxValue unless the library is synced (not None or CD), no sync is running, and the last
		/// verification plus the update interval is still ahead. Example: verified 10:00 UTC,
		/// interval 30 minutes, now 10:10 gives an expiry of 10:30; at 10:40 the test fails and the
		/// expiry stays MaxValue.
		/// </summary>
		private void Reset(bool hasDependencies)
		{
			m_DependencyFiles = null;
			if (hasDependencies)
			{
				// Only the definition file is registered, by full path.
				m_DependencyFiles = new List<string>(new[] { SafeIO.Combine(m_location, DefinitionFileName) });
			}
			// The file cache receives a null array when there are no dependencies.
			m_fileCache = new FileCache(null, m_DependencyFiles == null ? null : m_DependencyFiles.ToArray());
			m_CacheExpiry = DateTime.MaxValue;
			if (Library != null && Library.ResolvedLibraryType != LibraryType.None
				 && Library.ResolvedLibraryType != LibraryType.CD)
			{
				if (Library.Manager == null || !Library.Manager.Syncing)
				{
					if (LastVerifiedTime.AddMinutes(Library.UpdateIntervalMinutes)> DateTime.UtcNow)
						m_CacheExpiry = LastVerifiedTime.AddMinutes(Library.UpdateIntervalMinutes);
				}
			}
		}

		internal IEnumerable<string> DependencyFiles
		{
			// Never returns null; a new empty list is returned each time there are no
			// dependencies.
			get { return m_DependencyFiles ?? new List<string>(); }
		}

		/// <summary>
		/// Returns the collection of translations for book title.
		/// </summary>
		public Zallara.GalsaRen.Dom.TranslationCollection BookDescriptionTranslations
		{
			get
			{
				return m_bookDescriptionTranslations;
			}
		}

		/// <summary>
		/// Verification times are kept by the library per book; without a library the getter
		/// reports MinValue and the setter does nothing.
		/// </summary>
		internal DateTime LastVerifiedTime
		{
			get
			{
				if (Library != null)
					return Library.GetBookVerified(this);
				else
					return DateTime.MinValue;
			}
			set
			{
				if (Library != null)
					Library.SetBookVerified(this, value);
			}
		}

		/// <summary>
		/// Last successful sync time as stored by the library; it drives CanPurge. Without a
		/// library it reads as MinValue and writes are dropped.
		/// </summary>
		internal DateTime LastSyncedTime
		{
			get 
			{
				if (Library != null)
					return Library.GetBookStoredTime(this);
				else
					return DateTime.MinValue;
			}
			set 
			{
				if (Library != null)
					Library.SetBookSynced(this, value);
			}
		}

		internal Zallara.GalsaRen.Provider.Persist.Publisher Publisher
		{
			get { return m_publisher; }
		}

		internal Zallara.GalsaRen.Provider.FileProvider Provider
		{
			get
			{
				// Lazily taken from the publisher; books built with the second constructor already
				// have it set.
				if (m_provider == null)
					m_provider = m_publisher.Provider;
				return m_provider;
			}
		}

		internal Uri SyncUri
		{
			get
			{
				// Appends the book code plus a trailing slash to the publisher's sync URI; null
				// when there is no publisher.
				if (m_publisher != null)
					return Utility.GetValidUri(m_publisher.SyncUri, m_bookCode + "/");
				else
					return null;
			}
		}

		internal string BookCategory
		{
			get
			{
				return m_bookCategory;
			}
		}

		internal Encoding Encoding
		{
			get
			{
				// The code page is looked up only once: the setter marks it found even when the
				// lookup yielded null.
				if (m_messageEncoding == null && !m_encodingFound)
				{
					LookUpMessageCodepage();
				}
				// Books with no CODEPAGE record use the provider encoding.
				return m_messageEncoding ?? Provider.Encoding;
			}
			set
			{
				m_messageEncoding = value;
				m_encodingFound = true;
			}
		}

		private Library Library
		{
			get
			{
				if (m_publisher != null)
					return m_publisher.Library;
				else
					return null;
			}
		}

		/// <summary>
		/// True only when the library has a non-negative purge interval and that many minutes have
		/// passed since the last sync. Example: interval 1440 and last sync 25 hours ago gives
		/// true; a negative interval disables purging.
		/// </summary>
		private bool CanPurge
		{
			get
			{
				if (Library != null && Library.PurgeIntervalMinutes >= 0)
				{
					return (LastSyncedTime.AddMinutes(Library.PurgeIntervalMinutes) <= DateTime.UtcNow);
				}
				return false;
			}
		}

		private SyncType SyncType
		{
			get
			{
				// Without a library the book behaves as not synced.
				if (Library == null)
					return SyncType.None;
				return Library.SyncType;
			}
		}

		private LibraryType LibraryType
		{
			get
			{
				if (Library == null)
					return LibraryType.None;
				return Library.ResolvedLibraryType;
			}
		}

		/// <summary>
		/// Updates the local Book by downloading updated and new files from the remote location.
		/// </summary>
		/// <returns>True if book is successfully synchronized, false otherwise.</returns>
		public bool Sync()
		{
			// Runs SyncStep under the manager's logging, then writes the sync summary whatever the
			// outcome.
			bool returnStatus = m_publisher.Library.Manager.RunLogged("Synchronizing", new Manager.TaskStep(SyncStep));
			m_publisher.Library.Manager.WriteSyncSummary();
			return returnStatus;
		}

		/// <summary>
		/// Returns the status of the synchronization
		/// </summary>
		/// <returns>True if succeeded or false if failed</returns>
		internal bool SyncBook()
		{
			bool success = false;

			if (Library.SyncType == SyncType.None)
				success = true;
			else if (!Library.IsValidSyncLocation)
			{
				success = false;
				if (Library.Manager.ReportingLevel >= ReportingLevel.Summary)
					Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture,
						"{0} : Not Synchronizing invalid library : {1} from {2}",
						DateTime.Now, Library.ResolvedLocation, Library.SyncLocation));
			}
			else
			{
				success = true;
				if (m_publisher.Library.Manager.ReportingLevel >= ReportingLevel.Verbose)
					Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture,
						"{0} : Synchronizing book : {1} from {2} ; librarytype : {3} ; synctype : {4} ; purgeinterval : {5}",
						DateTime.Now, m_location,
						SyncUri == null ? string.Empty : SyncUri.AbsoluteUri,
						Library.LibraryType.ToString(), Library.SyncType.ToString(),
						Library.PurgeIntervalMinutes.ToString(CultureInfo.InvariantCulture)));

				// Read once so the same URI is used for the null check and every download below.
				Uri syncUri = SyncUri;
				if (syncUri != null && SyncType != SyncType.None && !Provider.WorkOffline)
				{
					string bookFile = SafeIO.Combine(m_location, DefinitionFileName);
					Provider.OnProgress(new LibraryProgressEventArgs(
						InstallerStrings.Description_Provider_Synchronising, bookFile));
					// Measured before the download, because a successful download creates the
					// file.
					bool bookAdded = !SafeIO.FileExists(bookFile);

					// alwaysCheck is false, so the local write time is sent and an unchanged
					// definition file can come back as NotModified.
					DownloadResult result = DownloadBookFile(syncUri, DefinitionFileName, false,
						new LibraryProgressEventHandler(OnCheckProgress)
						);

					// Collects whether any file progress arrived without an exception while
					// SyncBookFiles runs; that decides whether an Updated change is recorded.
					ProgressRelay progressRelay = new ProgressRelay();
					progressRelay.book = this;

					switch (result)
					{
						case DownloadResult.FileNotFound:
							success &= PurgeIfRemoved();
							break;
						case DownloadResult.Success:
						case DownloadResult.NotModified:
							success &= ProcessUnknownFiles();

							progressRelay.changed = false;
							// Every catalog file is checked for VersionCheckAll and CheckAll;
							// otherwise only files already on disk are compared.
							if (SyncBookFiles(syncUri
								, SyncType == SyncType.VersionCheckAll || SyncType == SyncType.CheckAll
								, Zallara.GalsaRen.Common.Translator.TranslateProperty("Description_Provider_Synchronising",
									InstallerStrings.Description_Provider_Synchronising)
								, new LibraryProgressEventHandler(
									progressRelay.ForwardProgress)
								))
							{
								// Set only on full success, so CanPurge measures its interval from
								// the last successful sync.
								LastSyncedTime = DateTime.UtcNow;
							}
							else
							{
								success = false;
							}
		
							// Added is reported only when the definition file did not exist before
							// and was freshly downloaded; otherwise any file progress without an
							// error counts as an update.
							if (bookAdded && result == DownloadResult.Success)
							{
								m_publisher.Library.Manager.AddChange(Manager.ChangeKind.Added,
									m_publisher.PublisherCode, m_publisher.PublisherDescription,
									m_bookCode, m_bookDescription);
							}
							else if (progressRelay.changed)
							{
								m_publisher.Library.Manager.AddChange(Manager.ChangeKind.Updated,
									m_publisher.PublisherCode, m_publisher.PublisherDescription,
									m_bookCode, m_bookDescription);
							}
							break;
						// Other download results leave success as it was.
						default:
							break;
					}
				}
			}
			return success && !Provider.WorkOffline;
		}

		/// <summary>
		/// Deletes local files that the old catalog listed but the newly downloaded catalog no
		/// longer lists. The old list comes from the cached book, captured before the catalog
		/// download replaces the file. If the old catalog cannot be read, an empty index is used
		/// and nothing is deleted. The cache is cleared afterwards unless the catalog was
		/// NotModified.
		/// </summary>
		private bool ProcessUnknownFiles()
		{
			bool success = true;
			bool clearCache = true;

			FileSystemBook dict;
			FileIndex fileObjects;

			try
			{
				// GetBookDef is cached, so this still reflects the catalog as it was before the
				// download below.
				dict = GetBookDef();
				fileObjects = dict.Files;
			}
			catch (Zallara.GalsaRen.Exceptions.BaseException be)
			{
				Zallara.GalsaRen.Common.Tracing.TraceError(Zallara.GalsaRen.Provider.Tracing.TraceSwitch,
					be);
				if (Library.Manager.ReportingLevel >= ReportingLevel.Summary)
					Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture,
						"{0} : Corrupt book file : {1}.  Unused book files not purged.", DateTime.Now,
						SafeIO.Combine(m_location, CatalogFileName)));
				fileObjects = new FileIndex();
			}


			DownloadResult result = DownloadBookFile(SyncUri, CatalogFileName, false,
				new LibraryProgressEventHandler(OnCatalogProgress));
			switch (result)
			{
				case DownloadResult.ExceptionOccured:
				case DownloadResult.FileNotFound:
				case DownloadResult.Failure:
					success = false;
					break;
				case DownloadResult.NotModified:
				case DownloadResult.Success:
					// An unchanged catalog means the cached book still matches disk, so its cache
					// entry is kept.
					if (result == DownloadResult.NotModified)
						clearCache = false;

					List<string> deleteFiles = new List<string>();
					try
					{
						// Built directly rather than through the cache, so it reads the catalog
						// file just downloaded.
						dict = new FileSystemBook(m_location, Provider.Encoding, false);
						foreach (FileIndex.FileObject file in fileObjects.FileObjects)
						{
							if (dict.Files.FindFile(file.Name) == null)
							{
								deleteFiles.Add(file.Name);
							}
						}
					}
					catch (Zallara.GalsaRen.Exceptions.BaseException be)
					{
						if (Zallara.GalsaRen.Provider.Tracing.TraceSwitch.TraceError)
							Zallara.GalsaRen.Common.Tracing.TraceCall(TraceLevel.Error, be.Message);
						if (Library.Manager.ReportingLevel >= ReportingLevel.Summary)
							Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture,
								"{0} : {1}", DateTime.Now, be.Message));
					}

					// One deleter is reused; fileName is set before each RunWithRetry call, so a
					// retry deletes the same file.
					FileDeleter deleter = new FileDeleter();
					deleter.book = this;
					foreach (string file in deleteFiles)
					{
						deleter.fileName = file;
						// The &= keeps going after a failed deletion but makes the whole step
						// report failure.
						success &= Library.Manager.RunWithRetry(
							new Manager.RetryableStep(deleter.DeleteBookFile),
							new Manager.ErrorHandler(HandleDeleteError));
					}
					break;

			}
			// Also cleared after a failed download, so the next read reloads from disk.
			if (clearCache)
			{
				ClearCatalogCache();
			}
			return success && !Provider.WorkOffline;
		}

		/// <summary>
		/// Loads the book definition, retrying while the progress handler asks for it. It then
		/// collects the files whose stored header timestamp or length differs from the catalog and
		/// downloads each unconditionally. Progress percentages and per-file errors go to
		/// progressInfo.
		/// </summary>
		internal bool SyncBookFiles(Uri syncUri,
			bool syncAll, string message, LibraryProgressEventHandler progressInfo)
		{
			bool success = true;
			FileSystemBook dict = null;
			LibraryProgressEventArgs exceptionargs;
			// Loops until the definition loads, or until the handler leaves Retry false on the
			// exception event.
			while (true)
			{
				try
				{
					dict = GetBookDef();
				}
				catch (Zallara.GalsaRen.Exceptions.BaseException be)
				{
					if (Zallara.GalsaRen.Provider.Tracing.TraceSwitch.TraceError)
						Zallara.GalsaRen.Common.Tracing.TraceCall(TraceLevel.Error, be.Message);
					if (Library.Manager.ReportingLevel >= ReportingLevel.Summary)
						Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture,
							"{0} : {1}", DateTime.Now, be.Message));
					exceptionargs = new LibraryProgressEventArgs(be);
					progressInfo(this, exceptionargs);
					if (!exceptionargs.Retry)
					{
						success = false;
						break;
					}
					continue;
				}
				break;
			}

			if (success)
			{
				if (dict.Files != null)
				{
					List<string> fileUpdates = new List<string>();

					// Using book.def we should have the original list of files in the folder
					// check for same timestamp of all the other files
					if (syncAll)
					{
						if (dict.IsSingleFileBook)
						{
							// A single-file book is compared only through its container; a missing
							// catalog entry forces a download.
							FileIndex.FileObject file = dict.Files.FindFile(SingleFileName);
							if (file == null || file.Time != ReadStoredTimeStamp(
								SafeIO.Combine(m_location, SingleFileName)))
							{
								fileUpdates.Add(SingleFileName);
							}
						}
						else
						{
							foreach (FileIndex.FileObject file in dict.Files.FileObjects)
							{
								// The definition file is skipped because SyncBook has already
								// downloaded it.
								if (!string.Equals(file.Name, DefinitionFileName,
									StringComparison.OrdinalIgnoreCase))
								{
									string fileName = SafeIO.Combine(m_location, file.Name);
									// ReadStoredTimeStamp reads the time recorded inside the
									// file's own header, not the file system write time.
									if (file.Time != ReadStoredTimeStamp(fileName)
										|| file.Length != SafeIO.GetFileLength(fileName))
									{
										fileUpdates.Add(file.Name);
									}
								}
							}
						}
					}
					else // check the timestamps of the local files
					{
						// Only files present locally and listed in the catalog are compared;
						// catalog entries with no local file are not fetched here.
						foreach (string file in SafeIO.GetFiles(m_location))
						{
							if (!string.Equals(Path.GetFileName(file),
								DefinitionFileName, StringComparison.OrdinalIgnoreCase))
							{
								FileIndex.FileObject fileCheck = dict.Files.FindFile(
									Path.GetFileName(file));
								if (fileCheck != null)
								{
									if (fileCheck.Time != ReadStoredTimeStamp(file)
										|| fileCheck.Length != SafeIO.GetFileLength(file))
									{
										fileUpdates.Add(Path.GetFileName(file));
									}
								}
							}
						}
					}

					// Progress is reported before each download as the share already done: with 4
					// updates it reads 0, 25, 50 and 75 percent.
					int cnt = 0;
					// Download all the updates localy
					foreach (string fileUpdate in fileUpdates)
					{
						// Cancellation throws out of the sync, while going offline just stops
						// downloading and makes the final result false.
						if (Provider.Cancelled)
							throw new CancelledException();
						if (Provider.WorkOffline)
							break;

						progressInfo(this, new LibraryProgressEventArgs(
							Convert.ToInt32((((double)cnt) / fileUpdates.Count) * 100.0)
							, message, SafeIO.Combine(m_location, fileUpdate)));
						// alwaysCheck true sends DateTime.MinValue as the known modification time,
						// since the local copy is already known to differ.
						DownloadResult downloadResult = DownloadBookFile(syncUri, fileUpdate, true, progressInfo);
						switch (downloadResult)
						{
							case DownloadResult.ExceptionOccured:
							case DownloadResult.FileNotFound:
							case DownloadResult.Failure:
								success = false;
								break;
							case DownloadResult.Success:
							case DownloadResult.NotModified:
							default:
								break;
						}
						cnt++;
					}
				}
			}
			return success && !Provider.WorkOffline;
		}

		/// <summary>
		/// Downloads one book file when the server reports it changed since a known time, and
		/// writes it into the book folder. The result is Failure without any request when offline,
		/// and CancelledException is thrown when cancelled. When alwaysCheck is false, the local
		/// write time is the known time, or MinValue if it cannot be read.
		/// </summary>
		internal DownloadResult DownloadBookFile(Uri syncUri, string fileResource,
			bool alwaysCheck, LibraryProgressEventHandler progressInfoRead)
		{
			DownloadResult result = DownloadResult.Failure;
			if (!Provider.WorkOffline)
			{
				if (Provider.Cancelled)
					throw new CancelledException();
				DateTime lastModified = DateTime.MinValue;

				if (!alwaysCheck)
				{
					try
					{
						lastModified = SafeIO.GetLastWriteTime(
							SafeIO.Combine(m_location, fileResource));
					}
					catch (Zallara.GalsaRen.Exceptions.IOException)
					{
						// could not get localy modified time, but this is okay.
					}
				}
				if (Library.Manager.ReportingLevel >= ReportingLevel.Detail)
					Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture,
						"{0} : Checking book file : {1}", DateTime.Now,
						SafeIO.Combine(m_location, fileResource)));

				result = Provider.FileDownload.DownloadIfModified(
					Utility.GetValidUri(syncUri, fileResource), lastModified);
				switch (result)
				{
					case DownloadResult.Success:
						if (Library.Manager.ReportingLevel >= ReportingLevel.Detail)
							Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture,
								"{0} : Downloaded book file : {1}", DateTime.Now,
								SafeIO.Combine(m_location, fileResource)));

						// Write errors are reported to progressInfoRead and retried while its
						// handler sets Retry.
						while (true)
						{
							try
							{
								if (!SafeIO.DirectoryExists(m_location))
								{
									SafeIO.CreateDirectory(m_location);
								}
								SafeIO.WriteAllBytes(SafeIO.Combine(m_location, fileResource),
									Provider.FileDownload.Data);

								// Copying the server time onto the local file lets the next
								// conditional check, which sends the local write time, answer
								// NotModified.
								if (Provider.FileDownload.LastModified != DateTime.MinValue)
								{
									SafeIO.SetLastWriteTime(
										SafeIO.Combine(m_location, fileResource),
										Provider.FileDownload.LastModified
									);
								}
							}
							catch (Zallara.GalsaRen.Exceptions.IOException ioe)
							{
								if (Zallara.GalsaRen.Provider.Tracing.TraceSwitch.TraceError)
									Zallara.GalsaRen.Common.Tracing.TraceCall(TraceLevel.Error, ioe.Message);
								if (Library.Manager.ReportingLevel >= ReportingLevel.Summary)
									Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture,
										"{0} : {1}", DateTime.Now,
										ioe.Message));
								LibraryProgressEventArgs exceptionargs =
									new LibraryProgressEventArgs(ioe);
								progressInfoRead(this, exceptionargs);
								if (!exceptionargs.Retry)
								{
									// A file that could not be written is reported as Failure even
									// though the download itself succeeded.
									result = DownloadResult.Failure;
									break;
								}
								continue;
							}
							break;
						}
						break;
					case DownloadResult.NotModified:
						if (Library.Manager.ReportingLevel >= ReportingLevel.Detail)
							Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture,
								"{0} : Book file not modified : {1}"
								, DateTime.Now,
								SafeIO.Combine(m_location, fileResource)));
						break;
					case DownloadResult.FileNotFound:
						if (Library.Manager.ReportingLevel >= ReportingLevel.Detail)
							Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture,
								"{0} : Book file not found on remote server"
								+ " : {1}", DateTime.Now,
								SafeIO.Combine(m_location, fileResource)));
						break;
					case DownloadResult.ExceptionOccured:
					case DownloadResult.Failure:
						if (Zallara.GalsaRen.Provider.Tracing.TraceSwitch.TraceError)
							Zallara.GalsaRen.Common.Tracing.TraceCall(TraceLevel.Error,
								Provider.FileDownload.Exception == null
									? string.Empty : Provider.FileDownload.Exception.Message);
						if (Library.Manager.ReportingLevel >= ReportingLevel.Summary)
							Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture,
								"{0} : Checking Book file error : {1}"
								, DateTime.Now, Provider.FileDownload.Exception == null
								? string.Empty : Provider.FileDownload.Exception.Message));
						break;
				}
			}
			return result;
		}

		/// <summary>
		/// Expands book
		/// </summary>
		/// <returns>True if succeeds or false if fails</returns>
		public bool Expand()
		{
			// Runs ExpandStep under the manager's logging; ExpandStep asks for the manifest to be
			// rebuilt afterwards.
			return m_publisher.Library.Manager.RunLogged("Expanding",
				new Manager.TaskStep(ExpandStep));
		}

		/// <summary>
		/// reorganize becomes purgeAfter, which rebuilds an uncompressed manifest once the
		/// container has been unpacked.
		/// </summary>
		internal bool QueueExpandTask(Zallara.GalsaRen.Provider.FileProvider provider,
			ReportingLevel level, bool reorganize)
		{
			BookExpander expander = new BookExpander();
			expander.provider = provider;
			expander.reportingLevel = level;
			expander.purgeAfter = reorganize;
			expander.book = this;
			return Library.Manager.RunWithRetry(new Manager.RetryableStep(expander.ExpandFiles),
				new Manager.ErrorHandler(expander.HandleExpandError));
		}

		/// <summary>
		/// Compress book
		/// </summary>
		/// <returns>True if succeeds or false if fails</returns>
		public bool Compress()
		{
			// Runs CompressStep under the manager's logging.
			return m_publisher.Library.Manager.RunLogged("Compressing", new Manager.TaskStep(CompressStep));
		}

		internal bool QueueCompressTask(Zallara.GalsaRen.Provider.FileProvider provider, ReportingLevel level)
		{
			BookCompressor compressor = new BookCompressor();
			compressor.provider = provider;
			compressor.reportingLevel = level;
			compressor.book = this;
			return Library.Manager.RunWithRetry(new Manager.RetryableStep(compressor.CompressFiles),
				new Manager.ErrorHandler(compressor.HandleCompressError));
		}

		/// <summary>
		/// Permanently deletes book.
		/// </summary>
		public void Remove()
		{
			// Deletes the folder, forgets the verification time, and removes the book from the
			// publisher's list. Unlike DeleteBook, it also saves that list straight away.
			SafeIO.DeleteDirectory(m_location, true);

			if (Library != null)
				Library.ClearBookVerified(this);

			if (m_publisher != null)
			{
				m_publisher.Books.RemoveBook(m_bookCode);
				m_publisher.SaveBookList();
			}
		}

		/// <summary>
		/// Prepares book by compressing a single file book when needed or building
		/// the book manifest otherwise
		/// </summary>
		/// <returns>True if succeeds or false if preparation failed</returns>
		public bool Prepare()
		{
			return m_publisher.Library.Manager.RunLogged("Preparing", new Manager.TaskStep(PrepareStep));
		}

		/// <summary>
		/// Refuses when the library is not preparable, then runs PrepareFiles with retry; offline
		/// turns the result false.
		/// </summary>
		internal bool PrepareBook()
		{
			bool success = true;

			if (Library.Manager.ReportingLevel >= ReportingLevel.Verbose)
				Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture,
					"{0} : Preparing book : {1}", DateTime.Now, m_location));
			if (!Publisher.Library.IsPreparable(true))
			{
				if (Library.Manager.ReportingLevel >= ReportingLevel.Summary)
					Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture,
						"{0} : Unable to Prepare Book : {1}", DateTime.Now, m_location));
				return false;
			}
			success = Library.Manager.RunWithRetry(new Manager.RetryableStep(PrepareFiles),
				new Manager.ErrorHandler(HandlePrepareError));
			return success && !Provider.WorkOffline;
		}

		/// <summary>
		/// Confirms with a fresh unconditional download that the definition file is gone remotely.
		/// The book is deleted once the purge interval has passed since the last sync. When no sync
		/// was ever recorded, now is stored first, so the interval starts counting from the first
		/// time the book was found missing.
		/// </summary>
		internal bool PurgeIfRemoved()
		{
			bool success = true;
			Uri syncUri = Utility.GetValidUri(SyncUri, DefinitionFileName);
			if (syncUri != null && Provider.FileDownload.Download(syncUri) == DownloadResult.FileNotFound)
			{
				// Make sure that first time populated
				if (LastSyncedTime == DateTime.MinValue)
				{
					LastSyncedTime = DateTime.UtcNow;
				}

				if (CanPurge)
				{
					Provider.OnProgress(new LibraryProgressEventArgs(
						InstallerStrings.Description_Provider_Purging,
						m_location));

					if (Library.Manager.ReportingLevel >= ReportingLevel.Detail)
					{
						Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture,
							"{0} : Deleting book : {1}", DateTime.Now,
							m_location));
					}
					// The change is recorded before the deletion is attempted.
					m_publisher.Library.Manager.AddChange(Manager.ChangeKind.Purged,
						m_publisher.PublisherCode, m_publisher.PublisherDescription,
						m_bookCode, m_bookDescription);

					success = Library.Manager.RunWithRetry(new Manager.RetryableStep(DeleteBook),
						new Manager.ErrorHandler(HandlePurgeError));
				}
			}
			return success;
		}

		/// <summary>
		/// ValidateRead may first refresh the catalog. On synced libraries AddDependency then
		/// downloads the container or the requested resource if it is stale, before the content is
		/// opened.
		/// </summary>
		internal Stream OpenFile(string resource)
		{
			ValidateRead();

			FileSystemBook dict = GetBookDef();
			if (LibraryType != LibraryType.None && LibraryType != LibraryType.CD)
			{
				if (dict.IsSingleFileBook)
				{
					AddDependency(SingleFileName);
				}
				else
				{
					AddDependency(resource);
				}
			}

			return dict.OpenContent(resource);
		}

		/// <summary>
		/// Refreshes the catalog like OpenFile, but does not download the resource itself.
		/// </summary>
		internal string GetPhysicalPath(string resource)
		{
			ValidateRead();
			FileSystemBook dict = GetBookDef();
			return dict.GetPhysicalPath(resource);
		}

		/// <summary>
		/// Returns the timestamp stored inside a book file, or DateTime.MinValue when the file is
		/// missing or its content carries none. Files with the .not extension are parsed as text;
		/// all others as a binary header.
		/// </summary>
		internal static DateTime ReadStoredTimeStamp(string file)
		{
			if (SafeIO.FileExists(file))
			{
				DateTime timeStamp;
				bool hasData;
				if (string.Equals(Path.GetExtension(file), ".not", StringComparison.OrdinalIgnoreCase))
				{
					hasData = HasData(file, out timeStamp);
				}
				else
				{
					using (BinaryReader reader = new BinaryReader(SafeIO.OpenRead(file)))
					{
						hasData = HasData(reader, file, out timeStamp);
					}
				}
				if (hasData)
				{
					return timeStamp;
				}
				else
				{
					return DateTime.MinValue;
				}
			}
			else
			{
				return DateTime.MinValue;
			}
		}

		private FileSystemBook GetBookDef()
		{
			// The key uses the provider encoding, so the same folder read with another provider
			// encoding gets a separate entry; CreateMetadataLoader builds the entry on a miss.
			return PersistCache.GetCached<FileSystemBook>(FileSystemBook.BuildCacheKey(
				m_location, Provider.Encoding), string.Empty, new CacheEntryFactory(CreateMetadataLoader));
		}

		private void ClearCatalogCache()
		{
			// Must follow any rewrite of the catalog, so the next GetBookDef reloads it from disk.
			PersistCache.RemoveFromCache(FileSystemBook.BuildCacheKey(m_location, Provider.Encoding));
		}

		/// <summary>
		/// Runs at most one refresh per instance, and only for synced libraries that are online
		/// with a sync URI. A refresh happens when the update interval has passed since the last
		/// verification or the catalog is missing. Example: interval 60, last verified 09:00 UTC,
		/// read at 10:05 refreshes and sets the expiry to 11:05.
		/// </summary>
		private void ValidateRead()
		{
			if (!m_NoLongerSync && LibraryType != LibraryType.None && LibraryType != LibraryType.CD
				&& !Provider.IsOffline && SyncUri != null)
			{
				DateTime origin = LastVerifiedTime;
				if (origin.AddMinutes(Library.UpdateIntervalMinutes) <= DateTime.UtcNow
					|| !SafeIO.FileExists(SafeIO.Combine(m_location, CatalogFileName)))
				{
					ValidateCatalog();
					// m_LastComputed is local time, hence DateTime.Now; when it is still MinValue
					// the definition file is always re-checked.
					if (m_LastComputed.AddMinutes(Library.UpdateIntervalMinutes) <= DateTime.Now)
					{
						AddDependency(DefinitionFileName);
					}

					LastVerifiedTime = DateTime.UtcNow;
					m_CacheExpiry = LastVerifiedTime.AddMinutes(Library.UpdateIntervalMinutes);
					m_NoLongerSync = true;
				}
			}
		}

		/// <summary>
		/// On a synced library, and only when the local target is writable, downloads a resource
		/// that looks stale. The definition file is always checked; any other resource only when
		/// the catalog lists it and the local copy is missing or differs in header timestamp or
		/// length. A failed download on a Normal library deletes the catalog and the publisher and
		/// library list files, then calls Library.Refresh.
		/// </summary>
		private void AddDependency(string resource)
		{
			string fileName = SafeIO.Combine(m_location, resource);
			if (LibraryType != LibraryType.None && LibraryType != LibraryType.CD
				&& WritableCheck.IsFileWritable(fileName))
			{
				Uri syncUri = Utility.GetValidUri(SyncUri, resource);
				if (syncUri != null)
				{
					bool fileExists = SafeIO.FileExists(fileName);
					FileIndex.FileObject dictInfo = null;
					// Without a catalog on disk dictInfo stays null, and only the definition file
					// can be fetched.
					if (SafeIO.FileExists(SafeIO.Combine(m_location, CatalogFileName)))
					{
						FileSystemBook dict = GetBookDef();
						dictInfo = dict.Files.FindFile(resource);
					}

					if (string.Equals(DefinitionFileName, resource, StringComparison.OrdinalIgnoreCase)
						|| (
							dictInfo != null &&
							(!fileExists
							|| ReadStoredTimeStamp(fileName) != dictInfo.Time
							|| (dictInfo != null && dictInfo.Length != SafeIO.GetFileLength(fileName)))))
					{
						// The conditional download uses the file system write time, which
						// downloads keep equal to the server time.
						DateTime timeStamp = DateTime.MinValue;
						if (fileExists)
						{
							try
							{
								timeStamp = SafeIO.GetLastWriteTime(fileName);
							}
							catch (Zallara.GalsaRen.Exceptions.IOException)
							{
								// could not get localy modified time, but still ok.
							}
						}

						DownloadResult result = Provider.FileDownload.DownloadIfModified(syncUri, timeStamp);
						switch (result)
						{
							case DownloadResult.NotModified:
								break;
							case DownloadResult.Success:
								if (!SafeIO.DirectoryExists(m_location))
								{
									SafeIO.CreateDirectory(m_location);
								}
								SafeIO.WriteAllBytes(fileName, Provider.FileDownload.Data);
								DateTime lastModified = Provider.FileDownload.LastModified;
								if (lastModified != DateTime.MinValue)
								{
									SafeIO.SetLastWriteTime(fileName, lastModified);
								}
								if (Zallara.GalsaRen.Provider.Tracing.TraceSwitch.TraceInfo)
									Zallara.GalsaRen.Common.Tracing.TraceCall(TraceLevel.Info, "Downloaded File: {0} from {1}", fileName, syncUri);
								break;
							default:
								// Covers FileNotFound, Failure and any other result; an
								// IOException while deleting is ignored, and the caller carries on
								// with the local files.
								if (Library != null && Library.ResolvedLibraryType == LibraryType.Normal)
								{
									try
									{
										SafeIO.DeleteFile(SafeIO.Combine(m_location, CatalogFileName));
										SafeIO.DeleteFile(SafeIO.Combine(Publisher.Location, Publisher.ResolvedBookListFileName));
										SafeIO.DeleteFile(SafeIO.Combine(Library.Location, Library.ResolvedPublisherListFileName));
										Library.Refresh();
									}
									catch (Zallara.GalsaRen.Exceptions.IOException)
									{
										// cant delete file
									}
								}
								break;
						}
					}
				}
			}
		}

		/// <summary>
		/// Downloads the catalog if the server copy is newer than the local write time. It then
		/// rewrites the local file only when the header timestamps differ, either one is unknown,
		/// or the lengths differ, and it clears the cache after a rewrite.
		/// </summary>
		private void ValidateCatalog()
		{
			string fileName = SafeIO.Combine(m_location, CatalogFileName);
			if (LibraryType != LibraryType.None && LibraryType != LibraryType.CD
				&& WritableCheck.IsFileWritable(fileName))
			{
				Uri syncUri = Utility.GetValidUri(SyncUri, CatalogFileName);
				if (syncUri != null)
				{
					DateTime timeStamp;
					try
					{
						timeStamp = SafeIO.GetLastWriteTime(fileName);
					}
					catch (Zallara.GalsaRen.Exceptions.IOException)
					{
						timeStamp = DateTime.MinValue;
					}
					DownloadResult result = Provider.FileDownload.DownloadIfModified(syncUri, timeStamp);
					if (result == DownloadResult.Success)
					{
						DateTime existingTimestamp = ReadStoredTimeStamp(fileName);
						using (BinaryReader reader = new BinaryReader(new MemoryStream(Provider.FileDownload.Data)))
						{
							DateTime serverTimestamp;
							// The server header is read from memory with an empty file name; only
							// the timestamp is used, not the return value.
							HasData(reader, string.Empty, out serverTimestamp);

							if (existingTimestamp != serverTimestamp
								|| existingTimestamp == DateTime.MinValue
								|| serverTimestamp == DateTime.MinValue
								|| Provider.FileDownload.Data.Length != SafeIO.GetFileLength(fileName)
								)
							{
								if (!SafeIO.DirectoryExists(m_location))
								{
									SafeIO.CreateDirectory(m_location);
								}
								SafeIO.WriteAllBytes(fileName, Provider.FileDownload.Data);
								DateTime lastModified = Provider.FileDownload.LastModified;
								if (lastModified != DateTime.MinValue)
								{
									SafeIO.SetLastWriteTime(fileName, lastModified);
								}
								ClearCatalogCache();
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Reads a binary book header; returns true only when its version number is above zero.
		/// Argument exceptions raised while reading TimeStamp or VersionNumber yield MinValue and
		/// false.
		/// </summary>
		private static bool HasData(BinaryReader reader, string file, out DateTime lastModified)
		{
			bool returnResult = false;
			BookHeader info = new BookHeader();
			info.ReadHeader(reader, file);
			try
			{
				lastModified = info.TimeStamp;
				returnResult = info.VersionNumber > 0;
			}
			catch (ArgumentOutOfRangeException)
			{
				lastModified = DateTime.MinValue;
			}
			catch (ArgumentException)
			{
				lastModified = DateTime.MinValue;
			}
			return returnResult;
		}

		/// <summary>
		/// The text form must start with a record named "*" whose first field is a date in the form
		/// abbreviated day, abbreviated month, day, 24-hour time and four-digit year. An unparsable
		/// date still returns true, with MinValue marked as local time.
		/// </summary>
		private static bool HasData(string file, out DateTime lastModified)
		{
			Zallara.GalsaRen.Content.File.Csv csv = new Zallara.GalsaRen.Content.File.Csv(
				SafeIO.ReadAllText(file), true);
			if (csv.More && csv.Record.Name == "*")
			{
				if (!DateTime.TryParseExact(csv.Record.Field(0), "ddd MMM dd HH:mm:ss yyyy",
					CultureInfo.InvariantCulture, DateTimeStyles.None, out lastModified)
					)
				{
					lastModified = DateTime.MinValue;
				}
				lastModified = DateTime.SpecifyKind(lastModified, DateTimeKind.Local);
				return true;
			}
			else
			{
				lastModified = DateTime.MinValue;
				return false;
			}
		}

		/// <summary>
		/// Reads the definition file, detects its code page, and decodes it. The first record's
		/// content becomes the default title, and later CAT and TITLE records set the category and
		/// translations. On an IOException the values set by the constructor stay as they are.
		/// </summary>
		private void LoadTranslations()
		{
			try
			{
				string file = SafeIO.Combine(m_location, DefinitionFileName);
				byte[] bytes = SafeIO.ReadAllBytes(file);

				// Going through the setter marks the code page as found; decoding below uses the
				// getter, which falls back to the provider encoding when none was detected.
				this.Encoding = FindCodePage(bytes);

				Zallara.GalsaRen.Content.File.Csv csv =
					new Zallara.GalsaRen.Content.File.Csv(this.Encoding.GetString(bytes), true);

				if (csv.More)
				{
					m_bookDescription = csv.Record.Content;
					m_bookDescriptionTranslations.DefaultTranslatedValue = m_bookDescription;
					csv.Next();

					while (csv.More)
					{
						switch (csv.Record.UpperName)
						{
							case KeyCategories:
								// Only a CAT record whose first field is PUB and whose second
								// field is non-empty sets the category; "Fiction\Novels\" is
								// stored as "Fiction\Novels".
								if (string.Equals(KeyPublisher, csv.Record.Field(0),
									StringComparison.OrdinalIgnoreCase)
									&& csv.Record.Field(1).Length > 0)
								{
									m_bookCategory = csv.Record.Field(1).TrimEnd('\\');
								}
								break;
							case KeyTitles:
								{
									// Field 0 is the language code and field 1 the title; a later
									// record for the same language overwrites an earlier one.
									string languageCode = csv.Record[0];
									string translation = csv.Record[1];
									if (!string.IsNullOrEmpty(translation) && languageCode != null)
									{
										m_bookDescriptionTranslations[languageCode] = translation.Trim();
									}
									break;
								}
							default:
								// not interested
								break;
						}
						csv.Next();
					}
				}
			}
			catch (Zallara.GalsaRen.Exceptions.IOException be)
			{
				if (Zallara.GalsaRen.Provider.Tracing.TraceSwitch.TraceError)
					Zallara.GalsaRen.Common.Tracing.TraceCall(TraceLevel.Error, be.Message);
			}
		}

		/// <summary>
		/// Detects the code page without parsing titles; on an IOException the setter is not
		/// reached, so m_encodingFound stays false and the next Encoding access tries again.
		/// </summary>
		private void LookUpMessageCodepage()
		{
			try
			{
				string file = SafeIO.Combine(m_location, DefinitionFileName);
				byte[] bytes = SafeIO.ReadAllBytes(file);
				this.Encoding = FindCodePage(bytes);
			}
			catch (Zallara.GalsaRen.Exceptions.IOException be)
			{
				if (Zallara.GalsaRen.Provider.Tracing.TraceSwitch.TraceError)
					Zallara.GalsaRen.Common.Tracing.TraceCall(TraceLevel.Error, be.Message);
			}
		}

		/// <summary>
		/// Returns the encoding named by the first CODEPAGE record whose number is a usable code
		/// page, or null. The file is decoded as ASCII, so non-ASCII bytes turn into replacement
		/// characters, while the key and digits stay readable. Example: the line "Codepage,1252"
		/// gives Encoding.GetEncoding(1252).
		/// </summary>
		private static Encoding FindCodePage(byte[] bytes)
		{
			Encoding returnEncoding = null;
			if (bytes != null && bytes.Length > 0)
			{

				// Because this is an ASCII file 
				// We can read it as ASCII !!.
				string asciiString = Encoding.ASCII.GetString(bytes);

				// The only thing important is the key CODEPAGE and the number
				// that follows. Assuming that there is at least a single 
				// EOL character, and a CODEPAGE exists.
				// This query will not raise an exception  if there is not, rather
				// it will result in the returnEncoding being null;

				//                119|000| Codepage,1252
				//                119|000| TITLE,english,English/Australia
				//                119|000| TITLE,thai,อังกฤษ
				//                119|000|

				if (asciiString.IndexOf(KeyCodePage, StringComparison.OrdinalIgnoreCase) >= 0)
				{
					// Split the ASCII BookFile into the lines ...
					string[] lines = asciiString.Split(NEWLINE, 
						StringSplitOptions.RemoveEmptyEntries);

					// Search for the codepage
					foreach (string line in lines)
					{
						// fields[0] must equal the key apart from case, with no surrounding
						// spaces; fields[1] may carry surrounding whitespace because int.TryParse
						// allows it.
						string[] fields = line.Split(',');
						// We know that its in the format:
						// Codepage , 1252 .. so each section of the split
						// line will be two.
						// field[0] == Codepage (case insensitive)
						// field[1] == Potential code page that we need to
						// parse / transform into a number

						int codePage;
						if (fields.Length >= 2
							&& string.Equals(fields[0], KeyCodePage, StringComparison.OrdinalIgnoreCase)
							&& int.TryParse(fields[1], out codePage))
						{
							try
							{
								// GetEncoding throws for unknown or unsupported numbers; those are
								// caught so the scan moves on to later lines.
								returnEncoding = Encoding.GetEncoding(codePage);
								if (returnEncoding != null)
								{
									break;
								}
							}
							catch (ArgumentException)
							{
							}
							catch (NotSupportedException)
							{
							}
						}
					}
				}
			}
			return returnEncoding;
		}

		/// <summary>
		/// Create publisher alias(es) based on the provided location
		///  The location is combined with the current integration directory so if the destination alias is not located under the integration directory a full path should be provided.
		///  The current integration directory can be retrieved from Zallara.GalsaRen.Provider.Manager.CurrentIntegrationDirectory
		/// </summary>
		/// <param name="bookCode">The book to create an alias of</param>
		/// <param name="bookDescription">The bookDescription of the alias to be created</param>
		/// <param name="location">The location that the alias will be created at</param>
		public void CreateAliasBook(string bookCode, string bookDescription, string location)
		{
			// Writes a manifest carrying this book's publisher code and description, then a book
			// file at the alias location; both use the provider encoding.
			global::Blocks.ManifestWriter.WriteManifest(this.Provider.Encoding, location, this.PublisherCode, this.PublisherDescription);
			global::BookFiles.BookWriter.WriteBook(this.Provider.Encoding, location, bookCode, bookDescription, this);
		}

		#region IPersistBook Members

		IPersistPublisher IPersistBook.Publisher
		{
			get { return this.Publisher; }
		}

		IDictionary<string, string> IPersistBook.BookDescriptionTranslations
		{
			get
			{
				// Builds a new case-insensitive dictionary on each access; Dictionary.Add throws
				// if two translations share a language code that differs only by case.
				TranslationCollector collector = new TranslationCollector();
				collector.translations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				CollectionsHelper.ForEach<ITranslation>(m_bookDescriptionTranslations,
					new Action<ITranslation>(collector.AddTranslation));
				return collector.translations;
			}
		}

		/// <summary>
		/// Local path to where book is located on disk.
		/// </summary>
		public string Location
		{
			get { return m_location; }
		}

		/// <summary>
		/// Code identifier for the Publisher that owns this book.  Unique to publisher.
		/// </summary>
		public string PublisherCode
		{
			get { return m_publisherCode; }
		}
		/// <summary>
		/// Name/Description of Publisher that owns this book.  Not unique to publisher.
		/// </summary>
		public string PublisherDescription
		{
			get { return m_publisherDescription; }
		}
		/// <summary>
		/// Code identifier of book.  Unique to Publisher. (BookCode)
		/// </summary>
		public string BookCode
		{
			get { return m_bookCode; }
		}
		/// <summary>
		/// Name/Description of book.  Not unique to Publisher. (DefaultTranslatedValue Book Title)
		/// </summary>
		public string BookDescription
		{
			get { return m_bookDescription; }
		}

		/// <summary>
		/// Book folder categories
		/// </summary>
		public IList<string> CategoryCodes
		{
			get
			{
				// "Fiction\Novels" yields two codes; no category yields an empty array.
				if (!string.IsNullOrEmpty(m_bookCategory))
				{
					return m_bookCategory.Split('\\');
				}
				else
				{
					return new string[0];
				}
			}
		}


		/// <summary>
		/// Is single file book
		/// </summary>
		public bool IsSingleFileBook
		{
			get
			{
				// ValidateRead runs first so a synced book answers from a fresh catalog.
				ValidateRead();
				if (LibraryType == LibraryType.None || LibraryType == LibraryType.CD)
				{
					// Unsynced libraries answer false straight away when no container file exists,
					// without loading the catalog.
					if (!SafeIO.FileExists(SafeIO.Combine(m_location, SingleFileName)))
						return false;
				}

				FileSystemBook dict = GetBookDef();
				return dict.IsSingleFileBook;
			}
		}

		#endregion

		internal static bool HasBookDefinition(string location)
		{
			return SafeIO.FileExists(SafeIO.Combine(location, DefinitionFileName));
		}

		internal static bool IsSpecialCode(string code)
		{
			// Special codes begin with a vertical bar.
			return code.StartsWith("|", StringComparison.OrdinalIgnoreCase);
		}

		private bool SyncStep()
		{
			// Publisher content is synced first, and this book only if that succeeded; listings
			// are saved only after both succeed.
			bool success = m_publisher.SyncContent(true);
			if (success)
			{
				success = SyncBook();
			}
			if (success)
			{
				if (Library != null)
				{
					Library.WritePublisherListing();
				}
				m_publisher.SaveBookList();
			}
			return success;
		}

		private void OnCheckProgress(object sender, LibraryProgressEventArgs e)
		{
			Provider.OnProgress(e);
		}

		private void OnCatalogProgress(object sender, LibraryProgressEventArgs e)
		{
			Provider.OnProgress(e);
		}

		private bool HandleDeleteError(Exception e)
		{
			if (Library.Manager.ReportingLevel >= ReportingLevel.Summary)
				Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture,
					"{0} : {1}", DateTime.Now, e.Message));
			// The value Provider.OnProgress returns for the error event goes back to RunWithRetry.
			return Provider.OnProgress(new LibraryProgressEventArgs(e));
		}

		private bool ExpandStep()
		{
			// true asks the expander to rebuild an uncompressed manifest after unpacking.
			return QueueExpandTask(Provider, Library.Manager.ReportingLevel, true);
		}

		private bool CompressStep()
		{
			return QueueCompressTask(Provider, Library.Manager.ReportingLevel);
		}

		private bool PrepareStep()
		{
			return PrepareBook();
		}

		/// <summary>
		/// A single-file book is recompressed when more than three files sit in its folder or its
		/// definition file is missing. Any other book gets an uncompressed manifest and a cleared
		/// cache. The nested Compress runs through RunLogged, and its result is not used here.
		/// </summary>
		private bool PrepareFiles()
		{
			Provider.OnPrepareProgress(new LibraryProgressEventArgs(
				InstallerStrings.Description_Provider_Preparing, m_location));
			if (IsSingleFileBook)
			{
				if (SafeIO.GetFiles(m_location).Length > 3
					|| !SafeIO.FileExists(SafeIO.Combine(m_location, DefinitionFileName)))
				{
					Compress();
				}
			}
			else
			{
				if (Library.Manager.ReportingLevel >= ReportingLevel.Detail)
					Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture,
						"{0} : Preparing book manifest : {1}",
						DateTime.Now, SafeIO.Combine(m_location, CatalogFileName)));
				using (global::Headers.ManifestWriter bookInformation = new global::Headers.ManifestWriter(m_location,
					false, Provider.Encoding))
				{
					bookInformation.Build();
				}
				ClearCatalogCache();
			}
			return true;
		}

		private bool HandlePrepareError(Exception e)
		{
			if (Library.Manager.ReportingLevel >= ReportingLevel.Summary)
				Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture,
					"{0} : Preparing book manifest error : {1}", DateTime.Now, e.Message));
			return Provider.OnPrepareProgress(new LibraryProgressEventArgs(e));
		}

		/// <summary>
		/// Used by purge; unlike Remove it does not save the publisher's book list, which SyncStep
		/// saves after a successful sync.
		/// </summary>
		private bool DeleteBook()
		{
			SafeIO.DeleteDirectory(m_location, true);
			if (Library != null)
			{
				Library.ClearBookVerified(this);
			}
			if (m_publisher != null)
			{
				m_publisher.Books.RemoveBook(m_bookCode);
			}
			return true;
		}

		private bool HandlePurgeError(Exception e)
		{
			if (Library.Manager.ReportingLevel >= ReportingLevel.Summary)
				Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture,
					"{0} : {1}", DateTime.Now, e.Message));
			// Reports the purge description again rather than the exception; its return value goes
			// back to RunWithRetry.
			return Provider.OnProgress(new LibraryProgressEventArgs(
				InstallerStrings.Description_Provider_Purging, m_location));
		}

		private global::AttributeReaders.ResourceBase CreateMetadataLoader()
		{
			// During a manager sync, the flag depends on the library having a sync type; outside a
			// sync, on any library type but None. It is false when there is no library or manager.
			bool syncing = Library != null && Library.Manager != null
				&& (Library.Manager.Syncing && SyncType != SyncType.None
					|| !Library.Manager.Syncing && LibraryType != LibraryType.None);
			return new FileSystemBook(m_location, Provider.Encoding, syncing);
		}

		private sealed class ProgressRelay
		{
			public bool changed;
			public Book book;

			public void ForwardProgress(object sender,
				LibraryProgressEventArgs e)
			{
				book.Provider.OnProgress(e);
				// Stays true once any event without an exception has passed through.
				changed |= (e.Exception == null);
			}
		}

		private sealed class FileDeleter
		{
			public string fileName;
			public Book book;

			public bool DeleteBookFile()
			{
				// A file already gone counts as deleted, so a retry after partial progress still
				// succeeds.
				if (SafeIO.FileExists(SafeIO.Combine(book.m_location, fileName)))
				{
					if (book.m_publisher.Library.Manager.ReportingLevel >= ReportingLevel.Detail)
					{
						Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture,
							"{0} : Deleting book file : {1}",
							DateTime.Now, SafeIO.Combine(book.m_location, fileName)));
					}
					SafeIO.DeleteFile(
						SafeIO.Combine(book.m_location, fileName));
				}
				return true;
			}
		}

		private sealed class BookExpander
		{
			public Book book;
			public FileProvider provider;
			public ReportingLevel reportingLevel;
			public bool purgeAfter;

			/// <summary>
			/// Unpacks book.sfb into separate files when the catalog is empty or its first entry
			/// has a non-negative position. Each entry is read from its catalog position shifted by
			/// a fixed 38 bytes, for file.Length bytes, and written with the catalog time as its
			/// write time. Entries with a negative position are skipped.
			/// </summary>
			public bool ExpandFiles()
			{
				if (reportingLevel >= ReportingLevel.Verbose)
					Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture,
						"{0} : Expanding book {1}", DateTime.Now,
						book.m_location));

				provider.OnExpandProgress(new LibraryProgressEventArgs(
					InstallerStrings.Description_Provider_Expanding, book.m_location));
				bool isSFB = book.IsSingleFileBook;
				string sourceFile = SafeIO.Combine(book.m_location, SingleFileName);

				FileSystemBook dict = book.GetBookDef();
				if (isSFB && SafeIO.FileExists(sourceFile))
				{
					if (dict.Files.FileObjects.Count == 0 || dict.Files.FileObjects[0].Position >= 0)
					{
						FileStream sfb = SafeIO.OpenRead(sourceFile);
						try
						{
							foreach (FileIndex.FileObject file in dict.Files.FileObjects)
							{
								if (file.Position > -1)
								{
									sfb.Position = file.Position + 38;
									byte[] data = new byte[file.Length];
									sfb.Read(data, 0, file.Length);
									string destinationFile = SafeIO.Combine(book.m_location, file.Name);
									if (reportingLevel >= ReportingLevel.Summary)
										Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture,
											"{0} : Preparing book expanded file {1}",
											DateTime.Now, destinationFile));
									if (Zallara.GalsaRen.Provider.Tracing.TraceSwitch.TraceInfo)
										Zallara.GalsaRen.Common.Tracing.TraceCall(TraceLevel.Verbose,
											string.Format(CultureInfo.CurrentCulture, "Expanding Book file : {0}", file.Name)
										);
									SafeIO.WriteAllBytes(destinationFile, data);
									SafeIO.SetLastWriteTime(destinationFile, file.Time);
								}
							}
						}
						finally
						{
							if (sfb != null)
							{
								sfb.Dispose();
							}
						}
						// The container is deleted only after every file has been written; an
						// exception before this leaves it in place for the retry handler.
						SafeIO.DeleteFile(sourceFile);

						// When called from CompressFiles, purgeAfter is false, because the
						// compressor builds its own manifest next.
						if (purgeAfter)
						{
							using (global::Headers.ManifestWriter bookInformation = new global::Headers.ManifestWriter(
								book.m_location, false, book.Provider.Encoding))
							{
								bookInformation.Build();
							}
							book.ClearCatalogCache();
						}
					}
				}
				return true;
			}

			public bool HandleExpandError(Exception e)
			{
				if (reportingLevel >= ReportingLevel.Summary)
					Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture,
						"{0} : {1}", DateTime.Now, e.Message));
				return book.Provider.OnExpandProgress(new LibraryProgressEventArgs(e));
			}
		}

		private sealed class BookCompressor
		{
			public Book book;
			public FileProvider provider;
			public ReportingLevel reportingLevel;

			/// <summary>
			/// An existing container is expanded first. Then a compressed manifest is built, and
			/// every listed file is written at the header end plus its catalog position into a new
			/// book.sfb. Finally the separate files are deleted. The result reflects only the
			/// expand step; write errors throw to the retry handler.
			/// </summary>
			public bool CompressFiles()
			{
				bool success = true;

				if (reportingLevel >= ReportingLevel.Verbose)
					Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture,
						"{0} : Compressing book {1}", DateTime.Now, book.m_location));

				provider.OnCompressProgress(new LibraryProgressEventArgs(
					InstallerStrings.Description_Provider_Compressing, book.m_location));

				if (book.IsSingleFileBook)
				{
					// is single book cleanup only
					success &= book.QueueExpandTask(provider, reportingLevel, false);
				}

				if (reportingLevel >= ReportingLevel.Detail)
					Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture,
						"{0} : Preparing book manifest : {1}", DateTime.Now,
						SafeIO.Combine(book.m_location, CatalogFileName)
						));
				using (global::Headers.ManifestWriter bookInformation = new global::Headers.ManifestWriter(book.m_location,
					true, book.Provider.Encoding))
				{
					bookInformation.Build();
				}
				// Clearing here makes the next GetBookDef load the positions from the manifest
				// just built.
				book.ClearCatalogCache();

				string bookFile = SafeIO.Combine(book.m_location, SingleFileName);
				if (reportingLevel >= ReportingLevel.Detail)
					Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture,
						"{0} : Preparing book compressed file : {1}", DateTime.Now, bookFile));

				FileSystemBook dict = book.GetBookDef();
				using (FileStream stream = SafeIO.Open(bookFile, FileMode.Create))
				{
					using (BinaryWriter writer = new BinaryWriter(stream))
					{
						BookHeader info = new BookHeader("SFB", 3);
						info.WriteHeader(writer);

						long startPosition = stream.Position;
						foreach (FileIndex.FileObject file in dict.Files.FileObjects)
						{
							// Each file is placed by its catalog position, not by write order.
							stream.Position = startPosition + file.Position;
							byte[] bytes = SafeIO.ReadAllBytes(
								SafeIO.Combine(book.m_location, file.Name));
							stream.Write(bytes, 0, bytes.Length);
						}
					}
				}
				// Originals are deleted only after the container stream has been closed.
				foreach (FileIndex.FileObject file in dict.Files.FileObjects)
				{
					SafeIO.DeleteFile(SafeIO.Combine(book.m_location, file.Name));
				}
				// Cleared again because the files the cached catalog referred to are now gone.
				book.ClearCatalogCache();

				return success;
			}

			public bool HandleCompressError(Exception e)
			{
				if (reportingLevel >= ReportingLevel.Summary)
					Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture,
						"{0} : {1}", DateTime.Now, e.Message));
				return provider.OnCompressProgress(new LibraryProgressEventArgs(e));
			}
		}

		private sealed class TranslationCollector
		{
			public System.Collections.Generic.Dictionary<string, string> translations;

			public void AddTranslation(ITranslation tr)
			{
				// Add throws on a duplicate key, which the case-insensitive comparer makes match
				// across case.
				translations.Add(tr.LanguageCode, tr.TranslatedValue);
			}
		}
	}
}
