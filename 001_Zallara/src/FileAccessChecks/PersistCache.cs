using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Caching;
using Zallara.GalsaRen.Dom;
using Zallara.GalsaRen.Dom.Searching;
using Zallara.GalsaRen.Dom.Notes;
using Zallara.GalsaRen.Exceptions;
using Zallara.GalsaRen.Provider;
using Archive;
using AttributeReaders;
using Blocks;
using Catalogue.Publishing;
using FieldListReaders;
using FilterReaders;
using Headers;
using Localization;
using Common = Zallara.GalsaRen.Common;
using Persist = Zallara.GalsaRen.Provider.Persist;
using Tracing = Zallara.GalsaRen.Provider.Tracing;

namespace FileAccessChecks
{
	[DebuggerDisplay("Entries = {Entries}")]
	internal static class PersistCache
	{
		#region Cache Persistence

		/// <summary>
		/// Resolves an identity to its DOM object. The identity's Type selects the loader, and an
		/// unsupported type throws ArgumentException. A null loaded item comes back as null, and so
		/// does a loading placeholder, whose DomObject is always null.
		/// </summary>
		public static IPersist LoadPersist(FileProvider provider, IPersistIdentity identity)
		{
			if (Tracing.TraceSwitch.TraceVerbose) Common.Tracing.TraceCall(TraceLevel.Verbose, "read-identity={0}", identity.ToString());

			// Get persistence object according to identity type
			ResourceBase item;
			if (identity.Type == typeof(Library))
				item = LoadLibrary(provider, identity);
			else if (identity.Type == typeof(Publisher))
				item = LoadPublisher(provider, identity);
			else if (identity.Type == typeof(Zallara.GalsaRen.Dom.Book))
			{
				// This only looks in the cache: a null factory makes GetCached return whatever is
				// cached without loading anything. A cached book that reports IsDynamicDerivedBook
				// is removed, so the LoadBook below builds a fresh one instead of returning the
				// cached instance.
				BookHandle book = GetCached<BookHandle>(BookHandle.Reference(identity.PublisherCode, identity.BookCode), string.Empty, null);
				if (book != null && book.IsDynamicDerivedBook)
					RemoveFromCache(BookHandle.Reference(identity.PublisherCode, identity.BookCode));
				item = LoadBook(provider, identity);
			}
			else if (identity.Type == typeof(Page))
				item = LoadPage(provider, identity);
			else if (identity.Type == typeof(Resource)) {
				// A resource identity with no page reference is a book picture. One with a page
				// reference is a section of that page.
				if (string.IsNullOrEmpty(identity.PageReference))
					item = LoadPicture(provider, identity);
				else
					item = LoadResource(provider, identity);
			}
			else if (identity.Type == typeof(SearchFieldMap))
				item = LoadSearchFieldMap(provider, identity);
			else if (identity.Type == typeof(NoteCollection))
				item = LoadNotes(provider, identity);
			else if (identity.Type == typeof(CategoryCollection))
				item = LoadCategories(provider, identity);
			else
				throw new ArgumentException(InstallerStrings.Exception_Provider_UnknownType);

			// Return the object being persisted
			return item == null ? null : item.DomObject;
		}

		public static CachedLibraryReader LoadLibrary(FileProvider provider, IPersistIdentity identity)
		{
			// High priority makes the ASP.NET cache less willing to evict the library under memory
			// pressure than the Normal entries from GetCached. Every publisher, book and page load
			// ends up here.
			return GetOrLoadCached<CachedLibraryReader>(CachedLibraryReader.CreateCacheKey(), identity.PublisherCode, delegate() { return new CachedLibraryReader(new Persist.Manager(provider, provider.Libraries)); }, CacheItemPriority.High);
		}

		public static PublisherReader LoadPublisher(FileProvider provider, IPersistIdentity identity)
		{
			return GetCached<PublisherReader>(PublisherReader.GetPublisherIdentity(identity.PublisherCode), identity.BookCode, delegate()
			{
				PublisherReader publisher = LoadLibrary(provider, identity).GetReader(identity.PublisherCode);
				if (publisher == null)
					throw new BookNotFoundException(identity.PublisherCode, identity.BookCode, Common.Translator.TranslateProperty("Exception_Provider_BookNotFound", InstallerStrings.Exception_Provider_BookNotFound), identity.BookCode == null ? string.Empty : identity.BookCode.ToUpperInvariant());
				return publisher;
			});
		}

