/*
 * Models one directory of publisher folders, together with the settings that say what kind of
 * library it is (local, browse, cached or remote) and how it syncs. Both constructors load those
 * settings from a RemoteLibrarySettings store in the resolved directory, unless the directory is
 * offline, and then set up a FileCache over remote.config that decides when the cached publisher
 * collection must be rebuilt. Verification and sync times for publishers and books are kept in the
 * same store. Prepare, Sync, Expand and Compress run through the Manager's logging wrapper and
 * walk the publishers one by one. After preparing or syncing, the publisher list file is rebuilt
 * from the folders on disk, keeping hidden-title markers taken from the previous list.
 */
namespace Zallara.GalsaRen.Provider.Persist
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Globalization;
	using System.IO;
	using System.Net.NetworkInformation;
	using System.Text;
	using System.Text.RegularExpressions;

	using Zallara.GalsaRen.Exceptions;
	using Zallara.GalsaRen.Dom;

	using Localization;
	using Archive;
	using FileAccessChecks;

	using Zallara.GalsaRen.Common;
	using Zallara.GalsaRen.Content;
	using Zallara.GalsaRen.Content.File;

	/// <summary>
	/// Represents the contents of a directory. Each directory manifests as a single 
	/// instance of this class.
	/// </summary>
	public sealed class Library : IPersistLibrary
	{
		/// <summary>
		/// FileListName is written and read in the provider's encoding. XFileListName is the UTF-8
		/// listing, chosen wherever Provider.UseUnicodeListings is set.
		/// </summary>
		private const string FileListName = "man.lst";
		private const string XFileListName = "man.lstx";
		/// <summary>
		/// Matches any character that is neither a word character nor a hyphen.
		/// IsValidPublisherListing rejects a listing whose record name contains one: "acme-books"
		/// passes, while "acme books" fails on the space.
		/// </summary>
		internal const string InvalidNamePattern = @"[^\w-]";

		/// <summary>
		/// Set directly only by the public constructor. The internal constructor leaves it null,
		/// and the Provider property fills it lazily from the manager.
		/// </summary>
		private FileProvider provider;
		/// <summary>
		/// Only the public constructor sets this to true.
		/// </summary>
		private bool browseOnly;

		/// <summary>
		/// Kept exactly as given, because manager.Libraries looks libraries up by this string for
		/// Disable, Enable, MoveUp and MoveDown. resolvedLocation is the path used for all file
		/// access.
		/// </summary>
		private string location;
		private string resolvedLocation;

		/// <summary>
		/// Cached collection. Publishers rebuilds it when it is null or no longer IsValid, and
		/// Refresh clears it.
		/// </summary>
		private PublisherCollection publishers;
		/// <summary>
		/// Null until Offline is first read. After that the value is fixed, unless the internal
		/// setter replaces it.
		/// </summary>
		private bool? offlineCache;

		private Manager manager;

		private LibraryType libraryType;
		private SyncType syncType;
		/// <summary>
		/// Three states: null means not probed yet, and false or true is the cached probe result.
		/// Setting SyncLocation returns it to null.
		/// </summary>
		private bool? validSyncLocation;
		private string syncLocation = string.Empty;
		private int updateIntervalMinutes;
		private int purgeAfterMinutes;
		private const int MinimumUpdateIntervalMinutes = 1 * 24 * 7 * 60;
		private const int MaximumUpdateIntervalMinutes = 1 * 24 * 7 * 60 * 52;
		/// <summary>
		/// Stays null when Offline was true during construction. Save skips writing to it in that
		/// case.
		/// </summary>
		private RemoteLibrarySettings libraryCache;
		/// <summary>
		/// monitor and cacheExpiry are both rebuilt by SetMonitor and both consulted by IsValid.
		/// </summary>
		private FileCache monitor;
		private DateTime cacheExpiry;
		/// <summary>
		/// Set after a non-syncing download attempt, so the remote list is fetched at most once
		/// until Refresh clears the flag.
		/// </summary>
		private bool remoteConfigurationRetrieved;

		/// <summary>
		/// Manager-owned constructor. Reading Offline here fixes offlineCache for the instance's
		/// lifetime. When online, it passes Local (if the manager has no provider) or the
		/// provider's DefaultLibraryType to the settings store, then copies the stored type, sync
		/// type, location, update interval and purge interval into fields.
		/// </summary>
		internal Library(string libraryDirectory, Manager manager)
		{
			this.manager = manager;

			this.location = libraryDirectory;
			this.resolvedLocation = Utility.GetResolvedPath(libraryDirectory);

			if (!this.Offline)
			{
				this.libraryCache = new RemoteLibrarySettings(this.resolvedLocation, manager.Provider == null ? LibraryType.Local : manager.Provider.DefaultLibraryType);
				this.libraryType = this.libraryCache.LibraryType;
				this.syncType = this.libraryCache.SyncType;
				this.syncLocation = this.libraryCache.Location;
				this.updateIntervalMinutes = this.libraryCache.UpdateIntervalMinutes;
				this.purgeAfterMinutes = this.libraryCache.PurgeAfterMinutes;

				SetMonitor();
			}
		}

		/// <summary>
		/// Stand-alone constructor used for browsing, with no manager attached. Because manager is
		/// null, IsRemote and IsLocal both return true, and SetMonitor computes a time-based expiry
		/// for any type other than Local or Browse.
		/// </summary>
		public Library(string libraryDirectory, FileProvider provider)
		{
			this.provider = provider;

			this.location = libraryDirectory;
			this.resolvedLocation = Utility.GetResolvedPath(libraryDirectory);
			this.browseOnly = true;

			if (!this.Offline)
			{
				this.libraryCache = new RemoteLibrarySettings(this.resolvedLocation, provider == null ? LibraryType.Local : provider.DefaultLibraryType);
				this.libraryType = this.libraryCache.LibraryType;
				this.syncType = this.libraryCache.SyncType;
				this.syncLocation = this.libraryCache.Location;
				this.updateIntervalMinutes = this.libraryCache.UpdateIntervalMinutes;
				this.purgeAfterMinutes = this.libraryCache.PurgeAfterMinutes;

				SetMonitor();
			}
		}

		/// <summary>
		/// True only while cacheExpiry lies in the future and the monitor's ValidateDirectory check
		/// with an empty string passes. Publishers rebuilds the collection when the collection
		/// reports itself invalid.
		/// </summary>
		internal bool IsValid
		{
			get
			{
				return this.cacheExpiry > DateTime.UtcNow &&
					this.monitor.ValidateDirectory (string.Empty);
			}
		}

		internal DateTime CacheExpiry
		{
			get { return this.cacheExpiry; }
		}

		/// <summary>
		/// Resets the expiry to DateTime.MaxValue, so Local and Browse libraries, and any library
		/// while its manager is syncing, never expire by time. Otherwise the expiry is
		/// LastVerifiedTime plus updateIntervalMinutes. For example, last verified at 10:00 with a
		/// 60-minute interval gives 11:00. It is called only from the constructors and Save, so a
		/// new interval takes effect only after Save.
		/// </summary>
		private void SetMonitor ()
		{
			this.monitor = new FileCache (
				null,
				new string[] { Path.Combine (this.resolvedLocation, "remote.config") });
			this.cacheExpiry = DateTime.MaxValue;

			if (this.ResolvedLibraryType != LibraryType.Local && this.ResolvedLibraryType != LibraryType.Browse)
			{
				if (this.manager == null || !this.manager.Syncing)
				{
					this.cacheExpiry = this.LastVerifiedTime.AddMinutes (this.updateIntervalMinutes);
				}
			}
		}

		/// <summary>
		/// Iterator, so ResolvedPublisherListFileName is read when the sequence is enumerated, not
		/// when the property is fetched.
		/// </summary>
		internal IEnumerable<string> DependencyFiles
		{
			get
			{
				yield return Path.Combine (this.resolvedLocation, "remote.config");
				yield return Path.Combine (this.resolvedLocation, this.ResolvedPublisherListFileName);
			}
		}

		internal Manager Manager
		{
			get { return this.manager; }
		}

		/// <summary>
		/// Retrieve the <see cref="Publisher"/> that is contained in the library.
		/// </summary>
		public PublisherCollection Publishers
		{
			get
			{
				// The lock makes the null-or-invalid check and the rebuild happen as one step, so
				// concurrent readers do not each build their own collection.
				lock (this)
				{
					if (this.publishers == null || !this.publishers.IsValid)
					{
						this.publishers = new PublisherCollection (this);
					}

					return this.publishers;
				}
			}
		}

		internal bool IsBrowseOnly
		{
			get { return this.browseOnly; }
		}

		/// <summary>
		/// With no manager, both IsRemote and IsLocal are true. While syncing, exactly one of them
		/// holds, depending on whether syncType is Full. Outside syncing, Remote gives IsRemote
		/// only, Local or Cached give IsLocal only, and Browse gives neither.
		/// </summary>
		internal bool IsRemote
		{
			get
			{
				return this.manager == null ||
					(this.manager.Syncing && this.syncType == SyncType.Full) ||
					(!this.manager.Syncing && this.ResolvedLibraryType == LibraryType.Remote);
			}
		}

		internal bool IsLocal
		{
			get
			{
				return this.manager == null ||
					(this.manager.Syncing && this.syncType != SyncType.Full) ||
					(!this.manager.Syncing && this.ResolvedLibraryType != LibraryType.Remote && this.ResolvedLibraryType != LibraryType.Browse);
			}
		}

		internal FileProvider Provider
		{
			get
			{
				// Fetched lazily, because the internal constructor never sets provider.
				if (this.provider == null && this.manager != null)
				{
					this.provider = this.manager.Provider;
				}
				return this.provider;
			}
		}

		internal string ResolvedPublisherListFileName
		{
			get
			{
				// With no provider, or with unicode listings off, the listing is man.lst;
				// otherwise it is man.lstx.
				return (this.Provider == null || !this.Provider.UseUnicodeListings)
					? Library.FileListName
					: Library.XFileListName;
			}
		}

		/// <summary>
		/// Retrieve the instance of <see cref="Uri"/> that represents the location where .
		/// this library is sourced remotely. Value may be specified as UNC path, file sys.
		/// tem path or .NET <see cref="WebRequest"/> supported URI.
		/// </summary>
		public Uri SyncUri
		{
			// May be null, as the null check in SynchronizeLibrary's trace allows.
			get { return Utility.GetValidUri (this.syncLocation); }
		}

		internal bool IsValidSyncLocation
		{
			get
			{
				// False whenever syncType is None or the provider is offline. Otherwise the remote
				// list file is probed once and the outcome is cached in validSyncLocation.
				bool result = false;

				if (this.syncType != SyncType.None && !this.Provider.IsOffline)
				{
					if (!this.validSyncLocation.HasValue)
					{
						//	If we don't check this, the FileDownload subsystem will throw lots of errors.
						//	It also means if the remote config is updated on the server and it is not cached locally, the Library will attempt to download.

						Uri uri = Utility.GetValidUri(this.SyncUri, this.ResolvedPublisherListFileName);
						if (uri == null)
						{
							this.validSyncLocation = false;
						}
						else
						{
							// Uses a threshold of one day ago. Success or NotModified counts as
							// valid when no data came back; when data did come back, it is decoded
							// and every record name is checked. FileNotFound counts as invalid.
							// Any other result leaves the field null, so this call returns false
							// and the next call probes again.
							switch (this.Provider.FileDownload.DownloadIfModified(uri, DateTime.UtcNow.AddDays(-1)))
							{
								case FileDownloader.DownloadResult.Success:
								case FileDownloader.DownloadResult.NotModified:
									{
										//	We could just check for the existence of the remote config file, but we may as well do something useful with it.
										//	Other processes may rely on the remote config being valid and present too.
										if (this.Provider.FileDownload.Data == null)
										{
											this.validSyncLocation = true;
										}
										else
										{
											// Decodes with UTF-8 for unicode listings and with the
											// provider's own encoding otherwise, the same choice
											// used when the list file is written.
											string publisherListFileData = this.Provider.UseUnicodeListings ? System.Text.Encoding.UTF8.GetString(Provider.FileDownload.Data) : this.Provider.Encoding.GetString(Provider.FileDownload.Data);
											this.validSyncLocation = IsValidPublisherListing(publisherListFileData);
										}
									}
									break;

								case FileDownloader.DownloadResult.FileNotFound:
									this.validSyncLocation = false;
									break;
							}
						}
					}

					// A probe that is still null counts as invalid.
					result = this.validSyncLocation.HasValue && this.validSyncLocation.Value;
				}

				return result;
			}
		}

		internal LibraryType ResolvedLibraryType
		{
			get
			{
				// When the provider's ForceDefaultLibraryType is set, its DefaultLibraryType
				// overrides the stored type everywhere the resolved type is read.
				return this.Provider == null || !this.Provider.ForceDefaultLibraryType
					? this.libraryType
					: this.Provider.DefaultLibraryType;
			}
		}

		/// <summary>
		/// Local and Browse can always be prepared. Cached can be prepared only when book content
		/// is excluded. Remote never can.
		/// </summary>
		internal bool IsPreparable (bool includeBookContent)
		{
			return (this.ResolvedLibraryType == LibraryType.Local || this.ResolvedLibraryType == LibraryType.Browse
				|| (this.ResolvedLibraryType == LibraryType.Cached && !includeBookContent));
		}

		/// <summary>
		/// A directory qualifies if it has a remote config, a list file for the provider's listing
		/// mode, or any immediate subdirectory holding man.def. The subdirectory scan runs only
		/// when the first two checks fail. provider is dereferenced, so it must not be null.
		/// </summary>
		public static bool IsValidLibrary(string directory, FileProvider provider)
		{
			bool result = RemoteLibrarySettings.HasRemoteConfig(directory)
				|| SafeIO.FileExists(Path.Combine(directory, provider.UseUnicodeListings ? Library.XFileListName : Library.FileListName));

			if (!result)
			{
				foreach (string subdir in SafeIO.GetDirectories(directory))
				{
					if (SafeIO.FileExists(Path.Combine(subdir, "man.def")))
					{
						result = true;
						break;
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Only the list file counts here; remote.config and man.def folders are not consulted.
		/// </summary>
		public static bool IsValidIndexedLibrary(string directory, FileProvider provider)
		{
			return SafeIO.FileExists(Path.Combine(directory, provider.UseUnicodeListings ? Library.XFileListName : Library.FileListName));
		}

		/// <summary>
		/// The library-level entry is keyed by two empty strings. A library never verified reads as
		/// DateTime.MinValue, so SetMonitor's expiry becomes MinValue plus the interval, which is
		/// already past, and IsValid is false.
		/// </summary>
		private DateTime LastVerifiedTime
		{
			get { return this.libraryCache.GetLastCheckedTimeUtc(string.Empty, string.Empty, DateTime.MinValue); }
			set { this.libraryCache.SetLastVerified(string.Empty, string.Empty, value); }
		}

		/// <summary>
		/// Publisher entries use the publisher code with an empty book code. Book entries use both
		/// codes.
		/// </summary>
		internal void SetPublisherVerified(Publisher publisher, DateTime lastVerifiedTime)
		{
			if (publisher != null)
			{
				this.libraryCache.SetLastVerified(publisher.PublisherCode, string.Empty, lastVerifiedTime);
			}
		}

		/// <summary>
		/// The Synced variants record through SetLastSynced, while the Verified variants record through
		/// SetLastVerified.
		/// </summary>
		internal void SetPublisherSynced(Publisher publisher, DateTime lastSyncedTime)
		{
			if (publisher != null)
			{
				this.SetPublisherCodeSynced(publisher.PublisherCode, lastSyncedTime);
			}
		}

		/// <summary>
		/// Null or empty codes are ignored, so a publisher entry can never land on the
		/// library-level key made of two empty strings.
		/// </summary>
		internal void SetPublisherCodeSynced(string publisher, DateTime lastSyncedTime)
		{
			if (!string.IsNullOrEmpty(publisher))
			{
				this.libraryCache.SetLastSynced(publisher, string.Empty, lastSyncedTime);
			}
		}

		internal void SetBookVerified(Book book, DateTime lastVerifiedTime)
		{
			if (book != null)
			{
				this.libraryCache.SetLastVerified(book.PublisherCode, book.BookCode, lastVerifiedTime);
			}
		}

		internal void SetBookSynced(Book book, DateTime lastSyncedTime)
		{
			if (book != null)
			{
				this.SetBookSyncedByCode(book.PublisherCode, book.BookCode, lastSyncedTime);
			}
		}

		/// <summary>
		/// Both codes are required. Without both, the call does nothing.
		/// </summary>
		internal void SetBookSyncedByCode(string publisher, string book, DateTime lastSyncedTime)
		{
			if (!string.IsNullOrEmpty(publisher) && !string.IsNullOrEmpty(book))
			{
				this.libraryCache.SetLastSynced(publisher, book, lastSyncedTime);
			}
		}

		/// <summary>
		/// DateTime.MinValue stands for "never" whenever the book or its codes are missing, and it
		/// is also the default the store is asked for.
		/// </summary>
		internal DateTime GetBookVerified(Book book)
		{
			if (book == null)
			{
				return DateTime.MinValue;
			}
			else
			{
				return this.GetBookVerifiedByCode(book.PublisherCode, book.BookCode);
			}
		}

		internal DateTime GetBookVerifiedByCode(string publisher, string book)
		{
			if (!string.IsNullOrEmpty(publisher) && !string.IsNullOrEmpty(book))
			{
				return this.libraryCache.GetLastCheckedTimeUtc(publisher, book, DateTime.MinValue);
			}
			else
			{
				return DateTime.MinValue;
			}
		}

		/// <summary>
		/// Reads the store's last-modified time rather than the last-checked time used by the
		/// Verified getters.
		/// </summary>
		internal DateTime GetBookStoredTime(Book book)
		{
			if (book == null)
			{
				return DateTime.MinValue;
			}
			else
			{
				return this.libraryCache.GetLastModifiedTimeUtc(book.PublisherCode, book.BookCode, DateTime.MinValue);
			}
		}

		/// <summary>
		/// Reads the last-checked time from the publisher-level key, which uses an empty book code.
		/// </summary>
		internal DateTime GetPublisherVerified(Publisher publisher)
		{
			if (publisher == null)
			{
				return DateTime.MinValue;
			}
			else
			{
				return this.libraryCache.GetLastCheckedTimeUtc(publisher.PublisherCode, string.Empty, DateTime.MinValue);
			}
		}

		internal DateTime GetPublisherStoredTime(Publisher publisher)
		{
			if (publisher == null)
			{
				return DateTime.MinValue;
			}
			else
			{
				return this.GetPublisherCodeTime(publisher.PublisherCode);
			}
		}

		/// <summary>
		/// Shared by GetPublisherStoredTime and RefreshPublishers. It returns MinValue for an empty
		/// code, and RefreshPublishers treats that as "not yet stamped".
		/// </summary>
		internal DateTime GetPublisherCodeTime(string publisher)
		{
			if (string.IsNullOrEmpty(publisher))
			{
				return DateTime.MinValue;
			}
			else
			{
				return this.libraryCache.GetLastModifiedTimeUtc(publisher, string.Empty, DateTime.MinValue);
			}
		}

		/// <summary>The book's time in the synced list, which SetBookSyncedByCode stamps.</summary>
		internal DateTime GetBookCodeTime(string publisher, string book)
		{
			// Unlike the other getters, it does not check for null or empty codes before querying
			// the store.
			return this.libraryCache.GetLastModifiedTimeUtc(publisher, book, DateTime.MinValue);
		}

		/// <summary>
		/// book must not be null; it is dereferenced without a check, unlike the Set and Get
		/// counterparts.
		/// </summary>
		internal void ClearBookVerified(Book book)
		{
			this.libraryCache.RemoveEntries(book.PublisherCode, book.BookCode);
		}

		/// <summary>
		/// publisher must not be null. The store is asked to remove entries under the publisher
		/// code, with null passed as the book code.
		/// </summary>
		internal void ClearPublisherVerified(Publisher publisher)
		{
			this.libraryCache.RemoveEntries(publisher.PublisherCode, null);
		}

		/// <summary>
		/// Walks every record of the parsed listing and stops at the first name containing a
		/// character outside word characters and hyphens. An empty listing has no records and is
		/// therefore valid.
		/// </summary>
		internal static bool IsValidPublisherListing(string publisherListString)
		{
			Csv publisherList = new Csv(publisherListString, false);
			while (publisherList.More)
			{
				if (Regex.IsMatch(publisherList.Record.Name, InvalidNamePattern))
				{
					return false;
				}
				publisherList.Next();
			}
			return true;
		}

		/// <summary>
		/// Returns false straight away when IsPreparable rejects this library. Otherwise each
		/// publisher read from disk prepares its content. Results are ANDed together, so one
		/// failure marks the whole run false while the loop continues. The loop stops early if the
		/// provider works offline and throws CancelledException if the provider is cancelled. The
		/// list file is written only if every publisher succeeded.
		/// </summary>
		internal bool PrepareLibrary(bool includeBookContent)
		{
			#region Trace

			if (this.Manager.ReportingLevel >= ReportingLevel.AllSyncActivity)
			{
				Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : Preparing Library : {1}", DateTime.Now, this.resolvedLocation));
			}

			#endregion

			bool result = true;

			if (!this.IsPreparable (includeBookContent))
			{
				#region Trace

				if (this.Manager.ReportingLevel >= ReportingLevel.Error)
				{
					Trace.TraceInformation (string.Format(CultureInfo.CurrentCulture, "{0} : Unable to Prepare Library : {1}", DateTime.Now, this.resolvedLocation));
				}

				#endregion

				return false;
			}

			#region Create list

			// The static ListPublishers builds a fresh collection straight from disk. It is called
			// again for the listing, so the listing reflects folders as they are after
			// preparation.
			foreach (Publisher publisher in Library.ListPublishers(this.resolvedLocation, this.Provider))
			{
				if (this.Provider.WorkOffline)
				{
					break;
				}
				else if (this.Provider.Cancelled)
				{
					throw new CancelledException();
				}

				result &= publisher.PrepareContent(includeBookContent);
			}

			#endregion
			#region Create a list file if needed.

			if (result)
			{
				Csv csvPublisherList = this.ListPublishers(Library.ListPublishers(this.resolvedLocation, this.Provider), true);
				result &= this.SyncData (csvPublisherList.Content, this.ResolvedPublisherListFileName, "publisher list", this.Provider.UseUnicodeListings ? Encoding.UTF8 : this.Provider.Encoding);
			}

			#endregion

			return result;
		}

		/// <summary>
		/// Writes data to the named file, or deletes the file when data is empty, inside
		/// Manager.RunWithRetry. The error handler reports the exception through OnPrepareProgress
		/// and hands that call's return value back to RunWithRetry. The result is false if the
		/// provider went offline during the step.
		/// </summary>
		private bool SyncData (string data, string fileName, string friendlyFileName, Encoding encoding)
		{
			string filePath = Path.Combine(this.resolvedLocation, fileName);

			Manager.RetryableStep activityAction = delegate ()
				{
					this.Provider.OnPrepareProgress(
						new LibraryProgressEventArgs (InstallerStrings.Description_Provider_Preparing, new object[] { this.resolvedLocation }));

					#region Trace

					if (this.manager.ReportingLevel >= ReportingLevel.AllActivity)
					{
						Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : Preparing Library {1}: {2}", DateTime.Now, friendlyFileName, filePath));
					}

					#endregion

					if (!string.IsNullOrEmpty(data))
					{
						SafeIO.WriteAllText(filePath, data, encoding);
					}
					else if (SafeIO.FileExists(filePath))
					{
						SafeIO.DeleteFile(filePath);
					}
					return true;
				};

			Manager.ErrorHandler errorAction = delegate (Exception ex)
				{
					#region Trace

					if (this.manager.ReportingLevel >= ReportingLevel.Error)
					{
						Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : Preparing Library {1} error : {2}", DateTime.Now, friendlyFileName, ex.Message));
					}

					#endregion

					return this.Provider.OnPrepareProgress(new LibraryProgressEventArgs(ex));
				};

			bool result = this.Manager.RunWithRetry(activityAction, errorAction);

			return result && !this.Provider.WorkOffline;
		}

		/// <summary>
		/// Builds one CSV record per publisher whose folder exists. When a previous listing can be
		/// read, its hidden markers are carried over onto the new descriptions and translations.
		/// </summary>
		private Csv ListPublishers(PublisherCollection publishers, bool useCache)
		{
			Csv list = new Csv();

			// With unicode listings on and only man.lst present, the old listing is copied to
			// man.lstx, re-encoded as UTF-8, so that ReadPublisherList finds a previous listing in
			// the current format.
			if (this.Provider.UseUnicodeListings && !SafeIO.FileExists(Path.Combine(this.resolvedLocation, Library.XFileListName)) && SafeIO.FileExists(Path.Combine(this.resolvedLocation, Library.FileListName)))
			{
				string manData = SafeIO.ReadAllText(Path.Combine(this.resolvedLocation, Library.FileListName), this.Provider.Encoding);
				SafeIO.WriteAllText(Path.Combine(this.resolvedLocation, Library.XFileListName), manData, Encoding.UTF8);
			}

			// Names compare case-insensitively. Because Dictionary.Add throws on duplicate keys, a
			// previous listing holding two names that differ only by case raises
			// ArgumentException.
			Dictionary<string, PublisherCollection.PublisherRecordInfo> cachedPublishers = new Dictionary<string, PublisherCollection.PublisherRecordInfo>(StringComparer.OrdinalIgnoreCase);

			if (useCache)
			{
				Csv manifest = this.ReadPublisherList(false);
				if (manifest != null)
				{
					while (manifest.More)
					{
						// Only names that are usable as paths and whose folder still exists are
						// kept from the previous listing.
						if (manifest.Record.Name.IndexOfAny(Path.GetInvalidPathChars()) < 0 &&
							SafeIO.DirectoryExists(Path.Combine(this.resolvedLocation, manifest.Record.Name)))
						{
							cachedPublishers.Add(manifest.Record.Name, new PublisherCollection.PublisherRecordInfo(manifest.Record));
						}
						manifest.Next();
					}
				}
			}

			foreach (Publisher publisher in publishers)
			{
				if (SafeIO.DirectoryExists(SafeIO.Combine(this.resolvedLocation, publisher.PublisherCode)))
				{
					PublisherCollection.PublisherRecordInfo manifest = cachedPublishers.ContainsKey(publisher.PublisherCode) ? cachedPublishers[publisher.PublisherCode] : null;

					CsvRecord publisherListItem = null;
					publisherListItem = new CsvRecord();
					// The name is lower-cased with the invariant culture, so "Acme" is listed as
					// "acme" on any machine.
					publisherListItem.Name = publisher.PublisherCode.ToLowerInvariant();

					string publisherDescription = publisher.PublisherDescription;
					// When the previous listing marked this publisher hidden, the new description
					// gets a "|" prefix unless IsHiddenTitle already reports it hidden. When the
					// previous listing did not mark it hidden, or there is no previous listing, a
					// description that IsHiddenTitle reports hidden loses its first character.
					bool publisherLocked = manifest != null && Publisher.IsHiddenTitle(manifest.DefaultDescription);

					if (publisherLocked)
					{
						if (!Publisher.IsHiddenTitle(publisherDescription))
						{
							publisherDescription = publisherDescription.Insert(0, "|");
						}
					}
					else if (Publisher.IsHiddenTitle(publisherDescription))
					{
						publisherDescription = publisherDescription.Remove(0, 1);
					}

					publisherListItem.AddField (publisherDescription);

					if (publisher.PublisherDescriptionTranslations.Count > 0)
					{
						#region If there's Publisher translations, list in 2nd and 3rd fields.

						// The record's fields are the name, the description, two empty fields, and
						// then all translations packed into one field.
						publisherListItem.AddField(string.Empty);
						publisherListItem.AddField(string.Empty);

						// Each translation becomes a "code=value" field of a nested record whose
						// content fills the last field. For example, a previous "de" entry of
						// "|Alt" with a new value of "Verlag" gives "de=|Verlag".
						CsvRecord translations = new CsvRecord();
						foreach (Translation translation in publisher.PublisherDescriptionTranslations)
						{
							string sanitisedTranslation = translation.TranslatedValue;

							// Only languages already present in the previous listing have their
							// "|" marker adjusted. New languages keep their value unchanged.
							if (manifest != null && manifest.translations.Contains(translation.LanguageCode))
							{
								if (Publisher.IsHiddenTitle(manifest.translations[translation.LanguageCode]))
								{
									if (!sanitisedTranslation.StartsWith("|", StringComparison.OrdinalIgnoreCase))
									{
										sanitisedTranslation = sanitisedTranslation.Insert(0, "|");
									}
								}
								else
								{
									if (sanitisedTranslation.StartsWith("|", StringComparison.OrdinalIgnoreCase))
									{
										sanitisedTranslation = sanitisedTranslation.Remove(0, 1);
									}
								}
							}

							translations.AddField (translation.LanguageCode + "=" + sanitisedTranslation);
						}
						publisherListItem.AddField(translations.Content);

						#endregion
					}

					list.Add(publisherListItem);
				}
			}

			return list;
		}

		/// <summary>
		/// Creates a throwaway Library over the same directory, with a new Manager, forced to Local
		/// type and no syncing. This makes the PublisherCollection describe the folders on disk as
		/// a local library would see them.
		/// </summary>
		private static PublisherCollection ListPublishers(string libraryDirectory, FileProvider provider)
		{
			Library library = new Library(libraryDirectory, new Manager(provider, null));
			library.LibraryType = LibraryType.Local;
			library.SyncType = SyncType.None;

			return new PublisherCollection(library, true);
		}

		#region Sync

		/// <summary>
		/// SyncType.None counts as success with nothing done. An offline library, or an invalid
		/// sync location, returns false after a trace. Otherwise every publisher is synced, and the
		/// results are ANDed. The listing is rewritten both on normal completion and before a
		/// CancelledException is rethrown, but only when everything so far succeeded and the
		/// provider is still online.
		/// </summary>
		internal bool SynchronizeLibrary ()
		{
			bool result = false;
			try
			{
				if (this.SyncType == SyncType.None)
				{
					result = true;
				}
				else if (this.Offline)
				{
					#region Trace

					if (this.manager.ReportingLevel >= ReportingLevel.Error)
					{
						Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : Not Synchronizing offline Library : {1} from {2}", DateTime.Now, this.resolvedLocation, this.syncLocation));
					}

					#endregion
				}
				else if (!this.IsValidSyncLocation)
				{
					#region Trace

					if (this.manager.ReportingLevel >= ReportingLevel.Error)
					{
						Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : Not Synchronizing invalid Library : {1} from {2}", DateTime.Now, this.resolvedLocation, this.syncLocation));
					}

					#endregion
				}
				else
				{
					result = true;

					#region Trace

					if (this.manager.ReportingLevel >= ReportingLevel.AllSyncActivity)
					{
						Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : Synchronizing Library : {1} from {2} ; librarytype : {3} ; synctype : {4} ; purgeinterval : {5}", DateTime.Now, this.resolvedLocation, this.SyncUri == null ? string.Empty : this.SyncUri.AbsoluteUri, this.LibraryType.ToString(), this.SyncType.ToString(), this.PurgeIntervalMinutes.ToString(CultureInfo.InvariantCulture)));
					}

					#endregion

					// Refresh runs first so that Publishers is rebuilt and the remote list may be
					// downloaded again. RefreshPublishers then compares folders against that fresh
					// collection.
					this.Refresh();
					this.RefreshPublishers();

					foreach (Publisher publisher in this.Publishers)
					{
						if (this.Provider.WorkOffline)
						{
							break;
						}
						else if (this.Provider.Cancelled)
						{
							throw new CancelledException();
						}

						result &= publisher.SyncContent(false);
					}
				}
			}
			catch (CancelledException)
			{
				if (result && !this.Provider.WorkOffline)
				{
					this.WritePublisherListing();
				}
				throw;
			}

			if (result && !this.Provider.WorkOffline)
			{
				this.WritePublisherListing();
			}

			return result && !this.Provider.WorkOffline;
		}

		/// <summary>
		/// Applies only to Full sync. A folder becomes a deletion candidate when it is absent from
		/// Publishers and has a definition file, so folders without one are never touched.
		/// Candidates are collected before any deletion, so the directory listing is not changed
		/// while it is being enumerated.
		/// </summary>
		private void RefreshPublishers()
		{
			if (this.SyncType == SyncType.Full && SafeIO.DirectoryExists(this.resolvedLocation))
			{
				List<string> publishersToDelete = new List<string>();
				foreach (string publisherDir in SafeIO.GetDirectories(this.resolvedLocation))
				{
					if (!this.Publishers.Contains(Path.GetFileName(publisherDir)) && Publisher.HasDefinitionFile(publisherDir))
					{
						publishersToDelete.Add(publisherDir);
					}
				}

				foreach (string publisherDir in publishersToDelete)
				{
					string publisherCode = Path.GetFileName(publisherDir);
					DateTime lastSynced = GetPublisherCodeTime(publisherCode);
					// The first time a folder is seen missing remotely, it is stamped with the
					// current time and kept, which starts its purge countdown.
					if (lastSynced == DateTime.MinValue)
					{
						lastSynced = DateTime.UtcNow;
						SetPublisherCodeSynced(publisherCode, lastSynced);
					}

					// A negative purge interval disables purging. For example, with 1440 minutes
					// and a first stamp at 09:00, the folder is removed by the first sync at or
					// after 09:00 the next day. With 0 minutes it goes in the same pass that
					// stamped it.
					if (this.purgeAfterMinutes >= 0 && lastSynced.AddMinutes(this.purgeAfterMinutes) <= DateTime.UtcNow)
					{
						#region Trace

						if (this.Manager.ReportingLevel >= ReportingLevel.AllActivity)
						{
							Trace.TraceInformation (string.Format(CultureInfo.CurrentCulture, "{0} : Publisher at location {1} not on remote server, removing", DateTime.Now, publisherDir));
						}

						#endregion

						// A Zallara IOException from deleting one folder is traced, and the
						// remaining candidates are still processed. The purge is recorded with the
						// manager only after a successful delete.
						try
						{
							SafeIO.DeleteDirectory (publisherDir, true);
							this.manager.AddChange (Manager.ChangeKind.Purged, publisherCode, publisherCode, string.Empty, string.Empty);
						}
						catch (Zallara.GalsaRen.Exceptions.IOException ex)
						{
							if (Zallara.GalsaRen.Provider.Tracing.TraceSwitch.TraceError)
							{
								Common.Tracing.TraceCall (TraceLevel.Error, ex.Message); 
							}

							if (this.Manager.ReportingLevel >= ReportingLevel.Error)
							{
								Trace.TraceInformation ("{0} : {1}", DateTime.Now, ex.Message);
							}
						}
					}
				}
			}
		}

		#endregion
		#region Expand

		/// <summary>
		/// Runs ExpandStep through the manager's logging wrapper under the "Expanding" label.
		/// </summary>
		public bool Expand()
		{
			return this.manager.RunLogged("Expanding", ExpandStep);
		}

		/// <summary>
		/// Same loop as CompressPublishers: results are ANDed across publishers, the loop stops
		/// when the provider works offline, CancelledException is thrown on cancellation, and the
		/// method returns false if the run ended offline.
		/// </summary>
		internal bool ExpandPublishers(FileProvider provider, ReportingLevel reportingLevel)
		{
			bool result = true;

			if (reportingLevel >= ReportingLevel.AllSyncActivity)
			{
				Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : Expanding Library : {1}", DateTime.Now, this.resolvedLocation));
			}

			foreach (Publisher publisher in this.Publishers)
			{
				if (provider.WorkOffline)
				{
					break;
				}
				else if (provider.Cancelled)
				{
					throw new CancelledException();
				}

				result &= publisher.ExpandBooks(provider, reportingLevel);
			}

			return result && !provider.WorkOffline;
		}

		#endregion
		#region Compress

		/// <summary>
		/// Runs CompressStep through the manager's logging wrapper under the "Compressing" label.
		/// </summary>
		public bool Compress()
		{
			return manager.RunLogged("Compressing", CompressStep);
		}

		internal bool CompressPublishers(FileProvider provider, ReportingLevel reportingLevel)
		{
			bool result = true;

			if (reportingLevel >= ReportingLevel.AllSyncActivity)
			{
				Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : Compressing Library : {1}", DateTime.Now, this.resolvedLocation));
			}

			foreach (Publisher publisher in this.Publishers)
			{
				if (provider.WorkOffline)
				{
					break;
				}
				else if (provider.Cancelled)
				{
					throw new CancelledException();
				}

				result &= publisher.CompressBooks(provider, reportingLevel);
			}

			return result && !provider.WorkOffline;
		}

		#endregion

		/// <summary>
		/// Rebuilds the listing from folders on disk, reusing the previous listing for hidden
		/// markers.
		/// </summary>
		internal void WritePublisherListing ()
		{
			this.WriteLibraryList(Library.ListPublishers(this.resolvedLocation, this.Provider), true);
		}

		/// <summary>
		/// An empty listing deletes the list file instead of writing an empty one. A Zallara
		/// IOException is only traced, so the caller never learns that the write failed.
		/// </summary>
		private void WriteLibraryList(PublisherCollection publishers, bool useCache)
		{
			Csv list = this.ListPublishers(publishers, useCache);
			try
			{
				if (!string.IsNullOrEmpty(list.Content))
				{
					SafeIO.WriteAllText(Path.Combine(this.resolvedLocation, this.ResolvedPublisherListFileName), list.Content, this.Provider.UseUnicodeListings ? Encoding.UTF8 : this.Provider.Encoding);
				}
				else
				{
					SafeIO.DeleteFile(Path.Combine(this.resolvedLocation, this.ResolvedPublisherListFileName));
				}
			}
			catch (Zallara.GalsaRen.Exceptions.IOException ex)
			{
				if (Zallara.GalsaRen.Provider.Tracing.TraceSwitch.TraceError)
				{
					Common.Tracing.TraceCall(TraceLevel.Error, ex.Message);
				}
			}
		}

		/// <summary>
		/// Downloads at most once per Refresh. It returns NotModified with null data when it skips.
		/// The download runs when syncing a Full library; when a non-syncing Remote library has no
		/// local list file; or when a non-syncing Cached library with an online provider is due.
		/// For example, with a 60-minute interval, verified at 10:00 and checked at 10:30, there is
		/// no download.
		/// </summary>
		private FileDownloader.DownloadResult DownloadRemotePublisherList(out byte[] publisherList)
		{
			FileDownloader.DownloadResult result = FileDownloader.DownloadResult.NotModified;
			publisherList = null;

			try
			{
				if (!this.remoteConfigurationRetrieved)
				{
					Uri publisherListFileSource = Utility.GetValidUri(this.SyncUri, this.ResolvedPublisherListFileName);
					if (publisherListFileSource != null)
					{
						string publisherListFileDestination = SafeIO.Combine(this.resolvedLocation, this.ResolvedPublisherListFileName);
						bool syncing = (this.Manager != null && this.Manager.Syncing);

						if ((syncing && this.SyncType == SyncType.Full) ||
							(!syncing && this.ResolvedLibraryType == LibraryType.Remote && !SafeIO.FileExists(publisherListFileDestination)) ||
							(!syncing && this.ResolvedLibraryType != LibraryType.Local && this.ResolvedLibraryType != LibraryType.Browse && !this.Provider.IsOffline && this.LastVerifiedTime.AddMinutes(this.updateIntervalMinutes) <= DateTime.UtcNow))
						{
							DateTime lastModified = DateTime.MinValue;
							// Outside syncing, the local file's write time is sent so the server
							// can answer NotModified. During syncing, MinValue is kept. An
							// IOException while reading the time also leaves MinValue.
							if (!syncing)
							{
								try
								{
									lastModified = SafeIO.GetLastWriteTime(publisherListFileDestination);
								}
								catch (Zallara.GalsaRen.Exceptions.IOException)
								{
								}
							}

							result = this.Provider.FileDownload.DownloadIfModified(publisherListFileSource, lastModified);
							if (result == FileDownloader.DownloadResult.Success)
							{
								publisherList = this.Provider.FileDownload.Data;
							}

							// Only the non-syncing path touches disk. It saves the file and copies
							// the server's modified time onto it so the next comparison is
							// meaningful, or deletes the local copy when the server reports
							// FileNotFound. It then records the verification time and sets the
							// retrieved flag. During syncing, the data is only returned.
							if (!syncing)
							{
								if (result == FileDownloader.DownloadResult.Success)
								{
									if (!SafeIO.DirectoryExists(this.resolvedLocation))
									{
										SafeIO.CreateDirectory(this.resolvedLocation);
									}

									SafeIO.WriteAllBytes(publisherListFileDestination, publisherList);
									DateTime srcLastModified = this.Provider.FileDownload.LastModified;
									if (srcLastModified != DateTime.MinValue)
									{
										SafeIO.SetLastWriteTime(publisherListFileDestination, srcLastModified);
									}
								}
								else if (result == FileDownloader.DownloadResult.FileNotFound && SafeIO.FileExists(publisherListFileDestination))
								{
									SafeIO.DeleteFile(publisherListFileDestination);
								}

								this.LastVerifiedTime = DateTime.UtcNow;
								this.remoteConfigurationRetrieved = true;
							}
						}
					}
				}
			}
			catch (CancelledException)
			{
			}

			return result;
		}

		/// <summary>
		/// When lookInCache is true, a fresh download, if one occurs, is used in place of the local
		/// file. Otherwise the local list file is read in the listing's encoding. A Zallara
		/// IOException is traced and leads to a null result, which callers must expect.
		/// </summary>
		internal Csv ReadPublisherList(bool lookInCache)
		{
			Csv result = null;

			string publisherList = null;
			string localFile = SafeIO.Combine(this.resolvedLocation, this.ResolvedPublisherListFileName);
			try
			{
				byte[] data = null;
				if (lookInCache)
				{
					this.DownloadRemotePublisherList(out data);
				}

				if (data == null)
				{
					#region Try read local file

					publisherList = SafeIO.ReadAllText(localFile, this.Provider.UseUnicodeListings ? System.Text.Encoding.UTF8 : this.Provider.Encoding);

					#endregion
				}
				else
				{
					publisherList = this.Provider.UseUnicodeListings ? System.Text.Encoding.UTF8.GetString(data) : this.Provider.Encoding.GetString(data);
				}
			}
			catch (Zallara.GalsaRen.Exceptions.IOException ex)
			{
				if (Zallara.GalsaRen.Provider.Tracing.TraceSwitch.TraceError)
				{
					Common.Tracing.TraceCall(TraceLevel.Error, ex.Message);
				}
			}

			if (publisherList != null)
			{
				result = new Csv(publisherList, true);
			}

			return result;
		}

		#region IPersistLibrary Members

		IPersistManager IPersistLibrary.Manager
		{
			get { return this.manager; }
		}

		public LibraryType LibraryType
		{
			get { return this.libraryType; }
			set { this.libraryType = value; }
		}

		public SyncType SyncType
		{
			get { return this.syncType; }
			set { this.syncType = value; }
		}

		public string Location
		{
			get { return this.location; }
		}

		public string ResolvedLocation
		{
			get { return this.resolvedLocation; }
		}

		/// <summary>
		/// Checks only the list file that matches the provider's listing mode; the other format is
		/// ignored.
		/// </summary>
		public bool Indexed
		{
			get { return (this.Provider.UseUnicodeListings && SafeIO.FileExists(Path.Combine(this.resolvedLocation, Library.XFileListName))) || (!this.Provider.UseUnicodeListings && SafeIO.FileExists(Path.Combine(this.resolvedLocation, Library.FileListName))); }
		}

		/// <summary>
		/// Computed once. For a UNC path that is not loopback, the library is offline when no
		/// network is available. When that check does not already mark it offline, the library is
		/// offline if its directory does not exist. A local path such as C:\lib is not UNC, so only
		/// directory existence matters. A path that fails to parse as a URI is traced and falls
		/// through to the directory check.
		/// </summary>
		public bool Offline
		{
			get
			{
				if (!this.offlineCache.HasValue)
				{
					try
					{
						Uri srcUri = new Uri (this.resolvedLocation);
						if (srcUri.IsUnc && !srcUri.IsLoopback)
						{
							this.offlineCache = (!NetworkInterface.GetIsNetworkAvailable());
						}
					}
					catch (UriFormatException ex)
					{
						Common.Tracing.TraceError (Zallara.GalsaRen.Provider.Tracing.TraceSwitch, ex);
					}

					if (!this.offlineCache.HasValue || !this.offlineCache.Value)
					{
						this.offlineCache = !SafeIO.DirectoryExists(this.resolvedLocation);
					}
				}

				return this.offlineCache.Value;
			}
			// Replaces the cached value, which bypasses the network and directory checks.
			internal set
			{
				this.offlineCache = value;
			}
		}

		/// <summary>
		/// Keyed by the unresolved location. With no manager, it reads false and the setter does
		/// nothing. Disable or Enable is called only when the state actually changes.
		/// </summary>
		public bool Disabled
		{
			get { return this.manager != null ? this.manager.Libraries.IsDisabled(this.location) : false; }
			set
			{
				if (this.manager != null && this.manager.Libraries.IsDisabled(this.location) != value)
				{
					if (value)
					{
						this.manager.Libraries.Disable(this.location);
					}
					else
					{
						this.manager.Libraries.Enable(this.location);
					}
				}
			}
		}

		public string SyncLocation
		{
			get { return this.syncLocation; }
			// Clearing validSyncLocation makes the next IsValidSyncLocation read probe the new
			// location.
			set
			{
				this.syncLocation = value;
				this.validSyncLocation = null;
			}
		}

		public int UpdateIntervalMinutes
		{
			get { return this.updateIntervalMinutes; }
			// cacheExpiry is not recomputed here; Save calls SetMonitor to apply the new interval.
			set
			{
				this.updateIntervalMinutes = value;
			}
		}

		public int PurgeIntervalMinutes
		{
			get { return this.purgeAfterMinutes; }
			set { this.purgeAfterMinutes = value; }
		}

		IPersistPublisherCollection IPersistLibrary.Publishers
		{
			get { return this.Publishers; }
		}

		public void IncreasePriority()
		{
			this.manager.Libraries.MoveUp(this.location);
		}

		public void DecreasePriority()
		{
			this.manager.Libraries.MoveDown(this.location);
		}

		public void Remove()
		{
			this.manager.Libraries.Remove(this);
		}

		/// <summary>
		/// Refresh first drops the cached publishers and the download flag, so preparation starts
		/// from the current state.
		/// </summary>
		public bool Prepare(bool includeBookContent)
		{
			this.Refresh();
			return this.manager.RunLogged("Preparing", delegate() { return this.PrepareLibrary(includeBookContent); });
		}

		/// <summary>
		/// The sync summary is written whether or not the sync succeeded.
		/// </summary>
		public bool Sync()
		{
			bool result = this.manager.RunLogged("Synchronizing", SyncStep);
			this.manager.WriteSyncSummary();
			return result;
		}

		/// <summary>
		/// Copies the editable fields into the settings store and recomputes the expiry. Nothing is
		/// stored while the library is offline.
		/// </summary>
		public void Save()
		{
			if (!this.Offline)
			{
				this.libraryCache.LibraryType = this.libraryType;
				this.libraryCache.SyncType = this.syncType;
				this.libraryCache.Location = this.syncLocation;
				this.libraryCache.UpdateIntervalMinutes = this.updateIntervalMinutes;
				this.libraryCache.PurgeAfterMinutes = this.purgeAfterMinutes;

				SetMonitor ();
			}
		}

		/// <summary>
		/// Resets the stored times and then has the manager refresh, so later expiry and
		/// verification checks start over.
		/// </summary>
		public void ClearCache()
		{
			this.libraryCache.ResetTimes();

			if (this.manager != null)
			{
				this.manager.Refresh ();
			}
		}

		/// <summary>
		/// Reset together so that the next Publishers read rebuilds the collection and the next
		/// list read may download again.
		/// </summary>
		public void Refresh()
		{
			this.publishers = null;
			this.remoteConfigurationRetrieved = false;
		}

		/// <summary>
		/// The source library is taken from the first book. Local and Browse libraries accept any
		/// books. A Cached library accepts them only when the source is neither Local nor Browse
		/// and has the same sync URI, or when there are no books. Remote never accepts. Offline or
		/// null input returns false.
		/// </summary>
		public bool CanInstallBooks(IEnumerable<IPersistBook> sourceBooks)
		{
			bool result = false;
			if (!this.Offline && sourceBooks != null)
			{
				IEnumerator<IPersistBook> enumerator = sourceBooks.GetEnumerator();
				IPersistLibrary sourceLibrary = enumerator.MoveNext() ? enumerator.Current.Publisher.Library : null;

				switch (this.ResolvedLibraryType)
				{
					case LibraryType.Local:
						result = true;
						break;
					case LibraryType.Browse:
						result = true;
						break;
					case LibraryType.Cached:
						result = sourceLibrary == null || (sourceLibrary != null && sourceLibrary.LibraryType != LibraryType.Local && sourceLibrary.LibraryType != LibraryType.Browse && Utility.GetValidUri(sourceLibrary.SyncLocation) == this.SyncUri);
						break;
				}

				if (sourceLibrary != null)
				{
					if (result)
					{
						foreach (Book book in sourceBooks)
						{
							// Every book must come from the same library as the first one. The
							// object casts force a reference comparison.
							if ((object)book.Publisher.Library != (object)sourceLibrary)
							{
								result = false;
								break;
							}
						}
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Delegates to the manager, passing this library's resolved location as the target.
		/// </summary>
		public bool InstallBooks(string sourceLibraryLocation, IList<KeyValuePair<string, string>> sourceBooks, bool fullDownload)
		{
			return this.manager.InstallBooks(sourceLibraryLocation, this.ResolvedLocation, sourceBooks, fullDownload);
		}

		#endregion

		/// <summary>
		/// ExpandStep, CompressStep and SyncStep adapt the worker methods to parameterless bool
		/// delegates for RunLogged, supplying the provider and the manager's reporting level.
		/// </summary>
		private bool ExpandStep()
		{
			return this.ExpandPublishers(this.Provider, this.manager.ReportingLevel);
		}

		private bool CompressStep()
		{
			return this.CompressPublishers(this.Provider, this.manager.ReportingLevel);
		}

		private bool SyncStep()
		{
			return this.SynchronizeLibrary();
		}
	}
}
