/*
 * Exposes the publishers of every available library of the manager as DOM readers, and merges
 * publishers that share a code across libraries into one PublisherReader, matching codes without
 * regard to case. Readers are built lazily. The Publishers enumeration loads them all at once
 * under a lock on _publisherReaders, while GetReader loads a single code on demand. Both paths add
 * the directories and dependency files of libraries that are neither Packed nor EmbeddedPacked to
 * the CacheExpiryDependency built in the constructor. Books are looked up directly by library
 * location, publisher code and book code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FileAccessChecks;
using Zallara.GalsaRen.Dom.Reader;
using Zallara.GalsaRen.Exceptions;
using Zallara.GalsaRen.Provider.Persist;

namespace AttributeReaders
{
	internal class CachedLibraryReader : ResourceBase, ILibraryReader, IDomReader
	{
		#region Instance Fields

		/// <summary>
		/// Merged readers keyed by publisher code, ignoring case, so "ABC" and "abc" share one
		/// entry; the dictionary is also the lock object for every read and write of it.
		/// </summary>
		private Dictionary<string, PublisherReader> _publisherReaders=new Dictionary<string, PublisherReader>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Set only after GetPublishers has loaded every publisher; GetPublisher may add single
		/// entries before that, and the full load then skips codes already present.
		/// </summary>
		private bool _publishersLoaded;
		private Manager _manager;
		private string _cacheKey;
		/// <summary>
		/// Returned by CacheDependency, yet both loading paths add directories and files to it
		/// later, so its set of dependencies grows as publishers are loaded.
		/// </summary>
		private CacheExpiryDependency _cacheDependency;

		#endregion
		#region Constructor

		/// <summary>
		/// Both the dependency and the key are fixed here; the expiry is read from the manager's
		/// libraries as they stand at construction.
		/// </summary>
		public CachedLibraryReader(Manager manager)
		{
			_manager=manager;
			this._cacheDependency=CreateCacheDependency();
			this._cacheKey=CreateCacheKey();
		}
		
		#endregion
		#region Instance Methods

		/// <summary>
		/// Starts at DateTime.MaxValue and keeps the smallest CacheExpiry among libraries other
		/// than Folder and EmbeddedPacked; for example, expiries on day 5 and day 3 give day 3, and
		/// if every library is skipped the expiry stays MaxValue. The dependency starts with no
		/// files.
		/// </summary>
		private CacheExpiryDependency CreateCacheDependency()
		{
			DateTime cacheExpiry=DateTime.MaxValue;

			foreach (Library library in _manager.Libraries.AvailableLibraries)
			{
				if (library.ResolvedLibraryType==LibraryType.Folder || library.ResolvedLibraryType==LibraryType.EmbeddedPacked) continue;

				if (library.CacheExpiry < cacheExpiry)
					cacheExpiry=library.CacheExpiry;
			}

			return new CacheExpiryDependency(cacheExpiry, new string[0]);
		}

		/// <summary>
		/// The flag is tested both before and after taking the lock, so only one thread builds the
		/// readers. Same-code publishers from different libraries are grouped in library order into
		/// one list and become one PublisherReader, and codes GetPublisher has already added are
		/// left as they are.
		/// </summary>
		private ICollection<PublisherReader> GetPublishers()
		{
			if (!_publishersLoaded)
			{
				lock (_publisherReaders)
				{
					if (!_publishersLoaded)
					{
						Dictionary<string, IDictionary<string, object>> directoryInfo=new Dictionary<string, IDictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
						List<string> dependencyFiles=new List<string>();
						Dictionary<string, List<Publisher>> publishers=new Dictionary<string, List<Publisher>>(StringComparer.OrdinalIgnoreCase);
						
						foreach (Library library in _manager.Libraries.AvailableLibraries)
						{
							PublisherCollection libPublishers=library.Publishers;
							foreach (Publisher publisher in libPublishers)
							{
								if (!_publisherReaders.ContainsKey(publisher.PublisherCode))
								{
									List<Publisher> reduceList;

									if (!publishers.TryGetValue(publisher.PublisherCode, out reduceList))
									{
										reduceList=new List<Publisher>();
										publishers[publisher.PublisherCode]=reduceList;
									}
									reduceList.Add(publisher);
								}
							}

							if (library.ResolvedLibraryType != LibraryType.Packed && library.ResolvedLibraryType != LibraryType.EmbeddedPacked)
							{
								// Keyed by library location, so a later library at the same
								// location replaces the earlier entry.
								directoryInfo[library.ResolvedLocation]=libPublishers.DependencyDirectories;
								dependencyFiles.AddRange(library.DependencyFiles);
							}
						}

						foreach (KeyValuePair<string, List<Publisher>> publisherInfo in publishers)
						{
							_publisherReaders[publisherInfo.Key]=new PublisherReader(publisherInfo.Key, publisherInfo.Value);
						}
						// This adds the directories and files of every library to the dependency
						// set, covering all publishers.
						_cacheDependency.AddDirectories(directoryInfo, dependencyFiles);
						_publishersLoaded=true;
					}
				}
			}

			// A copy taken under the lock, so a publisher loaded singly meanwhile does not change
			// the collection while it is enumerated.
			lock (_publisherReaders)
			{
				return new List<PublisherReader>(_publisherReaders.Values);
			}
		}

		/// <summary>
		/// Returns null when no available library holds the code. For each library that is not
		/// Packed or EmbeddedPacked it records the location with the publisher's directory, or with
		/// an empty map when the publisher is absent, and it takes the library's dependency files
		/// only when the publisher is present.
		/// </summary>
		private PublisherReader GetPublisher(string publisherCode)
		{
			PublisherReader publisherReader;
			bool found;

			// An unknown code is searched again on every call, because nothing is cached when no
			// library holds it. The lookup takes the lock too, as another thread may be adding.
			lock (_publisherReaders)
			{
				found=_publisherReaders.TryGetValue(publisherCode, out publisherReader);
			}
			if (!found)
			{
				lock (_publisherReaders)
				{
					if (!_publisherReaders.TryGetValue(publisherCode, out publisherReader))
					{
						Dictionary<string, IDictionary<string, object>> directoryInfo=new Dictionary<string, IDictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
						List<string> dependencyFiles=new List<string>();
						List<Publisher> publishers=new List<Publisher>();
						
						foreach (Library library in _manager.Libraries.AvailableLibraries)
						{
							Publisher publisher=library.Publishers[publisherCode];
							if (publisher!=null)
							{
								publishers.Add(publisher);
							}

							if (library.ResolvedLibraryType != LibraryType.Packed && library.ResolvedLibraryType != LibraryType.EmbeddedPacked)
							{
								Dictionary<string, object> dir=new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
								if (publisher!=null)
								{
									// Only the keys are used as directories; the values stay null.
									dir[publisher.Location]=null;
									dependencyFiles.AddRange(library.DependencyFiles);
								}
								directoryInfo[library.ResolvedLocation]=dir;
							}
						}

						// Nothing is stored or added to the dependency when no library has the
						// code, so a later call scans the libraries again.
						if (publishers.Count > 0)
						{
							publisherReader=new PublisherReader(publisherCode, publishers);
							_publisherReaders[publisherCode]=publisherReader;
							// Each newly found publisher adds its directories and files to the
							// dependencies.
							_cacheDependency.AddDirectories(directoryInfo, dependencyFiles);
						}
					}
				}
			}

			return publisherReader;
		}

		#endregion
		#region Public Methods

		public Manager Manager
		{
			get
			{
				return _manager;
			}
		}

		/// <summary>
		/// Returns null for a null or empty code, or for a code no library holds; otherwise it
		/// wraps this reader, the per-library publishers from FindPublishers and the merged reader.
		/// </summary>
		public Catalogue.Publishing.PublisherReader GetReader(string publisherCode)
		{
			Catalogue.Publishing.PublisherReader result=null;
			
			if (!string.IsNullOrEmpty(publisherCode))
			{
				PublisherReader publisherReader=GetPublisher(publisherCode);
				if (publisherReader != null)
				{
					result=new Catalogue.Publishing.PublisherReader(this, FindPublishers(publisherCode), publisherReader);
				}
			}

			return result;
		}

		/// <summary>
		/// Looks up the library, then the publisher, then the book. A miss at any step falls
		/// through to a new Book whose path is libraryLocation, publisherCode and bookCode joined
		/// with Path.Combine, so "lib", "P1" and "B2" give lib, P1 and B2 as nested segments.
		/// </summary>
		public Zallara.GalsaRen.Provider.Persist.Book GetBook(string libraryLocation, string publisherCode, string bookCode)
		{
			Library library=_manager.Libraries[libraryLocation];
			if (library!=null)
			{
				Publisher publisher=library.Publishers[publisherCode];
				if (publisher!=null)
				{
					Zallara.GalsaRen.Provider.Persist.Book result=publisher.Books[bookCode];
					if (result != null)
						return result;
				}
			}

			// return something - an item that we know doesn't exist within the system.
			return new Zallara.GalsaRen.Provider.Persist.Book(publisherCode, bookCode, Path.Combine(Path.Combine(libraryLocation, publisherCode), bookCode), _manager.Provider);
		}

		/// <summary>
		/// Results follow the order of AvailableLibraries; the list is empty, not null, when no
		/// library matches.
		/// </summary>
		public IList<Publisher> FindPublishers(string publisherCode)
		{
			List<Publisher> availablePublishers=new List<Publisher>();

			foreach (Library library in _manager.Libraries.AvailableLibraries)
			{
				Publisher publisher=library.Publishers[publisherCode];
				if (publisher!=null)
				{
					availablePublishers.Add(publisher);
				}
			}

			return availablePublishers;
		}

		#endregion

		#region BookReader Abstract Members

		/// <summary>
		/// Each get builds a new DOM Library wrapping this reader.
		/// </summary>
		public override Zallara.GalsaRen.Dom.IPersist DomObject
		{
			get
			{
				return new Zallara.GalsaRen.Dom.Library(this);
			}
		}

		public override CacheExpiryDependency CacheDependency
		{
			get
			{
				return this._cacheDependency;
			}
		}

		public override string CacheKey
		{
			get
			{
				return this._cacheKey;
			}
		}

		#endregion

		#region CacheInfo Identity

		/// <summary>
		/// Uses no instance state, so every instance reports the same key.
		/// </summary>
		public static string CreateCacheKey()
		{
			return Zallara.GalsaRen.Dom.PersistIdentity.Library().ToString();
		}

		#endregion

		#region LibraryReader Members

		/// <summary>
		/// Enumerated lazily, so GetPublishers, which may run the full load, is called only at the
		/// first MoveNext; each item is a new DOM Publisher.
		/// </summary>
		IEnumerable<Zallara.GalsaRen.Dom.Publisher> ILibraryReader.Publishers
		{
			get
			{
				foreach (PublisherReader publisherReader in this.GetPublishers())
				{
					yield return publisherReader.DomPublisher;
				}
			}
		}

		#endregion

		#region DomReader Members

		/// <summary>
		/// Always empty; this reader reports no errors.
		/// </summary>
		public IEnumerable<BaseException> Errors
		{
			get
			{
				return Zallara.GalsaRen.Common.Collections.CollectionsHelper.ZeroElementEnumerable<BaseException>();
			}
		}

		#endregion

		#region PublisherReader class

		/// <summary>
		/// Holds the merged code, description and description translations for one publisher code.
		/// </summary>
		public class PublisherReader : IPublisherDetailReader, IDomReader
		{
			private string _publisherCode;
			private string _publisherDescription;

			public PublisherReader(string publisherCode, IList<Publisher> publishers)
			{
				_publisherCode=publisherCode;
				// With publishers from libraries A and then B, A's description is used; an empty
				// list falls back to the code itself.
				_publisherDescription=publishers.Count==0 ? publisherCode : publishers[0].PublisherDescription;
				_publisherDescriptionTranslations=new Zallara.GalsaRen.Dom.TranslationCollection(_publisherDescription);
				foreach (Publisher publisher in publishers)
				{
					foreach (Zallara.GalsaRen.Dom.Translation translation in publisher.PublisherDescriptionTranslations)
					{
						// The first translation for each language code wins, and later libraries
						// only add languages not yet present.
						if (!_publisherDescriptionTranslations.Contains(translation.LanguageCode))
							_publisherDescriptionTranslations.Add(translation);
					}
				}
			}
			public Zallara.GalsaRen.Dom.Publisher DomPublisher
			{
				get
				{
					return new Zallara.GalsaRen.Dom.Publisher(this);
				}
			}

			public IEnumerable<BaseException> Errors
			{
				get
				{
					return Zallara.GalsaRen.Common.Collections.CollectionsHelper.ZeroElementEnumerable<BaseException>();
				}
			}

			public string PublisherCode
			{
				get
				{
					return _publisherCode;
				}
			}

			public string PublisherDescription
			{
				get
				{
					return _publisherDescription;
				}
			}

			public Zallara.GalsaRen.Dom.TranslationCollection PublisherDescriptionTranslations
			{
				get
				{
					return _publisherDescriptionTranslations;
				}
			}

			private Zallara.GalsaRen.Dom.TranslationCollection _publisherDescriptionTranslations;
		}

		#endregion
	}
}