		public static BookHandle LoadBook(FileProvider provider, IPersistIdentity identity)
		{
			return GetCached<BookHandle>(BookHandle.Reference(identity.PublisherCode, identity.BookCode), string.Empty, delegate()
			{
				BookHandle book = LoadPublisher(provider, identity).OpenBook(identity.BookCode);
				if (book == null)
					throw new BookNotFoundException(identity.PublisherCode, identity.BookCode, Common.Translator.TranslateProperty("Exception_Provider_BookNotFound", InstallerStrings.Exception_Provider_BookNotFound), identity.BookCode.ToUpperInvariant());
				return book;
			});
		}

		public static BookPage LoadPage(FileProvider provider, IPersistIdentity identity)
		{
			return GetCached<BookPage>(BookPage.GetPersistIdentity(identity.PublisherCode, identity.BookCode, identity.PageReference), string.Empty, delegate()
			{
				BookPage page = LoadBook(provider, identity).GetPage(identity.PageReference);
				if (page == null)
					throw new PageNotFoundException(identity.PublisherCode, identity.BookCode, identity.PageReference, Common.Translator.TranslateProperty("Exception_Provider_PageNotFound", InstallerStrings.Exception_Provider_PageNotFound), identity.PageReference.ToUpperInvariant());
				return page;
			});
		}

		public static PictureResourceReader LoadPicture(FileProvider provider, IPersistIdentity identity)
		{
			return GetCached<PictureResourceReader>(PictureResourceReader.CreateResourceIdentity(identity.PublisherCode, identity.BookCode, identity.PictureReference), string.Empty, delegate() { return LoadBook(provider, identity).GetPicture(identity.PictureReference); });
		}

		public static BookResource LoadResource(FileProvider provider, IPersistIdentity identity)
		{
			return GetCached<BookResource>(BookResource.BuildResourceCacheKey(identity.PublisherCode, identity.BookCode, identity.PageReference, identity.ResourceReference), string.Empty, delegate() { return LoadPage(provider, identity).CreateSection(identity.ResourceReference); });
		}

		public static SearchFieldMapLoader LoadSearchFieldMap(FileProvider provider, IPersistIdentity identity)
		{
			return GetCached<SearchFieldMapLoader>(SearchFieldMapLoader.BuildCacheKey(identity.PublisherCode, identity.BookCode, identity.FieldName, identity.FieldType), string.Empty, delegate() { return LoadBook(provider, identity).GetSearchFieldMap(identity.FieldName, identity.FieldType); });
		}

		/// <summary>
		/// The combined collection is built on every call and is not cached itself. Only the
		/// per-access parts are cached, and a save removes them.
		/// </summary>
		private static CategoryCache LoadCategories(FileProvider provider, IPersistIdentity identity)
		{
			if (Tracing.TraceSwitch.TraceInfo) Common.Tracing.TraceCall(TraceLevel.Info, "publisher={0}", identity.PublisherCode);

			// Construct the collection from the three categories of notes
			List<CategoryCache> categories = new List<CategoryCache>();

			// Load Publisher categories
			if (!string.IsNullOrEmpty(identity.PublisherCode))
			{
				// Publisher categories are included only when a publisher code is given. The order
				// is publisher, then public, then private.
				PersistIdentity publisherIdentity = PersistIdentity.Categories(identity.PublisherCode, identity.BookCode, Access.Publisher);
				categories.Add(LoadCategory(provider, publisherIdentity));
			}

			// Load Public categories
			PersistIdentity publicIdentity = PersistIdentity.Categories(string.Empty, string.Empty, Access.Public);
			categories.Add(LoadCategory(provider, publicIdentity));

			// Load Private categories
			PersistIdentity privateIdentity = PersistIdentity.Categories(string.Empty, string.Empty, Access.Private);
			categories.Add(LoadCategory(provider, privateIdentity));

			return new CategoryCache(categories);
		}

