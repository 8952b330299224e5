/*
 * Builds a case-insensitive map of publisher codes for one library and creates Publisher objects
 * lazily when they are looked up. The constructor takes codes from the library's publisher list
 * and, for local libraries, from subdirectories of the resolved location. Each entry starts as
 * null, and the indexer builds a Publisher on first use, or again once the cached one is no longer
 * valid, then stores it. The publishers dictionary serves as the lock for lookups, counts, removal
 * and enumeration. Enumeration and language sorting copy the codes first, so the set being walked
 * stays fixed while the map is updated.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Collections;
using Zallara.GalsaRen.Common.Collections;
using Zallara.GalsaRen.Content;
using Zallara.GalsaRen.Content.File;
using static Zallara.GalsaRen.Provider.Tracing;
using System.IO;
using Zallara.GalsaRen.Common;
using Zallara.GalsaRen.Dom;
using FileAccessChecks;

namespace Zallara.GalsaRen.Provider.Persist
{
	/// <summary>
	/// An iterator for the library. Does <i>not</i> return offline publishers.
	/// </summary>
	public sealed class PublisherCollection : IPersistPublisherCollection, ICollection<IPersistPublisher>
	{
		/// <summary>
		/// List-record data keyed by code; codes found only as directories have no entry here, so
		/// the indexer passes null record data for them.
		/// </summary>
		private Dictionary<string, PublisherRecordInfo> localPublishersInfo = new Dictionary<string, PublisherRecordInfo>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// A null value means the code is known but its Publisher has not been built yet.
		/// </summary>
		private Dictionary<string, Publisher> publishers = new Dictionary<string, Publisher>(StringComparer.OrdinalIgnoreCase);
		private Library library;
		/// <summary>
		/// Full paths of the library's subdirectories; only the keys matter. It stays null unless
		/// the collection is local-only or the library is local, and InitialiseCachePublisher then
		/// passes null to FileCache.
		/// </summary>
		private Dictionary<string, object> dependencyDirectories;
		private FileCache fileCache;

		internal PublisherCollection(Library library) : this(library, false) { }

		internal PublisherCollection(Library library, bool localOnly)
		{
			this.library = library;
			// While the manager is syncing, a USB library no longer accepts list records on their
			// own; each record then needs a matching subdirectory.
			bool syncing = library.Manager != null && library.Manager.Syncing;
			Exception offlineException = null;
			// When the library is already offline nothing is loaded, both maps stay empty and
			// fileCache is never created.
			if (!library.Offline)
				try
				{
					// This local copy acts as a worklist: directories claimed by list records are
					// removed from it, while the field keeps every directory for the file cache.
					var dependencyDirectories = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
					string shortName;

					if (localOnly || library.IsLocal)
					{
						this.dependencyDirectories = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
						foreach (string longName in SafeIO.GetDirectories(library.ResolvedLocation))
						{
							dependencyDirectories[longName] = null;
							this.dependencyDirectories[longName] = null;
						}
					}
					if (!localOnly)
					{
						var publisherFile = library.ReadPublisherList(true);
						if (publisherFile != null)
						{
							while (publisherFile.More)
							{
								// A record is kept only if its name is non-empty and contains only
								// word characters or hyphens; for duplicate names only the first
								// record is kept.
								if (!string.IsNullOrEmpty(publisherFile.Record.Name)
									&& !Regex.IsMatch(publisherFile.Record.Name, @"[^\w-]")
									&& !this.publishers.ContainsKey(publisherFile.Record.Name))
								{
									// Remote libraries, and USB libraries while not syncing,
									// accept the list as it is; any other library needs a
									// subdirectory of the same name (compared ignoring case).
									if (library.IsRemote || (!syncing && library.ResolvedLibraryType == LibraryType.Usb) || dependencyDirectories.ContainsKey(Path.Combine(library.ResolvedLocation, publisherFile.Record.Name)))
									{
										dependencyDirectories.Remove(Path.Combine(library.ResolvedLocation, publisherFile.Record.Name));
										this.publishers[publisherFile.Record.Name] = null;
										localPublishersInfo[publisherFile.Record.Name] = new PublisherRecordInfo(publisherFile.Record);
									}
								}
								publisherFile.Next();
							}
						}
					}

					// Directories no list record claimed become publishers keyed by their
					// directory name, provided they hold the definition file.
					foreach (string longName in dependencyDirectories.Keys) // all those remaining...
					{
						shortName = Path.GetFileName(longName);
						// directories holding a manifest are taken as publishers
						if (SafeIO.FileExists(Path.Combine(longName, Publisher.DefinitionFileName)))
							this.publishers[shortName] = null;
					}

					// This must run after the dependencyDirectories field is filled, since the
					// cache is built from it.
					InitialiseCachePublisher();

					// This is reached only when no IO or argument exception occurred; other
					// exception types propagate to the caller.
					library.Offline = false;
				}
				catch (Zallara.GalsaRen.Exceptions.IOException exception) { offlineException = exception; }
				catch (ArgumentException exception) { offlineException = exception; }

			if (offlineException != null)
			{
				// clobber the data so we can't use it.
				localPublishersInfo.Clear();
				publishers.Clear();
				library.Offline = true;
				if (TraceSwitch.TraceError)
					Common.Tracing.TraceCall(System.Diagnostics.TraceLevel.Error, offlineException.Message);
			}
		}

		/// <summary>
		/// False when the library was offline or loading failed, because fileCache is then never
		/// created.
		/// </summary>
		internal bool IsValid { get { return fileCache != null && fileCache.ValidateDirectory(string.Empty); } }

		private void InitialiseCachePublisher()
		{
			Dictionary<string, IDictionary<string, object>> directoryChildren;

			if (dependencyDirectories != null)
			{
				directoryChildren = new Dictionary<string, IDictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
				directoryChildren[library.ResolvedLocation] = dependencyDirectories;
			}
			else
				directoryChildren = null;
			fileCache = new FileCache(directoryChildren, null);
		}

		internal IDictionary<string, object> DependencyDirectories { get { return dependencyDirectories; } }

		/// <summary>
		/// Returns null for unknown codes. Holding the lock lets only one thread build and store a
		/// Publisher for a given code at a time.
		/// </summary>
		internal Publisher this[string publisherCode]
		{
			get
			{
				lock (publishers)
				{
					Publisher publisher;
					if (publishers.TryGetValue(publisherCode, out publisher))
					{
						if (publisher == null || !publisher.IsValid)
						{
							PublisherRecordInfo localData;
							localPublishersInfo.TryGetValue(publisherCode, out localData);
							publisher = new Publisher(library, publisherCode, localData);
							publishers[publisherCode] = publisher;
						}
						return publisher;
					}
					return null;
				}
			}
		}

		/// <summary>
		/// After removal, the indexer returns null and Contains returns false for the code.
		/// </summary>
		internal void RemovePublisher(string publisherCode)
		{
			lock (publishers)
			{
				publishers.Remove(publisherCode);
				localPublishersInfo.Remove(publisherCode);
			}
		}

		/// <summary>
		/// Orders publishers by their description in one language, ignoring case and one leading
		/// '|', so "|Beta" sorts as "Beta", before "Gamma".
		/// </summary>
		private class PublisherLanguageComparer : IComparer<Publisher>
		{
			string language;

			public PublisherLanguageComparer(string languageCode)
			{
				language = languageCode;
			}

			int IComparer<Publisher>.Compare(Publisher a, Publisher b)
			{
				string x, y;
				int c;

				x = a.PublisherDescriptionTranslations[language];
				y = b.PublisherDescriptionTranslations[language];

				c = string.Compare(
					!string.IsNullOrEmpty(x) && x[0] == '|' ? x.Substring(1) : x,
					!string.IsNullOrEmpty(y) && y[0] == '|' ? y.Substring(1) : y,
					StringComparison.OrdinalIgnoreCase);
				if (c != 0)
					return c;
				// Ties fall back to the code, so two publishers with the same description are not
				// equal keys, which would make SortedDictionary.Add throw.
				return string.Compare(a.PublisherCode, b.PublisherCode, StringComparison.OrdinalIgnoreCase);
			}
		}

		public IEnumerable<Publisher> GetSortedForLanguage(string languageCode)
		{
			SortedDictionary<Publisher, object> publishersData;

			lock (publishers)
			{
				publishersData = new SortedDictionary<Publisher, object>(new PublisherLanguageComparer(languageCode));

				// The keys are copied because this[...] can write into publishers during the loop,
				// which would break a live key enumerator; the inner lock re-enters the same
				// monitor.
				foreach (string publisherCode in new List<string>(publishers.Keys))
					publishersData.Add(this[publisherCode], null);
			}

			// Yielding happens after the lock is released, working from the private sorted copy.
			foreach (Publisher publisher in publishersData.Keys)
				yield return publisher;
		}

		public void Add(IPersistPublisher item)
		{
			throw new NotSupportedException();
		}

		public void Clear()
		{
			throw new NotSupportedException();
		}

		public bool Contains(IPersistPublisher item)
		{
			return Contains(item.PublisherCode);
		}

		/// <summary>
		/// The enumerator is walked by hand, so the list holds the same publishers, in code order,
		/// as foreach would return.
		/// </summary>
		public void CopyTo(IPersistPublisher[] array, int arrayIndex)
		{
			List<IPersistPublisher> source = new List<IPersistPublisher>();

			// using Linq would yield ambiguous resolution on the CopyTo.
			IEnumerator<IPersistPublisher> enumerator = GetEnumerator();
			while (enumerator.MoveNext())
				source.Add(enumerator.Current);
			source.CopyTo(array, arrayIndex);
		}

		public int Count
		{
			get
			{
				lock (publishers)
					return publishers.Count;
			}
		}

		public bool IsReadOnly { get { return true; } }

		public bool Remove(IPersistPublisher item)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// The enumerator takes its copy of the codes in its constructor while the lock is held;
		/// publishers are built only when Current is read.
		/// </summary>
		public IEnumerator<IPersistPublisher> GetEnumerator()
		{
			lock (publishers)
				return new PublisherEnumerator(this, publishers);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			lock (publishers)
				return new PublisherEnumerator(this, publishers);
		}

		#region IPersistPublisherCollection Members

		IPersistPublisher IPersistPublisherCollection.this[string publisherCode]
		{
			get { return this[publisherCode]; }
		}

		public bool Contains(string publisherCode)
		{
			lock (publishers)
				return publishers.ContainsKey(publisherCode);
		}

		IEnumerable<IPersistPublisher> IPersistPublisherCollection.GetSortedForLanguage(string languageCode)
		{
			return GetSortedForLanguage(languageCode).Convert<Publisher, IPersistPublisher>();
		}

		#endregion

		private class PublisherEnumerator : IEnumerator<IPersistPublisher>
		{
			private PublisherCollection publishers;
			private IEnumerator<string> publisherCodesEnumerator;

			internal PublisherEnumerator(PublisherCollection publishers, IDictionary<string, Publisher> publisherCodes)
			{
				this.publishers = publishers;
				// Codes are sorted ignoring case; codes added or removed later are not seen, and a
				// removed code reads as null.
				publisherCodesEnumerator = new SortedDictionary<string, Publisher>(publisherCodes, StringComparer.OrdinalIgnoreCase).Keys.GetEnumerator();
			}

			/// <summary>
			/// Each read goes through the indexer, so it may build or rebuild the Publisher.
			/// </summary>
			IPersistPublisher IEnumerator<IPersistPublisher>.Current { get { return publishers[publisherCodesEnumerator.Current]; } }

			public object Current { get { return ((IEnumerator<IPersistPublisher>)this).Current; } }

			public bool MoveNext()
			{
				return publisherCodesEnumerator.MoveNext();
			}

			public void Reset()
			{
				publisherCodesEnumerator.Reset();
			}

			public void Dispose()
			{
				publisherCodesEnumerator.Dispose();
				GC.SuppressFinalize(this);
			}
		}


		internal class PublisherRecordInfo
		{
			public string category;
			/// <summary>The code that references this Publisher in the db</summary>
			public string RecordName;
			public string DefaultDescription;
			public string address;
			/// <summary>A mapping of language codes to their description</summary>
			public TranslationCollection translations;

			/// <summary>
			/// Fields 0 to 3 hold the default description, category, address and a translation list
			/// such as "en=Foo, fr=Bar", which maps en to "Foo" and fr to "Bar".
			/// </summary>
			public PublisherRecordInfo(CsvRecord publisherRecord)
			{
				RecordName = publisherRecord.Name;
				DefaultDescription = publisherRecord.Field(0);
				translations = new TranslationCollection(DefaultDescription);
				category = publisherRecord.Field(1);
				address = publisherRecord.Field(2);
				string translationList = publisherRecord.Field(3);
				string[] translationItems = translationList.Split(',');
				foreach (string translation in translationItems)
				{
					string[] parts = translation.Split('=');
					// Items without exactly one '=' are skipped, and for a repeated language code
					// the first value is kept.
					if (parts.Length == 2)
					{
						string key = parts[0].Trim();
						if (!translations.Contains(key))
							translations[key] = parts[1].Trim();
					}
				}
			}
		}
	}
}
