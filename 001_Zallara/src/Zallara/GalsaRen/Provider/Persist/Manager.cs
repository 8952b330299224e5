/*
 * Runs bulk operations over a collection of libraries: preparing, synchronizing, compressing,
 * expanding, and installing books from one library location into another. Each public operation
 * except InstallBooks wraps a private core loop in RunLogged. RunLogged resets the provider's
 * cancel flag, traces start and completion, and turns a CancelledException into a false result.
 * The core loops walk the libraries in order, stop when the provider works offline, throw when it
 * is cancelled, AND the per-library results together, refresh each library and clear a shared
 * persist cache. Sync then writes and empties a summary of the change records gathered through
 * AddChange.
 */
namespace Zallara.GalsaRen.Provider.Persist
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Globalization;
	using Zallara.GalsaRen.Common;
	using Zallara.GalsaRen.Exceptions;
	using Zallara.GalsaRen.Provider;

	/// <summary>
	/// Holds the provider, the reporting level that gates every trace message, and the change
	/// records that a sync gathers. The library collection is built with a reference back to this
	/// manager.
	/// </summary>
	public sealed class Manager : IPersistManager
	{
		private FileProvider provider;
		private LibraryCollection libraries;
		private bool syncing;
		private ReportingLevel reportingLevel;
		/// <summary>
		/// Fills through AddChange and is emptied only by WriteSyncSummary, so records pile up
		/// until the next summary.
		/// </summary>
		private List<ChangeRecord> syncBookActions = new List<ChangeRecord>();

		public Manager(FileProvider provider, System.Xml.XmlElement librariesXml)
		{
			this.provider = provider;
			// The collection is created before any XML is loaded, and with a null element it stays
			// as constructed.
			this.libraries = new LibraryCollection(this);
			if (librariesXml != null)
			{
				this.libraries.Xml = librariesXml;
			}
		}

		public LibraryCollection Libraries
		{
			get
			{
				return this.libraries;
			}
		}

		internal FileProvider Provider
		{
			get
			{
				return this.provider;
			}
		}

		/// <summary>
		/// Uses &amp;=, so a failing library does not stop later ones. The result is true only if
		/// every visited library succeeded and the provider is still online at the end. Example:
		/// two libraries returning true then false give false. If WorkOffline turns on after the
		/// first library, the loop breaks and the result is false even though that library
		/// succeeded.
		/// </summary>
		private bool CompressCore (FileProvider provider, ReportingLevel reportingLevel)
		{
			bool returnValue = true;

			foreach (Library library in this.libraries)
			{
				// Offline is tested before cancel, so going offline ends the loop quietly instead
				// of throwing.
				if (provider.WorkOffline)
				{
					break;
				}
				if (provider.Cancelled)
				{
					throw new CancelledException();
				}
				returnValue &= library.CompressPublishers(provider, reportingLevel);
				library.Refresh();
				global::FileAccessChecks.PersistCache.ClearCache();
			}
			return returnValue && !provider.WorkOffline;
		}

        /// <summary>
        /// Follows the same loop, offline and result rules as CompressCore, calling
        /// ExpandPublishers on each library instead.
        /// </summary>
        private bool ExpandCore(FileProvider provider, ReportingLevel reportingLevel)
        {
            bool returnValue = true;

			foreach (Library library in this.libraries)
			{
				if (provider.WorkOffline)
				{
					break;
				}
				if (provider.Cancelled)
				{
					throw new CancelledException();
				}
				returnValue &= library.ExpandPublishers(provider, reportingLevel);
				library.Refresh();
				global::FileAccessChecks.PersistCache.ClearCache();
			}
			return returnValue && !provider.WorkOffline;
        }

        /// <summary>
        /// Unlike compress and expand, the cache is cleared once after the loop, even when the loop
        /// breaks for offline. It is not cleared when a cancel throws out of the loop.
        /// </summary>
        private bool SynchronizeCore()
        {
            bool returnValue = true;

			foreach (Library library in this.libraries)
			{
				if (this.Provider.WorkOffline)
				{
					break;
				}
				if (this.Provider.Cancelled)
				{
					throw new CancelledException();
				}
				returnValue &= library.SynchronizeLibrary();
				library.Refresh();
			}
			global::FileAccessChecks.PersistCache.ClearCache();

			return returnValue && !this.Provider.WorkOffline;
        }

		/// <summary>
		/// Records with an empty BookCode count as publisher changes and all others as book
		/// changes. The split rests on the bookCode passed to AddChange.
		/// </summary>
		internal void WriteSyncSummary()
		{
			// Below Verbose nothing is traced, but the records are still discarded below.
			if ((int)this.reportingLevel >= (int)ReportingLevel.Verbose)
			{
				Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : {1}", DateTime.Now, "-----------------------Sync Summary-----------------------"));
				// Six passes split the records by kind and by whether BookCode is empty, so each
				// record lands in exactly one count. Example: (Added, empty), (Added, "B1") and
				// (Updated, "B2") give one publisher added, one book added and one book updated.
				int publisherAddedCount = 0;
				foreach (ChangeRecord syncAction in this.syncBookActions)
				{
					if (syncAction.Kind == ChangeKind.Added &&
						string.IsNullOrEmpty(syncAction.BookCode))
					{
						Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : {1}", DateTime.Now, "Publisher Added : " + syncAction.Message));
						publisherAddedCount++;
					}
				}
				int publisherPurgedCount = 0;
				foreach (ChangeRecord syncAction in this.syncBookActions)
				{
					if (syncAction.Kind == ChangeKind.Purged &&
						string.IsNullOrEmpty(syncAction.BookCode))
					{
						Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : {1}", DateTime.Now, "Publisher Purged : " + syncAction.Message));
						publisherPurgedCount++;
					}
				}
				int publisherUpdatedCount = 0;
				foreach (ChangeRecord syncAction in this.syncBookActions)
				{
					if (syncAction.Kind == ChangeKind.Updated &&
						string.IsNullOrEmpty(syncAction.BookCode))
					{
						Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : {1}", DateTime.Now, "Publisher Updated : " + syncAction.Message));
						publisherUpdatedCount++;
					}
				}

				int booksAddedCount = 0;
				foreach (ChangeRecord syncAction in this.syncBookActions)
				{
					if (syncAction.Kind == ChangeKind.Added &&
						!string.IsNullOrEmpty(syncAction.BookCode))
					{
						Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : {1}", DateTime.Now, "Book Added : " + syncAction.Message));
						booksAddedCount++;
					}
				}
				int booksPurgedCount = 0;
				foreach (ChangeRecord syncAction in this.syncBookActions)
				{
					if (syncAction.Kind == ChangeKind.Purged &&
						!string.IsNullOrEmpty(syncAction.BookCode))
					{
						Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : {1}", DateTime.Now, "Book Purged : " + syncAction.Message));
						booksPurgedCount++;
					}
				}
				int booksUpdatedCount = 0;
				foreach (ChangeRecord syncAction in this.syncBookActions)
				{
					if (syncAction.Kind == ChangeKind.Updated &&
						!string.IsNullOrEmpty(syncAction.BookCode))
					{
						Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : {1}", DateTime.Now, "Book Updated : " + syncAction.Message));
						booksUpdatedCount++;
					}
				}

				// Totals come after all detail lines, books before publishers, and the numbers are
				// formatted in the invariant culture.
				Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : {1}", DateTime.Now, "Books Added Count : " + booksAddedCount.ToString(CultureInfo.InvariantCulture)));
				Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : {1}", DateTime.Now, "Books Purged Count : " + booksPurgedCount.ToString(CultureInfo.InvariantCulture)));
				Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : {1}", DateTime.Now, "Books Updated Count : " + booksUpdatedCount.ToString(CultureInfo.InvariantCulture)));
				Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : {1}", DateTime.Now, "Publishers Added Count : " + publisherAddedCount.ToString(CultureInfo.InvariantCulture)));
				Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : {1}", DateTime.Now, "Publishers Purged Count : " + publisherPurgedCount.ToString(CultureInfo.InvariantCulture)));
				Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : {1}", DateTime.Now, "Publishers Updated Count : " + publisherUpdatedCount.ToString(CultureInfo.InvariantCulture)));
				Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : {1}", DateTime.Now, "----------------------------------------------------------"));
			}
				// Clearing at every level makes each summary cover only the changes since the
				// previous call.
				this.syncBookActions.Clear();
		}

		/// <summary>
		/// The message takes the bookless form when bookCode is null or empty. Example: header
		/// "Pub", body "changed", code "B7", title "T" give "(Pub\B7) changed T". With no code the
		/// same call gives "(Pub) changed".
		/// </summary>
		internal void AddChange(ChangeKind action, string messageHeader, string messageBody, string bookCode, string bookTitle)
		{
			string message = string.Empty;
			if (string.IsNullOrEmpty(bookCode))
			{
				message = string.Format(CultureInfo.InvariantCulture, "({0}) {1}", messageHeader, messageBody);
			}
			else
			{
				message = string.Format(CultureInfo.InvariantCulture, "({0}\\{1}) {2} {3}", messageHeader, bookCode, messageBody, bookTitle);
			}
			// BookCode receives bookCode and BookTitle receives bookTitle. The summary depends on
			// this mapping.
			this.syncBookActions.Add(new ChangeRecord { PublisherName = messageHeader, Title = messageBody, BookCode = bookCode, BookTitle = bookTitle, Kind = action, Message = message });
		}

		/// <summary>
		/// Libraries that are not preparable skip preparation and leave the result unchanged, but
		/// they are still refreshed and the cache is still cleared.
		/// </summary>
		private bool PrepareCore(bool includeBookContent)
		{
			bool returnValue = true;
			foreach (Library library in this.libraries)
			{
				if (this.Provider.WorkOffline)
				{
					break;
				}
				if (this.Provider.Cancelled)
				{
					throw new CancelledException();
				}

				if (library.IsPreparable(includeBookContent))
				{
					returnValue &= library.PrepareLibrary(includeBookContent);
				}
				library.Refresh();
				global::FileAccessChecks.PersistCache.ClearCache();
			}
			return returnValue && !this.Provider.WorkOffline;
		}

		/// <summary>
		/// Handles cancellation itself instead of going through RunLogged. An empty location also
		/// throws ArgumentNullException. Only CancelledException is caught, so any other failure
		/// propagates without the completion trace.
		/// </summary>
		private bool InstallBooksCore(string sourceLibraryLocation, string destinationLibraryLocation, IList<KeyValuePair<string, string>> sourceBooks, bool fullDownload)
		{
			if (string.IsNullOrEmpty(sourceLibraryLocation))
			{
				throw new ArgumentNullException("sourceLibraryLocation");
			}
			if (string.IsNullOrEmpty(destinationLibraryLocation))
			{
				throw new ArgumentNullException("destinationLibraryLocation");
			}
			bool returnValue = true;
			// A cancel left over from an earlier run is cleared before the source books are built,
			// so a cancel raised while building them still stops the install.
			this.provider.Cancelled = false;
			try
			{
				Library sourceLibrary = new Library(sourceLibraryLocation, this);
				// A destination already in the managed collection is reused; otherwise a new
				// Library is built for that location.
				Library destinationLibrary = this.Libraries[destinationLibraryLocation];
				if (destinationLibrary == null)
				{
					destinationLibrary = new Library(destinationLibraryLocation, this);
				}
				IList<Book> sourceBooksObjects;
				// Client and Local sources use the App.Installer builder; every other source type
				// uses the FieldListReaders one.
				switch (sourceLibrary.ResolvedLibraryType)
				{
					case LibraryType.Client:
					case LibraryType.Local:
					sourceBooksObjects = global::App.Installer.BookInstaller.BuildBooks(sourceLibrary, sourceBooks);
						break;
					default:
					sourceBooksObjects = global::FieldListReaders.BookInstaller.BuildBooks(sourceLibrary, sourceBooks);
						break;
				}

				// The installer is chosen from the library type of the first built book's
				// publisher, not from destinationLibrary. It falls back to Client when no books
				// were built, whether the list is null or empty.
				LibraryType destinationLibraryType = LibraryType.Client;
				if (sourceBooksObjects != null && sourceBooksObjects.Count > 0)
				{
					destinationLibraryType = sourceBooksObjects[0].Publisher.Library.ResolvedLibraryType;
				}
				global::BookFiles.InstallerBase installer;
				switch (destinationLibraryType)
				{
					case LibraryType.Client:
					case LibraryType.Local:
					installer = new global::App.Installer.BookInstaller(this.provider, destinationLibrary, sourceBooksObjects);
						break;
					default:
					installer = new global::FieldListReaders.BookInstaller(this.provider, destinationLibrary, sourceBooksObjects, fullDownload);
						break;
				}
				// This check catches a cancel raised while the books and the installer were being
				// built, before any install work starts.
				if (provider.Cancelled)
				{
					throw new CancelledException();
				}
				installer.Run();				
			}
			catch (CancelledException)
			{
				if ((int)this.reportingLevel >= (int)ReportingLevel.Confirm)
				{
					Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : Installing cancelled", DateTime.Now));
				}
				returnValue = false;
			}
			// The completion line is written after a cancel too, with " with errors" appended.
			if ((int)this.reportingLevel >= (int)ReportingLevel.Verbose)
			{
				Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : Installing completed{1}", DateTime.Now, returnValue ? string.Empty : " with errors"));
			}

			return returnValue;
		}

		/// <summary>
		/// The cancel flag is reset before the step runs, so a leftover cancel does not abort a new
		/// run. Exceptions other than a cancel propagate, and the completion trace is skipped.
		/// </summary>
		internal bool RunLogged(string activityName, TaskStep action)
		{
			bool result;
			if ((int)this.reportingLevel >= (int)ReportingLevel.Verbose)
			{
				Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : {1} commenced", DateTime.Now, activityName));
			}
			try
			{
				this.provider.Cancelled = false;
				result = action();
			}
			catch(CancelledException)
			{
				if ((int)this.reportingLevel >= (int)ReportingLevel.Confirm)
				{
					Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : {1} cancelled", DateTime.Now, activityName));
				}
				result = false;
			}
			if ((int)this.reportingLevel >= (int)ReportingLevel.Verbose)
			{
				Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "{0} : {1} completed{2}", DateTime.Now, activityName, result ? string.Empty : " with errors"));
			}
			return result;
		}

		/// <summary>
		/// Runs the activity until it returns normally, and returns that result. On an exception it
		/// traces the error and asks the handler: true retries, false returns false. Example: two
		/// throws with the handler answering true, then a normal return of true, give true. No
		/// retry limit exists beyond the handler. A cancel is checked before every attempt and is
		/// thrown to the caller, not returned as false.
		/// </summary>
		internal bool RunWithRetry (RetryableStep activity, ErrorHandler retryDelegate)
		{
			bool returnValue = true;
			while (returnValue)
			{
				if (this.Provider.Cancelled)
				{
					throw new CancelledException();
				}
				
				try
				{
					returnValue = activity();
				}
				catch (Exception x)
				{
					Zallara.GalsaRen.Common.Tracing.TraceError(Zallara.GalsaRen.Provider.Tracing.TraceSwitch, x);
					if (!retryDelegate(x))
					{
						returnValue = false;
						break;
					}
					// returnValue is never assigned when the activity throws, so it is still true
					// here and the loop runs again.
					continue;
				}
				break;
			}
			return returnValue;
		}

		public ReportingLevel ReportingLevel
		{
			get
			{
				return this.reportingLevel;
			}
			set
			{
				this.reportingLevel = value;
			}
		}

		/// <summary>
		/// Every set refreshes all libraries, even when the value is unchanged.
		/// </summary>
		public bool Syncing
		{
			get
			{
				return this.syncing;
			}
			set
			{
				this.syncing = value;
				Refresh();
			}
		}

		IPersistService IPersistManager.Provider
		{
			get
			{
				return this.provider;
			}
		}

		IPersistLibraryCollection IPersistManager.Libraries
		{
			get
			{
				return this.Libraries;
			}
		}

		public bool InstallBooks(string sourceLibraryLocation, string destinationLibraryLocation, IList<KeyValuePair<string, string>> sourceBooks, bool fullDownload)
		{
			return this.InstallBooksCore(sourceLibraryLocation, destinationLibraryLocation, sourceBooks, fullDownload);
		}

		/// <summary>
		/// The refresh happens outside RunLogged, so a cancel thrown by it is not caught there and
		/// the cancel flag is not yet reset.
		/// </summary>
		public bool Prepare(bool includeBookContent)
		{
            Manager.TaskStep doWork =
            delegate
            {
                return this.PrepareCore(includeBookContent);
            };

			Refresh();
			return this.RunLogged("Preparing", doWork);
		}

		/// <summary>
		/// The summary is written after RunLogged returns, so records gathered before a cancel are
		/// still reported and cleared.
		/// </summary>
		public bool Sync()
		{
            Manager.TaskStep doWork =
            delegate
            {
                return this.SyncCore();
            };

			bool result = this.RunLogged("Synchronizing", doWork);
			this.WriteSyncSummary();
			return result;
		}

		public bool Compress()
		{
            Manager.TaskStep doWork =
            delegate
            {
                return this.CompressCore();
            };

			return this.RunLogged("Compressing", doWork);
		}

		public bool Expand()
		{
            Manager.TaskStep doWork =
            delegate
            {
                return this.ExpandCore();
            };

			return this.RunLogged("Expanding", doWork);
		}

		public void Save()
		{
            this.libraries.SaveAll();
		}

		public void Refresh()
		{
			this.libraries.RefreshAll();
		}

		private bool SyncCore()
		{
			return this.SynchronizeCore();
		}
		
		private bool CompressCore()
		{
			return this.CompressCore(this.provider, this.reportingLevel);
		}

		private bool ExpandCore()
		{
			return this.ExpandCore(this.provider, this.reportingLevel);
		}

		/// <summary>
		/// WriteSyncSummary has one pass for each kind with an empty BookCode and one with a
		/// non-empty BookCode.
		/// </summary>
		internal enum ChangeKind
		{
			Added,
			Purged,
			Updated
		}

		/// <summary>
		/// TaskStep returns the success flag that RunLogged passes back.
		/// </summary>
		internal delegate bool TaskStep();

		/// <summary>
		/// Returning true tells RunWithRetry to try again after the given exception.
		/// </summary>
		internal delegate bool ErrorHandler(Exception e);

		internal delegate bool RetryableStep();

		/// <summary>
		/// WriteSyncSummary reads only Kind, BookCode and Message. The other fields are stored by
		/// AddChange.
		/// </summary>
		private class ChangeRecord
		{
			public string PublisherName;

			public string Title;

			public string BookCode;

			public string BookTitle;

			public ChangeKind Kind;

			public string Message;
		}
	}
}