		public static CategoryCache LoadCategory(FileProvider provider, IPersistIdentity identity)
		{
			return GetCached<CategoryCache>(CategoryCache.ComputeCacheKey(identity.PublisherCode, identity.NoteAccess), string.Empty, delegate()
			{
				// Read publisher
				PublisherReader publisher = null;
				if (identity.NoteAccess == Access.Publisher)
					publisher = LoadPublisher(provider, identity);

				// Stays empty for publisher access, whose categories come from the publisher
				// loaded above.
				string notesDirectory = string.Empty;
				switch (identity.NoteAccess)
				{
					case Access.Private:
						notesDirectory = provider.PrivateNotesDirectory;
						break;
					case Access.Public:
						notesDirectory = provider.PublicNotesDirectory;
						break;
				}

				// Return the categories
				return new CategoryCache(identity, publisher, notesDirectory, provider.Encoding);
			});
		}

		/// <summary>
		/// Scopes nest. A page request also takes book, publisher and no-publisher notes. A book
		/// request also takes publisher and no-publisher notes, and so on. Within each scope the
		/// order is publisher, public, private. Scope.None has no publisher store.
		/// </summary>
		private static ResourceBase LoadNotes(FileProvider provider, IPersistIdentity identity)
		{
			if (Tracing.TraceSwitch.TraceInfo) Common.Tracing.TraceCall(TraceLevel.Info, "publisher={0} book={1} masterbook={2} page={3}", identity.PublisherCode, identity.BookCode, identity.MasterBookCode, identity.PageReference);

			// Construct the collection from the three types of notes
			List<NoteEntry> notes = new List<NoteEntry>();
			PersistIdentity publisherNotes = PersistIdentity.Notes(identity.PublisherCode, identity.BookCode, identity.MasterBookCode, identity.PageReference, string.Empty, 0, Access.Publisher);
			PersistIdentity privateNotes = PersistIdentity.Notes(identity.PublisherCode, identity.BookCode, identity.MasterBookCode, identity.PageReference, string.Empty, 0, Access.Private);
			PersistIdentity publicNotes = PersistIdentity.Notes(identity.PublisherCode, identity.BookCode, identity.MasterBookCode, identity.PageReference, string.Empty, 0, Access.Public);

			// Get the scope of the notes required
			Scope scope = Note.GetScope(identity.PublisherCode, identity.BookCode, identity.PageReference);

			// Do we need Page Notes ?
			if (scope == Scope.Page)
			{
				// Load page publisher notes
				notes.Add(LoadScopeNotes(provider, publisherNotes, Scope.Page));

				// Load page public notes
				notes.Add(LoadScopeNotes(provider, publicNotes, Scope.Page));

				// Load page private notes
				notes.Add(LoadScopeNotes(provider, privateNotes, Scope.Page));
			}

			// Do we need Book Notes ?
			if (scope == Scope.Page || scope == Scope.Book)
			{
				// Load book publisher notes
				notes.Add(LoadScopeNotes(provider, publisherNotes, Scope.Book));

				// Load book public notes
				notes.Add(LoadScopeNotes(provider, publicNotes, Scope.Book));

				// Load book private notes
				notes.Add(LoadScopeNotes(provider, privateNotes, Scope.Book));
			}

			// Do we need Publisher Notes ?
			if (scope == Scope.Page || scope == Scope.Book || scope == Scope.Publisher)
			{
				// Load publisher publisher notes
				notes.Add(LoadScopeNotes(provider, publisherNotes, Scope.Publisher));

				// Load publisher public notes
				notes.Add(LoadScopeNotes(provider, publicNotes, Scope.Publisher));

				// Load publisher private notes
				notes.Add(LoadScopeNotes(provider, privateNotes, Scope.Publisher));
			}

			// Do we need notes without a publisher ?
			if (scope == Scope.Page || scope == Scope.Book || scope == Scope.Publisher || scope == Scope.None)
			{
				// Load none public notes
				notes.Add(LoadScopeNotes(provider, publicNotes, Scope.None));

				// Load none private notes
				notes.Add(LoadScopeNotes(provider, privateNotes, Scope.None));
			}

			// Do we need Master Book Notes ?
			if (!string.IsNullOrEmpty(identity.MasterBookCode))
			{
				// These identities use the master book as the book, with no further master. Only
				// page and book scopes are read for it, because publisher and no-publisher notes
				// share the same publisher code and were already added above.
				PersistIdentity masterPublisherNotes = PersistIdentity.Notes(identity.PublisherCode, identity.MasterBookCode, string.Empty, identity.PageReference, string.Empty, 0, Access.Publisher);
				PersistIdentity masterPrivateNotes = PersistIdentity.Notes(identity.PublisherCode, identity.MasterBookCode, string.Empty, identity.PageReference, string.Empty, 0, Access.Private);
				PersistIdentity masterPublicNotes = PersistIdentity.Notes(identity.PublisherCode, identity.MasterBookCode, string.Empty, identity.PageReference, string.Empty, 0, Access.Public);

				Scope masterScope = Note.GetScope(identity.PublisherCode, identity.BookCode, identity.PageReference);

				// Load masterbook page notes
				if (masterScope == Scope.Page)
				{
					notes.Add(LoadScopeNotes(provider, masterPublisherNotes, Scope.Page));
					notes.Add(LoadScopeNotes(provider, masterPublicNotes, Scope.Page));
					notes.Add(LoadScopeNotes(provider, masterPrivateNotes, Scope.Page));
				}

				// Load masterbook book notes
				if (masterScope == Scope.Page || masterScope == Scope.Book)
				{
					notes.Add(LoadScopeNotes(provider, masterPublisherNotes, Scope.Book));
					notes.Add(LoadScopeNotes(provider, masterPublicNotes, Scope.Book));
					notes.Add(LoadScopeNotes(provider, masterPrivateNotes, Scope.Book));
				}
			}

			// Return the collection
			return new NoteEntry(identity, notes);
		}

