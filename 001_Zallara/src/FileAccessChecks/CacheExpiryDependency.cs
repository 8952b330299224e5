using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Caching;
using AttributeReaders;
using Zallara.GalsaRen.Api;

namespace FileAccessChecks
{
	internal delegate ResourceBase CacheEntryFactory();

	/// <summary>
	/// A cache dependency that will be invalidated when its expiry time has passed, any of the dependent files is modified or the dependent library entry changes.
	/// </summary>
	sealed class CacheExpiryDependency : CacheDependency
	{
		#region Private fields

		private FileCache _fileCache;
		private string _cacheKey = null;
		private DateTime _expiryTime;

		#endregion

		public CacheExpiryDependency(DateTime expiryTime, params string[] dependencyFiles)
			: this(null, expiryTime, dependencyFiles)
		{
		}

		/// <summary>
		/// The library entry becomes a cache-key dependency of the base only when a key is given;
		/// files are tracked by FileCache instead of the base.
		/// </summary>
		public CacheExpiryDependency(string cacheKey, DateTime expiryTime, params string[] dependencyFiles)
			: base(null, (string.IsNullOrEmpty(cacheKey) ? new string[0] : new string[] { cacheKey }))
		{
			this._cacheKey = cacheKey;
			this._expiryTime = expiryTime;

			this._fileCache = new FileCache(null, dependencyFiles);

			// Must come last in the constructor, after all fields are set.
			base.FinishInit();
		}

		/// <summary>
		/// Gets the files that this instance is dependent on.
		/// </summary>
		public ICollection<string> Files
		{
			get
			{
				if (this._fileCache != null)
				{
					return this._fileCache.Files;
				}
				else
				{
					return new List<string>();
				}
			}
		}

		/// <summary>
		/// Gets the directories that this instance is dependent on.
		/// </summary>
		public ICollection<string> Directories
		{
			get
			{
				if (this._fileCache != null)
				{
					return this._fileCache.Directories;
				}
				else
				{
					return new List<string>();
				}
			}
		}

		public string CacheKey { get { return this._cacheKey; } }

		public DateTime ExpiryTime { get { return this._expiryTime; } set { this._expiryTime = value; } }

		public void AddDirectories(Dictionary<string, IDictionary<string, object>> directories, ICollection<string> files)
		{
			this._fileCache.AddDirectories(directories, files);
		}

		/// <summary>
		/// Checks expiry, then files, then the library entry. Each failure notifies the base so the
		/// cache drops the entry.
		/// </summary>
		public bool IsUnchanged(string cacheKey)
		{
			// check the expiry time dependency
			if (this._expiryTime <= DateTime.UtcNow)
			{
				// notify cache manager that the cache is outdated and invalidate the cache
				base.NotifyDependencyChanged(this, EventArgs.Empty);
				return false;
			}

			// check the file dependencies
			bool haveBeenChecked = this._fileCache.IsValidated;
			if (!this._fileCache.ValidateDirectory(cacheKey))
			{
				// notify cache manager that the cache is outdated and invalidate the cache
				base.NotifyDependencyChanged(this, EventArgs.Empty);
				return false;
			}

			// check the dependency on another library version
			if (!haveBeenChecked)// only perform once
			{
				if (!string.IsNullOrEmpty(this._cacheKey))// only when a library is specified
				{
					ResourceBase libraryCacheObject = HttpRuntime.Cache[this._cacheKey] as ResourceBase;
					// A missing library entry, or one without a dependency, counts as changed;
					// otherwise its own dependency is checked recursively.
					if ((libraryCacheObject == null) || (libraryCacheObject.CacheDependency == null) || !libraryCacheObject.CacheDependency.IsUnchanged(cacheKey))
					{
						// notify cache manager that the cache is outdated and invalidate the cache
						base.NotifyDependencyChanged(this, EventArgs.Empty);
						return false;
					}
				}
			}

			return true;
		}
	}
}

namespace Blocks
{
	internal enum ScanDirection
	{
		TopToBottom, BottomToTop
	}
}
