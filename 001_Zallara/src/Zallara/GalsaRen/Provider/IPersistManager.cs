/*
 * Declares the management hierarchy over the libraries. A manager holds a collection of libraries,
 * each library holds its publishers, and each publisher holds its books and a catalog, which in
 * turn holds books and categories. Libraries, publishers and books each point back to their parent
 * through Manager, Library or Publisher. Sync, Expand and Compress, and Prepare in most cases,
 * appear at every level and return bool. An operation can therefore run over the whole manager or
 * be narrowed to one library, publisher, book, catalog or category.
 */
using System;
using System.Collections.Generic;
using Zallara.GalsaRen.Provider.Persist;

namespace Zallara.GalsaRen.Provider
{
	// Management view of the libraries; implemented by the classes of Provider.Persist.

	public interface IPersistManager
	{
		IPersistService Provider { get; }
		IPersistLibraryCollection Libraries { get; }
		ReportingLevel ReportingLevel { get; set; }
		bool Syncing { get; set; }
		bool InstallBooks(string sourceLibraryLocation, string destinationLibraryLocation, IList<KeyValuePair<string, string>> sourceBooks, bool fullDownload);
		bool Prepare(bool includeBookContent);
		bool Sync();
		bool Compress();
		bool Expand();
		void Save();
		void Refresh();
	}

	/// <summary>
	/// Libraries are addressed by their location string, which serves as the key for the indexer,
	/// Add, Remove and Contains.
	/// </summary>
	public interface IPersistLibraryCollection : ICollection<IPersistLibrary>
	{
		IPersistLibrary Add(string location);
		IPersistLibrary this[string location] { get; }
		bool Remove(string location);
		bool Contains(string location);
	}

	public interface IPersistLibrary
	{
		IPersistManager Manager { get; }
		IPersistPublisherCollection Publishers { get; }
		string Location { get; }
		string ResolvedLocation { get; }
		bool Disabled { get; set; }
		LibraryType LibraryType { get; set; }
		SyncType SyncType { get; set; }
		string SyncLocation { get; set; }
		Uri SyncUri { get; }
		int UpdateIntervalMinutes { get; set; }
		int PurgeIntervalMinutes { get; set; }
		bool Indexed { get; }
		bool Offline { get; }
		void IncreasePriority();
		void DecreasePriority();
		void Remove();
		bool Prepare(bool includeBookContent);
		bool Sync();
		bool Expand();
		bool Compress();
		void Save();
		void ClearCache();
		void Refresh();
		/// <summary>
		/// The library form of InstallBooks names only the source location, while the manager form
		/// also names a destination, so here the library itself receives the books. CanInstallBooks
		/// lets a caller test a set of books first.
		/// </summary>
		bool CanInstallBooks(IEnumerable<IPersistBook> sourceBooks);
		bool InstallBooks(string sourceLibraryLocation, IList<KeyValuePair<string, string>> sourceBooks, bool fullDownload);
	}

	/// <summary>
	/// Publishers are keyed by publisher code; GetSortedForLanguage returns them in an order that
	/// depends on the language code passed in.
	/// </summary>
	public interface IPersistPublisherCollection : ICollection<IPersistPublisher>
	{
		IPersistPublisher this[string publisherCode] { get; }
		IEnumerable<IPersistPublisher> GetSortedForLanguage(string languageCode);
		bool Contains(string publisherCode);
	}

	public interface IPersistPublisher
	{
		IPersistLibrary Library { get; }
		string Location { get; }
		string PublisherCode { get; }
		string PublisherDescription { get; }
		IDictionary<string, string> PublisherDescriptionTranslations { get; }
		IDictionary<string, Zallara.GalsaRen.Dom.TranslationCollection> BookCategoryTranslations { get; }
		IPersistBookCollection Books { get; }
		/// <summary>
		/// The catalog gives a second route to a publisher's books, with its Categories collection
		/// holding categories that each expose books of their own.
		/// </summary>
		IPersistCatalog Catalog { get; }
		void Remove();
		bool Prepare(bool includeBookContent);
		bool Sync();
		bool Expand();
		bool Compress();
	}

	public interface IPersistBookCollection : ICollection<IPersistBook>
	{
		IPersistBook this[string bookCode] { get; }
		IEnumerable<IPersistBook> GetSortedForLanguage(string languageCode);
		bool Contains(string bookCode);
	}

	public interface IPersistBook
	{
		IPersistPublisher Publisher { get; }
		string Location { get; }
		string PublisherCode { get; }
		string PublisherDescription { get; }
		string BookCode { get; }
		string BookDescription { get; }
		IDictionary<string, string> BookDescriptionTranslations { get; }
		IList<string> CategoryCodes { get; }
		/// <summary>
		/// Tells which of Expand and Compress applies to the book, since the provider's events
		/// speak of expanding single-file books and compressing books into single files.
		/// </summary>
		bool IsSingleFileBook { get; }
		bool Sync();
		bool Expand();
		bool Compress();
		void Remove();
		bool Prepare();
		void CreateAliasBook(string bookCode, string bookDescription, string location);
	}

	public interface IPersistCatalog
	{
		IPersistBookCollection Books { get; }
		IPersistCategoryCollection Categories { get; }
		bool Prepare();
		bool Sync();
		void Remove();
		bool Expand();
		bool Compress();
	}

	/// <summary>
	/// A category is itself a catalog, so its books and its own Categories are reached, prepared
	/// and synced in the same way as a publisher's catalog.
	/// </summary>
	public interface IPersistCategory : IPersistCatalog
	{
		string CategoryCode { get; }
		string CategoryDescription { get; }
		IDictionary<string, string> CategoryDescriptionTranslations { get; }
	}

	public interface IPersistCategoryCollection : ICollection<IPersistCategory>
	{
		IPersistCategory this[string categoryCode] { get; }
		IEnumerable<IPersistCategory> GetSortedForLanguage(string languageCode);
		bool Contains(string categoryCode);
	}
}