		private static NoteEntry LoadScopeNotes(FileProvider provider, IPersistIdentity identity, Scope scope)
		{
			return GetCached<NoteEntry>(NoteEntry.BuildCacheKey(identity.PublisherCode, identity.BookCode, identity.MasterBookCode, identity.PageReference, identity.NoteAccess, scope), string.Empty, delegate()
			{
				// Get scope parent where needed
				BookHandle book = null;
				PublisherReader publisher = null;
				string metaContentPath = string.Empty;

				switch (scope)
				{
					// When there is a master book, the page path comes from it and book stays
					// null. Publisher-access page notes then load the book itself below.
					case Scope.Page:	// Get the page meta content path, from the master book where there is one
						if (!string.IsNullOrEmpty(identity.MasterBookCode))
						{
							PersistIdentity masterBookIdentity = PersistIdentity.Book(identity.PublisherCode, identity.MasterBookCode);
							metaContentPath = LoadBook(provider, masterBookIdentity).GetMetaContentPath(identity.PageReference);
						}
						else
						{
							PersistIdentity bookIdentity = PersistIdentity.Book(identity.PublisherCode, identity.BookCode);
							book = LoadBook(provider, bookIdentity);
							metaContentPath = book.GetMetaContentPath(identity.PageReference);
						}
						break;
				}

				// Get access parent where needed
				if (identity.NoteAccess == Access.Publisher)
					switch (scope)
					{
						case Scope.Book:
						case Scope.Page:
							if (book == null)
							{
								PersistIdentity bookIdentity = PersistIdentity.Book(identity.PublisherCode, identity.BookCode);
								book = LoadBook(provider, bookIdentity);
							}
							break;

						case Scope.Publisher:
							publisher = LoadPublisher(provider, identity);
							break;
					}

				// Get the notes directory
				string notesDirectory = string.Empty;
				// Stays empty for publisher access, which reads from the book or publisher loaded
				// above.
				switch (identity.NoteAccess)
				{
					case Access.Private:
						notesDirectory = provider.PrivateNotesDirectory;
						break;
					case Access.Public:
						notesDirectory = provider.PublicNotesDirectory;
						break;
				}

				// Return the notes
				return new NoteEntry(identity, book, publisher, metaContentPath, notesDirectory, provider.Encoding, scope);
			});
		}

		#endregion

