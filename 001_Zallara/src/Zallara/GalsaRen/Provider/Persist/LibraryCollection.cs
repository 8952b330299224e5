/*
 * Keeps an ordered list of library locations, each mapped to a Library that is built on first read
 * and optionally marked disabled, and exposes it as an IPersistLibraryCollection. Locations enter
 * through GetOrAddLibrary, the interface Add or the Xml setter, which store a null placeholder;
 * the indexer turns a placeholder into a Library and rebuilds one that is neither offline nor
 * valid. The three containers are shared state guarded by one lock on the dictionary, taken by
 * most members. The Xml property round-trips order and disabled marks, while SaveAll and
 * RefreshAll act only on Library objects already built.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Zallara.GalsaRen.Api;
using Zallara.GalsaRen.Dom;
using Zallara.GalsaRen.DomPersist;
using System.Xml;

namespace Zallara.GalsaRen.Provider.Persist
{
    public sealed class LibraryCollection : IPersistLibraryCollection
    {
        /// <summary>
        /// Passed to every Library the indexer constructs.
        /// </summary>
        private Manager manager;
        /// <summary>
        /// Holds the same keys as lockedLibraries, in the order that enumeration, Xml and
        /// AvailableLibraries use, with the case each location had when it was stored.
        /// </summary>
        private List<string> orderedLocations = new List<string>();
        /// <summary>
        /// Maps each known location to its Library, or to null until the indexer first builds it;
        /// keys ignore case, so "C:\Lib" and "c:\lib" are one entry. This object is also the lock
        /// for all three containers.
        /// </summary>
        private Dictionary<string, Library> lockedLibraries = new Dictionary<string, Library>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Used as a set: values are always null and only the keys matter. Disable does not check
        /// membership, so a location can be marked here without being in the collection.
        /// </summary>
        private Dictionary<string, object> disabledLibraries = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal LibraryCollection(Manager manager)
        {
            this.manager = manager;
        }

        /// <summary>
        /// Never adds a location: an empty or unknown one gives null. For a known one, a null slot
        /// or a Library that is online but not valid is replaced by a new Library; an offline
        /// Library is returned unchanged.
        /// </summary>
        internal Library this[string location]
        {
            get
            {
                if (!String.IsNullOrEmpty(location))
                {
                    Library value;
                    lock (lockedLibraries)
                    {
                        if (lockedLibraries.TryGetValue(location, out value))
                        {
                            // && binds tighter than ||, so this reads null || (!Offline &&
                            // !IsValid).
                            if (value == null || !value.Offline && !value.IsValid)
                            {
                                value = new Library(location, manager);
                                lockedLibraries[location] = value;
                            }
                            return value;
                        }
                    }
                }
                return null;
            }
        }

        internal IEnumerable<Library> AvailableLibraries
        {
            get
            {
                // Disabled locations are skipped before the indexer runs, so this never builds a
                // Library for them. The locations are copied under the lock, so the collection can
                // change while this runs. An empty location, or one removed meanwhile, has no
                // Library and is skipped.
                List<string> locations;
                lock (lockedLibraries)
                {
                    locations = new List<string>(orderedLocations);
                }
                foreach (string loc in locations)
                {
                    if (IsDisabled(loc))
                        continue;

                    Library library = this[loc];
                    // The indexer returns offline libraries, so they are filtered out here.
                    if (library == null || library.Offline)
                        continue;

                    yield return library;
                }
            }
        }

        /// <summary>
        /// Each call builds a new document and returns its root, with one library element per
        /// location in list order and disabled="True" only on disabled ones.
        /// </summary>
        internal XmlElement Xml
        {
            get
            {
                lock (lockedLibraries)
                {
                    XmlDocument doc = new XmlDocument();
                    XmlElement libraries = doc.CreateElement("libraries");
                    doc.AppendChild(libraries);
                    foreach (string loc in orderedLocations)
                    {
                        XmlElement lib = doc.CreateElement("library");
                        lib.SetAttribute("value", loc);
                        // Only locations in the ordered list are written, so a disabled mark on a
                        // location that was never added does not appear.
                        if (disabledLibraries.ContainsKey(loc))
                        {
                            lib.SetAttribute("disabled", Boolean.TrueString);
                        }
                        libraries.AppendChild(lib);
                    }
                    return libraries;
                }
            }

            // Replaces the whole state; a null value leaves the collection empty. A library
            // element without a value attribute gives an empty location, which is stored but never
            // yields a Library.
            set
            {
                lock (lockedLibraries)
                {
                    orderedLocations.Clear();
                    lockedLibraries.Clear();
                    disabledLibraries.Clear();
                    if (value != null)
                    {
                        foreach (XmlElement lib in value.SelectNodes("library"))
                        {
                            string loc = lib.GetAttribute("value");
                            // A repeated location, compared ignoring case, keeps its first
                            // position and its first spelling.
                            if (!lockedLibraries.ContainsKey(loc))
                            {
                                orderedLocations.Add(loc);
                                lockedLibraries[loc] = null;
                            }
                            // if disabled attribute == true, then set entry
                            bool disabled = false;
                            // bool.TryParse ignores case, and anything else, including a missing
                            // attribute, means enabled. For a repeated location the last element
                            // decides: disabled="true" followed by a plain element leaves it
                            // enabled.
                            if (bool.TryParse(lib.GetAttribute("disabled"), out disabled) && disabled == true)
                            {
                                disabledLibraries[loc] = null;
                            }
                            else
                            {
                                disabledLibraries.Remove(loc);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Swaps the location with the one before it; the first or an unknown location stays put.
        /// The caller's string is written back, so the stored spelling becomes the caller's case.
        /// </summary>
        internal void MoveUp(string location)
        {
            lock (lockedLibraries)
            {
                if (Contains(location))
                {
                    // Matches ignoring case, as the dictionary does; Contains has already
                    // confirmed the location, so index is not -1.
                    int index = orderedLocations.FindIndex(delegate(string loc) { return String.Equals(loc, location, StringComparison.OrdinalIgnoreCase); });
                    if (index > 0)
                    {
                        string other = orderedLocations[index - 1];
                        orderedLocations[index - 1] = location;
                        orderedLocations[index] = other;
                    }
                }
            }
        }

        /// <summary>
        /// Mirror of MoveUp: swaps with the next location, and the last one stays put.
        /// </summary>
        internal void MoveDown(string location)
        {
            lock (lockedLibraries)
            {
                if (Contains(location))
                {
                    int index = orderedLocations.FindIndex(delegate(string loc) { return String.Equals(loc, location, StringComparison.OrdinalIgnoreCase); });
                    if (index < orderedLocations.Count - 1)
                    {
                        string other = orderedLocations[index + 1];
                        orderedLocations[index + 1] = location;
                        orderedLocations[index] = other;
                    }
                }
            }
        }

        /// <summary>
        /// A new location is appended at the end with a placeholder and then built by the indexer;
        /// a known one returns its existing Library. An empty location is added, but null is
        /// returned.
        /// </summary>
        internal Library GetOrAddLibrary(string location)
        {
            lock (lockedLibraries)
            {
                if (!lockedLibraries.ContainsKey(location))
                {
                    orderedLocations.Add(location);
                    lockedLibraries[location] = null;
                }
                return this[location];
            }
        }

        /// <summary>
        /// Affects only AvailableLibraries and Xml output; any Library already built is left as it
        /// is.
        /// </summary>
        internal void Disable(string location)
        {
            lock (lockedLibraries)
            {
                if (!disabledLibraries.ContainsKey(location))
                {
                    disabledLibraries.Add(location, null);
                }
            }
        }

        internal void Enable(string location)
        {
            lock (lockedLibraries)
            {
                if (disabledLibraries.ContainsKey(location))
                {
                    disabledLibraries.Remove(location);
                }
            }
        }

        internal bool IsDisabled(string location)
        {
            lock (lockedLibraries)
            {
                return disabledLibraries.ContainsKey(location);
            }
        }

        /// <summary>
        /// Same shape as the Xml getter but without disabled marks; a null array gives an empty
        /// libraries element. Repeated locations are kept here, and the Xml setter merges them when
        /// reading.
        /// </summary>
        internal static XmlElement CreateXml(string[] locations)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement libs = doc.CreateElement("libraries");
            doc.AppendChild(libs);
            if (locations != null)
            {
                foreach (string loc in locations)
                {
                    XmlElement lib = doc.CreateElement("library");
                    lib.SetAttribute("value", loc);
                    libs.AppendChild(lib);
                }
            }
            return libs;
        }

        /// <summary>
        /// Reads Location and Disabled through the collection's own enumerator, so the output
        /// follows that enumeration order.
        /// </summary>
        internal static XmlElement CreateXml(IPersistLibraryCollection libraries)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement libs = doc.CreateElement("libraries");
            doc.AppendChild(libs);
            if (libraries != null)
            {
                foreach (IPersistLibrary lib in libraries)
                {
                    XmlElement libv = doc.CreateElement("library");
                    libv.SetAttribute("value", lib.Location);
                    if (lib.Disabled)
                    {
                        libv.SetAttribute("disabled", Boolean.TrueString);
                    }
                    libs.AppendChild(libv);
                }
            }
            return libs;
        }

        #region ICollection<IPersistLibrary> Members

        /// <summary>
        /// Items can only be added by location, through the interface Add(string).
        /// </summary>
        public void Add(IPersistLibrary item)
        {
            throw new NotSupportedException();
        }

        public void Clear()
        {
            lock (lockedLibraries)
            {
                disabledLibraries.Clear();
                lockedLibraries.Clear();
                orderedLocations.Clear();
            }
        }

        /// <summary>
        /// Matches by location ignoring case, not by object identity.
        /// </summary>
        public bool Contains(IPersistLibrary item)
        {
            lock (lockedLibraries)
            {
                return lockedLibraries.ContainsKey(item.Location);
            }
        }

        /// <summary>
        /// The snapshot is taken under the lock and copied after it. Its order is the dictionary's
        /// key order, not orderedLocations, and reading each entry through the indexer builds every
        /// placeholder first.
        /// </summary>
        public void CopyTo(IPersistLibrary[] array, int arrayIndex)
        {
            List<IPersistLibrary> libs = new List<IPersistLibrary>();
            lock (lockedLibraries)
            {
                foreach (string loc in new List<string>(lockedLibraries.Keys))
                {
                    libs.Add(this[loc]);
                }
            }
            libs.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Counts placeholders and disabled locations as well.
        /// </summary>
        public int Count
        {
            get
            {
                lock (lockedLibraries)
                {
                    return lockedLibraries.Count;
                }
            }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// A null item maps to an empty location, which Remove(string) then looks up like any other
        /// key.
        /// </summary>
        public bool Remove(IPersistLibrary item)
        {
            return Remove(item == null ? String.Empty : item.Location);
        }

        #endregion

        #region IEnumerable<IPersistLibrary> Members

        /// <summary>
        /// The lock covers only creation; the enumerator walks the live ordered list, so a change
        /// to it before the next MoveNext makes the list enumerator throw
        /// InvalidOperationException.
        /// </summary>
        public IEnumerator<IPersistLibrary> GetEnumerator()
        {
            lock (lockedLibraries)
            {
                return new LibraryEnumerator(this);
            }
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            lock (lockedLibraries)
            {
                return new LibraryEnumerator(this);
            }
        }

        #endregion

        #region IPersistLibraryCollection Members

        /// <summary>
        /// Yields the Library for each location in order, and reading Current builds it through the
        /// indexer if it is still a placeholder.
        /// </summary>
        private class LibraryEnumerator : IEnumerator<IPersistLibrary>
        {
            private LibraryCollection libraries;
            private IEnumerator<string> locations;
            public LibraryEnumerator(LibraryCollection libraries)
            {
                this.libraries = libraries;
                this.locations = libraries.orderedLocations.GetEnumerator();
            }

            #region IEnumerator<IPersistLibrary> Members

            IPersistLibrary IEnumerator<IPersistLibrary>.Current
            {
                get { return libraries[locations.Current]; }
            }

            #endregion

            #region IEnumerator Members

            public object Current
            {
                get { return libraries[locations.Current]; }
            }

            public bool MoveNext()
            {
                return locations.MoveNext();
            }

            public void Reset()
            {
                locations.Reset();
            }

            #endregion

            #region IDisposable Members

            /// <summary>
            /// Disposes only the wrapped list enumerator, which stays in use until this is called.
            /// </summary>
            public void Dispose()
            {
                locations.Dispose();
                GC.SuppressFinalize(this);
            }

            #endregion
        }

        #region IPersistLibraryCollection Members

        /// <summary>
        /// Takes the location out of the list, the dictionary and the disabled set together, so no
        /// trace of it is left.
        /// </summary>
        public bool Remove(string location)
        {
            lock (lockedLibraries)
            {
                if (lockedLibraries.Remove(location))
                {
                    // The dictionary removal succeeded, so the location is in the list and
                    // FindIndex cannot return -1.
                    orderedLocations.RemoveAt(orderedLocations.FindIndex(delegate(string loc) { return String.Equals(loc, location, StringComparison.OrdinalIgnoreCase); }));
                    // As Clear does, so a location added again starts enabled.
                    disabledLibraries.Remove(location);
                    return true;
                }
                return false;
            }
        }

        public bool Contains(string location)
        {
            lock (lockedLibraries)
            {
                return lockedLibraries.ContainsKey(location);
            }
        }

        #endregion

        #region IPersistLibraryCollection Members

        /// <summary>
        /// Returns the existing Library when the location is already known.
        /// </summary>
        IPersistLibrary IPersistLibraryCollection.Add(string location)
        {
            return GetOrAddLibrary(location);
        }

        IPersistLibrary IPersistLibraryCollection.this[string location]
        {
            get { return this[location]; }
        }

        #endregion

        /// <summary>
        /// Placeholders were never loaded and offline libraries are skipped, so only built, online
        /// ones are saved, and each save runs while the lock is held.
        /// </summary>
        internal void SaveAll()
        {
            lock (lockedLibraries)
            {
                foreach (Library library in lockedLibraries.Values)
                {
                    if (library != null && !library.Offline)
                    {
                        library.Save();
                    }
                }
            }
        }

        /// <summary>
        /// Unlike SaveAll, offline libraries are refreshed as well. The global cache is cleared
        /// afterwards, still under the lock.
        /// </summary>
        internal void RefreshAll()
        {
            lock (lockedLibraries)
            {
                foreach (Library library in lockedLibraries.Values)
                {
                    if (library != null)
                    {
                        library.Refresh();
                    }
                }
                global::FileAccessChecks.PersistCache.ClearCache();
            }
        }

        #endregion
    }
}
