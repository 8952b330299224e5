/*
 * Keeps an in-memory snapshot of file modification times and directory listings, so lookups need
 * not hit the disk each time, and decides when that snapshot is stale. Files map each path to its
 * UTC last-write time. Directories map each root path to a dictionary whose keys are the entries
 * under it. AddDirectories merges new data under writer locks, while ValidateDirectory rechecks
 * the snapshot against the disk under reader locks, at most once per interval. A failed check sets
 * the validation time to DateTime.MinValue, so IsValidated turns false and each later
 * ValidateDirectory call checks the disk again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using TraceLevel = System.Diagnostics.TraceLevel;
using Zallara.GalsaRen.Common;
using Zallara.GalsaRen.Common.Collections;
using Zallara.GalsaRen.Content;
using Zallara.GalsaRen.Exceptions;
using IOException = Zallara.GalsaRen.Exceptions.IOException;
using static Zallara.GalsaRen.Provider.Tracing;

namespace FileAccessChecks
{
    /// <summary>
    /// A container of directory information.
    /// </summary>
    internal class FileCache
    {
        #region Members
        // Note that cached directory listings are purposely not updated because it is prohibitively
        // expensive to perform directory operations every time the cache is used. We are willing to 
        // pay the cost of occasionally stale data. It is mitigated by validating the cache at time
        // intervals of (kCacheInvalidationInterval).
        private const double kCacheInvalidationInterval = 60.0;
        /// <summary>
        /// Root directory path mapped to its known entries; only the inner keys are used, and
        /// entries added by merging carry a null value.
        /// </summary>
        private IDictionary<string, IDictionary<string, object>> cachedDirectories;
        /// <summary>
        /// File path mapped to the UTC last-write time read when it was added; stays null until at
        /// least one file time is read.
        /// </summary>
        private IDictionary<string, DateTime> cachedFiles;
        /// <summary>
        /// Local time until which the cache counts as valid; DateTime.MinValue after a failed check
        /// forces the next call to validate again.
        /// </summary>
        private DateTime cacheValidationTime;
        /// <summary>
        /// Guards both dictionaries between AddDirectories and ValidateDirectory; every acquire
        /// passes -1, which waits with no timeout.
        /// </summary>
        private readonly ReaderWriterLock readerWriterLock = new ReaderWriterLock();
        #endregion Members

        #region Construction
        public FileCache
        (
            IDictionary<string, IDictionary<string, object>> directories,
            params string[] files
        )
        {
            this.cachedDirectories = directories;
            BuildFiles(files);
            // Example: a cache built at time T counts as valid until T plus 60 seconds, so
            // ValidateDirectory returns true without touching the disk before then.
            this.cacheValidationTime = DateTime.Now.AddSeconds(kCacheInvalidationInterval);
        }
        #endregion Construction

        #region Cache Implementation
        public ICollection<string> Files
        {
            get
            {
                // Returns the dictionary's own key collection, or a new empty list when no file
                // time was ever recorded.
                if (this.cachedFiles != null)
                {
                    return this.cachedFiles.Keys;
                }
                return new List<string>();
            }
        }

        public ICollection<string> Directories
        {
            get
            {
                if (this.cachedDirectories != null)
                {
                    return this.cachedDirectories.Keys;
                }
                return new List<string>();
            }
        }

        public void AddDirectories
        (
            Dictionary<string, IDictionary<string, object>> directories,
            ICollection<string> files
        )
        {
            // The file times are changed under the writer lock too, as ValidateDirectory reads them.
            readerWriterLock.AcquireWriterLock(-1);
            try
            {
                // Paths already cached get their stored time overwritten with the current one; new
                // paths are added.
                BuildFiles(files);
            }
            finally
            {
                readerWriterLock.ReleaseLock();
            }
            if (directories != null)
            {
                readerWriterLock.AcquireWriterLock(-1);
                try
                {
                    if (this.cachedDirectories == null)
                    {
                        // Created case-insensitive, so roots that differ only in case map to the
                        // same entry.
                        this.cachedDirectories = new Dictionary<string, IDictionary<string, object>>(directories.Count, StringComparer.OrdinalIgnoreCase);
                    }
                    foreach (KeyValuePair<string, IDictionary<string, object>> entry in directories)
                    {
                        IDictionary<string, object> cachedEntries;
                        // Known root: only entry names not yet present are added, with a null
                        // value. Existing entries are never removed here.
                        if (this.cachedDirectories.TryGetValue(entry.Key, out cachedEntries))
                        {
                            foreach (string cachedEntry in entry.Value.Keys)
                            {
                                if (!cachedEntries.ContainsKey(cachedEntry))
                                {
                                    cachedEntries[cachedEntry] = null;
                                }
                            }
                        }
                        else
                        {
                            // New root: its entries are copied into a case-insensitive dictionary,
                            // so later ContainsKey checks ignore case.
                            this.cachedDirectories[entry.Key] = new Dictionary<string, object>(entry.Value, StringComparer.OrdinalIgnoreCase);
                        }
                    }
                }
                finally
                {
                    readerWriterLock.ReleaseLock();
                }
            }
        }

        public bool IsValidated
        {
            // True only while the validation deadline lies in the future; reads no disk state.
            get { return this.cacheValidationTime > DateTime.Now; }
        }

        // Called to validate the directory associated with path, if null validate the root directories.
        public bool ValidateDirectory(string path)
        {
            // Inside the interval the cached data is accepted as it is, and true is returned
            // without any checks.
            if (this.cacheValidationTime <= DateTime.Now)
            {
                try
                {
                    if (cachedFiles != null)
                    {
                        // The reader lock keeps AddDirectories from adding files while they are
                        // enumerated.
                        readerWriterLock.AcquireReaderLock(-1);
                        try
                        {
                            foreach (KeyValuePair<string, DateTime> entry in cachedFiles)
                            {
                                // A change in any one file's write time invalidates the whole
                                // cache, not just that file.
                                if (SafeIO.GetLastWriteTimeUtc(entry.Key) != entry.Value)
                                {
                                    this.cacheValidationTime = DateTime.MinValue;
                                    return false;
                                }
                            }
                        }
                        finally
                        {
                            readerWriterLock.ReleaseLock();
                        }
                    }
                    if (this.cachedDirectories != null)
                    {
                        readerWriterLock.AcquireReaderLock(-1);
                        try
                        {
                            foreach (KeyValuePair<string, IDictionary<string, object>> entry in this.cachedDirectories)
                            {
                                // If the path given is null validate the root directories
                                // otherwise validate only the path.
                                if (String.IsNullOrEmpty(path))
                                {
                                    // Root mode: the subdirectories on disk must match the cached
                                    // entries exactly, first by count, then name by name. For
                                    // example, 3 on disk against 3 cached passes the count check
                                    // but still fails if one name differs.
                                    string[] directories = SafeIO.GetDirectories(entry.Key);
                                    if (directories.Length != entry.Value.Count)
                                    {
                                        this.cacheValidationTime = DateTime.MinValue;
                                        return false;
                                    }
                                    foreach (string directory in directories)
                                    {
                                        if (!entry.Value.ContainsKey(directory))
                                        {
                                            this.cacheValidationTime = DateTime.MinValue;
                                            return false;
                                        }
                                    }
                                }
                                else
                                {
                                    // Path mode: the relative path is joined to each root, and
                                    // whether it exists on disk must agree with whether the
                                    // combined path is a cached key. For example, a folder created
                                    // on disk but not cached fails the check.
                                    string entryPath = System.IO.Path.Combine(entry.Key, path);
                                    if (SafeIO.DirectoryExists(entryPath) != entry.Value.ContainsKey(entryPath))
                                    {
                                        this.cacheValidationTime = DateTime.MinValue;
                                        return false;
                                    }
                                }
                            }
                        }
                        finally
                        {
                            readerWriterLock.ReleaseLock();
                        }
                    }
                }
                catch (IOException e)
                {
                    // An I/O failure during validation is traced and then treated the same as a
                    // mismatch.
                    if (TraceSwitch.TraceError)
                    {
                        Tracing.TraceCall(TraceLevel.Error, e.Message);
                    }
                    this.cacheValidationTime = DateTime.MinValue;
                    return false;
                }
                // All checks passed, so the next required validation moves 60 seconds ahead of
                // now.
                this.cacheValidationTime = 
                    DateTime.Now.AddSeconds(kCacheInvalidationInterval);
            }
            return true;
        }

        private void BuildFiles(ICollection<string> files)
        {
            // A null or empty collection leaves cachedFiles untouched, so it can remain null.
            if (files != null && files.Count > 0)
            {
                if (this.cachedFiles == null)
                {
                    this.cachedFiles = new Dictionary<string, DateTime>(files.Count, StringComparer.OrdinalIgnoreCase);
                }
                foreach (string path in files)
                {
                    if (!String.IsNullOrEmpty(path))
                    {
                        try
                        {
                            // A path whose time cannot be read is traced and left out, so
                            // validation never checks it.
                            this.cachedFiles[path] = SafeIO.GetLastWriteTimeUtc(path);
                        }
                        catch (IOException e)
                        {
                            if (TraceSwitch.TraceError)
                            {
                                Tracing.TraceCall(TraceLevel.Error, e.Message);
                            }
                        }
                    }
                }
            }
        }
        #endregion Cache Implementation
    }
}