		/// <summary>
		/// Only note and category collections can be written. Anything else throws
		/// ArgumentException.
		/// </summary>
		public static IPersist WritePersist(FileProvider provider, IPersist element)
		{
			if (Tracing.TraceSwitch.TraceVerbose) Common.Tracing.TraceCall(TraceLevel.Verbose, "write-element={0}", element.GetType().FullName);

			// Save element
			IPersist saved = null;
			NoteCollection notes = element as NoteCollection;
			if (notes != null)
				saved = SaveNotes(provider, notes);
			else
			{
				CategoryCollection categories = element as CategoryCollection;
				if (categories != null)
					saved = SaveCategories(provider, categories);
				else
					throw new ArgumentException(InstallerStrings.Exception_Provider_UnknownType);
			}

			// Done
			return saved;
		}

		#region Cache Persistence

		private static IPersist SaveNotes(FileProvider provider, NoteCollection notes)
		{
			// Serialising a collection of notes is a little more complex due to several apsects of the collection ;-
			//	1st problem is: each note within the collection may belong to a different notes store on file or different publisher
			//	2nd problem is: when creating new notes guid is not assigned, so need to get this from the saved note

			// Divide the collection up into the set of notes per file (ie: per masterbook or per publisher)
			Dictionary<string, NoteFileWriter> writers = new Dictionary<string, NoteFileWriter>(StringComparer.OrdinalIgnoreCase);
			// Notes in any other status are passed through unchanged and merged back after the
			// stores are saved.
			List<Note> otherNotes = new List<Note>();
			foreach (Note note in notes)
				switch (note.Status)
				{
					case Status.Original:
						AddNoteToWriter(provider, writers, notes.MasterBookCode, note);
						break;

					case Status.Edited:
					{
						// need to create a new note and mark previous pub/priv
						// moved masterbook/book -> need to mark this new item for the current location and  mark the original with the new location
						// similar scopes, just need to mark the previous note as removed
						if (note.OriginalNote != null)
							if (note.Scope != note.OriginalNote.Scope || note.Access != note.OriginalNote.Access)
							{
								// Delete the original (wherever it is)
								note.OriginalNote.Status = Status.Deleted;
								// When the scope or access changed, the original is deleted from
								// its own store, keyed by its own location. The edited note is
								// reset to Original so it is written as a new note at its new
								// location.
								AddNoteToWriter(provider, writers, notes.MasterBookCode, note.OriginalNote);

								// Make a copy at the destination
								note.Status = Status.Original;
							}

						// Add note to save
						AddNoteToWriter(provider, writers, notes.MasterBookCode, note);
						break;
					}

					case Status.Deleted:
					{
						// Mark the note for deletion
						note.OriginalNote.Status = Status.Deleted;
						AddNoteToWriter(provider, writers, notes.MasterBookCode, note.OriginalNote);
						break;
					}
					default:
						otherNotes.Add(note);
						break;
				}

			// Rebuild the collection
			notes.Clear();
			// Writers are keyed by the same cache key that LoadScopeNotes uses. Each store is
			// saved before its notes are merged back, so new notes come back with their assigned
			// guid. Its cache entry is removed only after the save, so the next load reads the
			// written file.
			foreach (KeyValuePair<string, NoteFileWriter> kv in writers)
			{
				//	Delegate to the specific note store
				kv.Value.Save();

				// Merge these notes back into the original collection
				notes.Merge(kv.Value.Notes);

				// Remove the note collection from the cache
				RemoveFromCache(kv.Key);
			}

			// Add back any notes that were not managed
			notes.Merge(otherNotes);

			// Return the modified collection
			return notes;
		}

		private static void AddNoteToWriter(FileProvider provider, Dictionary<string, NoteFileWriter> writers, string masterBookCode, Note note)
		{
			// Normalise if no book
			if (string.IsNullOrEmpty(note.BookCode))
				masterBookCode = string.Empty;

			// Get persistence storage object
			string cacheKey = NoteEntry.BuildCacheKey(note.PublisherCode, note.BookCode, masterBookCode, note.PageReference, note.Access, note.Scope);
			NoteFileWriter writer;
			if (!writers.TryGetValue(cacheKey, out writer))
			{
				// Create it
				PersistIdentity notesIdentity = PersistIdentity.Notes(note.PublisherCode, note.BookCode, masterBookCode, note.PageReference, string.Empty, 0, note.Access);
				// The writer starts from the store's cached content, so notes not in this
				// collection are kept.
				writer = new NoteFileWriter(LoadScopeNotes(provider, notesIdentity, note.Scope));
				writers.Add(cacheKey, writer);
			}

			// Cache the note for this storage object
			writer.AddNote(note);
		}

		private static IPersist SaveCategories(FileProvider provider, CategoryCollection categories)
		{
			// Save to private directory
			CategoryExporter exporter = new CategoryExporter(categories, provider.PrivateNotesDirectory, Access.Private, provider.Encoding);
			exporter.Export();

			// Remove the category collection from the cache
			RemoveFromCache(CategoryCache.ComputeCacheKey(string.Empty, Access.Private));

			// Save to public directory
			exporter = new CategoryExporter(categories, provider.PublicNotesDirectory, Access.Public, provider.Encoding);
			exporter.Export();

			// Remove the category collection to from the cache
			RemoveFromCache(CategoryCache.ComputeCacheKey(string.Empty, Access.Public));

			// Save to publisher directory(ies)
			Dictionary<string, object> exportedPublishers = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			// Each publisher's store is exported once; exportedPublishers serves only as a set of publisher codes
			// already written. A category that used to belong to a publisher also causes that
			// publisher's store to be rewritten.
			foreach (Category category in categories)
				if (category.Access == Access.Publisher)
				{
					if (!exportedPublishers.ContainsKey(category.PublisherCode))
					{
						exportedPublishers.Add(category.PublisherCode, null);

						// Get current settings
						PublisherReader publisher = LoadPublisher(provider, PersistIdentity.Publisher(category.PublisherCode));

						// Save to publisher directory
						exporter = new CategoryExporter(categories, publisher.PublisherDetail.Location, category.PublisherCode, provider.Encoding);
						exporter.Export();

						// Remove the category collection to from the cache
						RemoveFromCache(CategoryCache.ComputeCacheKey(category.PublisherCode, Access.Publisher));
					}
				}
				else if (category.OriginalCategory != null && category.OriginalCategory.Access == Access.Publisher)
					if (!exportedPublishers.ContainsKey(category.OriginalCategory.PublisherCode))
					{
						exportedPublishers.Add(category.OriginalCategory.PublisherCode, null);

						// Get current settings
						PublisherReader publisher = LoadPublisher(provider, PersistIdentity.Publisher(category.OriginalCategory.PublisherCode));

						// Save to publisher directory
						exporter = new CategoryExporter(categories, publisher.PublisherDetail.Location, category.OriginalCategory.PublisherCode, provider.Encoding);
						exporter.Export();

						// Remove the category collection to from the cache
						RemoveFromCache(CategoryCache.ComputeCacheKey(category.OriginalCategory.PublisherCode, Access.Publisher));
					}

			// return the collection
			return categories;
		}

		#endregion

		#region Entity Cache

		/// <summary>
		/// Milliseconds, used for lock acquisition, for waiting on a loading entry and for the
		/// placeholder's expiry. A ReaderWriterLock acquire that times out throws
		/// ApplicationException.
		/// </summary>
		public static int LockTimeout = 15000;
		/// <summary>
		/// With the defaults, a caller waits at most 4 × 15000 ms, about a minute, on other
		/// loaders. After that it returns null.
		/// </summary>
		public static int MaxRetryCount = 4;
		private static ReaderWriterLock cacheLock = new ReaderWriterLock();

		public static event EventHandler Cleared;

		internal static T GetCached<T>(string cacheKey, string dependencyKey, CacheEntryFactory factory) where T : ResourceBase
		{
			return GetOrLoadCached<T>(cacheKey, dependencyKey, factory, CacheItemPriority.Normal);
		}

		internal static T GetOrLoadCached<T>(string cacheKey, string dependencyKey, CacheEntryFactory factory, CacheItemPriority priority) where T : ResourceBase
		{
			T result = default(T);
			try
			{
				int attempt = 0;
				// An attempt is used up each time this thread waits for another loader or finds
				// its key taken during the upgrade.
				while (++attempt <= MaxRetryCount)
				{
					cacheLock.AcquireReaderLock(LockTimeout);

					// Look for an entry that is still current
					ResourceBase entry = HttpRuntime.Cache[cacheKey] as ResourceBase;
					// An entry with no dependency, or whose dependency reports a change for
					// dependencyKey, is treated as absent.
					if (entry != null && (entry.CacheDependency == null || !entry.CacheDependency.IsUnchanged(dependencyKey)))
						entry = null;
					if (entry != null)
					{
						result = entry as T;
						if (result != null)
						{
							if (Tracing.TraceSwitch.TraceVerbose) Common.Tracing.TraceCall(TraceLevel.Info, "Found cache entry for identity={0}", cacheKey);
							break;
						}
					}

					// Wait while another thread loads the entry
					LoadingEntry loading = entry as LoadingEntry;
					if (loading != null)
					{
						// The reader lock is dropped before waiting so the loading thread and
						// other readers are not held up.
						cacheLock.ReleaseReaderLock();
						loading.WaitForLoad(LockTimeout);
						continue;
					}

					// Nothing to load the entry with
					if (factory == null)
						break;

					// Check again once writing is allowed
					cacheLock.UpgradeToWriterLock(LockTimeout);
					// The upgrade can let another writer in first. If that writer has inserted an
					// entry or a placeholder for this key, start over.
					if (HttpRuntime.Cache[cacheKey] is ResourceBase)
					{
						cacheLock.ReleaseLock();
						continue;
					}

					// Mark the entry as loading, then load it
					using (LoadingEntry placeholder = new LoadingEntry(cacheKey))
					{
						try
						{
							InsertIntoCache(placeholder, priority);
							// The lock has to be released before the factory runs. Factories call
							// GetCached again, for example LoadBook → LoadPublisher → LoadLibrary,
							// and each nested call's finally runs ReleaseLock, which drops every
							// lock this thread holds.
							cacheLock.ReleaseLock();
							ResourceBase loaded = factory();
							if (loaded != null)
							{
								if (Tracing.TraceSwitch.TraceVerbose) Common.Tracing.TraceCall(TraceLevel.Info, "Inserted cache entry for identity={0}", cacheKey);
								// This replaces the placeholder only when the loaded item's
								// CacheKey equals cacheKey. Items with no dependency or key are
								// returned but not cached.
								InsertIntoCache(loaded, priority);
							}
							result = loaded as T;
						}
						finally
						{
							// A null or wrongly typed result, or an exception from the factory,
							// removes the placeholder. Waiters are then woken and try to load it
							// themselves.
							if (result == null)
								RemoveFromCache(cacheKey);
							placeholder.SignalLoaded();
						}
					}
					break;
				}
			}
			finally
			{
				cacheLock.ReleaseLock();
			}
			return result;
		}

		private static void InsertIntoCache(ResourceBase item, CacheItemPriority priority)
		{
			if (item != null && item.CacheDependency != null && item.CacheKey != null)
			{
				if (Tracing.TraceSwitch.TraceInfo) Common.Tracing.TraceCall(TraceLevel.Info, "identity={0}", item.CacheKey);
				// Entries never expire by time. They leave only through their dependency, eviction
				// or explicit removal.
				HttpRuntime.Cache.Insert(item.CacheKey, item, item.CacheDependency, Cache.NoAbsoluteExpiration, Cache.NoSlidingExpiration, priority, new CacheItemRemovedCallback(OnCacheItemRemoved));
			}
		}

		private static void OnCacheItemRemoved(string key, object value, CacheItemRemovedReason reason)
		{
			if (Tracing.TraceSwitch.TraceVerbose) Common.Tracing.TraceCall(TraceLevel.Verbose, "Object Removed From Cache: identity={0}, type={1}, reason={2}", key, value.GetType().FullName, reason);
		}

		internal static void RemoveFromCache(string cacheKey)
		{
			HttpRuntime.Cache.Remove(cacheKey);
		}

		/// <summary>
		/// This removes every key in the application's HttpRuntime.Cache, not only the keys stored
		/// by this class.
		/// </summary>
		internal static void ClearCache()
		{
			if (Tracing.TraceSwitch.TraceInfo) Common.Tracing.TraceCall(TraceLevel.Info, "");

			// Take a copy of the keys before removing them
			List<string> keys = new List<string>(HttpRuntime.Cache.Count);
			foreach (DictionaryEntry entry in HttpRuntime.Cache)
				keys.Add(entry.Key as string);
			foreach (string key in keys)
				HttpRuntime.Cache.Remove(key);

			OnCleared();
		}

		private static void OnCleared()
		{
			EventHandler handler = Cleared;
			if (handler != null)
				handler(null, EventArgs.Empty);
		}

		public static string Entries
		{
			get
			{
				// Collect the keys in order, and the widest of them
				int width = 0;
				SortedDictionary<string, object> keys = new SortedDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
				foreach (DictionaryEntry entry in HttpRuntime.Cache)
				{
					string key = entry.Key as string;
					keys.Add(key, null);
					if (key.Length > width)
						width = key.Length;
				}

				// Describe each entry and what it depends on
				StringBuilder text = new StringBuilder();
				foreach (KeyValuePair<string, object> pair in keys)
				{
					// Pads each key to the widest one. For example, with a widest key of 20
					// characters, a 12-character key gets 8 spaces.
					string line = pair.Key + new string(' ', width - pair.Key.Length);
					// An entry removed since the keys were collected, or one that is not a
					// ResourceBase, is listed by key only.
					ResourceBase item = HttpRuntime.Cache[pair.Key] as ResourceBase;
					if (item != null && item.CacheDependency != null)
					{
						if (item.CacheDependency.Files.Count > 0)
						{
							StringBuilder files = new StringBuilder();
							foreach (string file in item.CacheDependency.Files)
								files.Append(file.ToLowerInvariant() + ";");
							line = line + "   +   Files:" + files.ToString();
						}
						if (item.CacheDependency.Directories.Count > 0)
						{
							StringBuilder directories = new StringBuilder();
							foreach (string directory in item.CacheDependency.Directories)
								directories.Append(directory.ToLowerInvariant() + ";");
							line = line + "   +   Directories:" + directories.ToString();
						}
						if (!string.IsNullOrEmpty(item.CacheDependency.CacheKey))
							line = line + "   +   CacheKey:" + item.CacheDependency.CacheKey;
					}
					text.AppendLine(line);
				}
				return text.ToString();
			}
		}

		#endregion

		public class LoadingEntry : ResourceBase, IDisposable
		{
			private string cacheKey;
			private CacheExpiryDependency dependency;
			/// <summary>
			/// Starts unsignalled with a maximum count of 1. SignalLoaded must be called only once
			/// per placeholder.
			/// </summary>
			private Semaphore loaded = new Semaphore(0, 1);

			public LoadingEntry(string cacheKey)
			{
				this.cacheKey = cacheKey;
				// The placeholder expires LockTimeout ms after creation, the same time a waiter is
				// willing to wait.
				this.dependency = new CacheExpiryDependency(DateTime.UtcNow.AddMilliseconds(LockTimeout), null);
			}

			internal void WaitForLoad(int timeout)
			{
				if (Tracing.TraceSwitch.TraceVerbose) Common.Tracing.TraceCall(TraceLevel.Verbose, "{0} Waiting for {1}", Thread.CurrentThread.ManagedThreadId, cacheKey);
				// After waking, the count is released again so the next waiter also wakes. Waiting
				// after the loader has disposed the placeholder throws ObjectDisposedException,
				// which is ignored, and the caller simply retries.
				try { if (loaded.WaitOne(timeout, false)) loaded.Release(); }
				catch (AbandonedMutexException) {}
				catch (ObjectDisposedException) { /* do nothing*/ }
				if (Tracing.TraceSwitch.TraceVerbose) Common.Tracing.TraceCall(TraceLevel.Verbose, "{0} Released from waiting for {1}", Thread.CurrentThread.ManagedThreadId, cacheKey);
			}

			internal void SignalLoaded()
			{
				loaded.Release();
			}

			public override IPersist DomObject
			{
				get { return null; }
			}

			public override CacheExpiryDependency CacheDependency
			{
				get { return dependency; }
			}

			public override string CacheKey
			{
				get { return cacheKey; }
			}

			public void Dispose()
			{
				// Implement IDisposable.
				// Do not make this method virtual.
				// A derived class should not be able to override this method.
				loaded.Dispose();
				dependency.Dispose();
				// Take yourself off the Finalization queue to prevent finalization code for this object from executing a second time.
				GC.SuppressFinalize(this);
			}
		}
	}
}
