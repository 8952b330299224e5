/*
 * Keeps a remote library's settings, and its last-verified and last-synced times, in two XML files
 * in one directory, and exposes the settings as typed properties. Each property setter and each
 * time update hands a delegate to Save. Save reopens the file, reparses it into the shared
 * document field, runs the delegate against that document through UpdateSetting or DeleteSetting,
 * then rewrites the file or deletes it, retrying on I/O errors. A setting given its default or
 * empty value is removed rather than written, and empty elements are pruned, so an emptied file
 * disappears. Time entries are told apart by lower-cased publisher and book attributes matched
 * with XPath predicates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;

using Zallara.GalsaRen.Common;
using Zallara.GalsaRen.Content;
using Zallara.GalsaRen.Exceptions;
using Zallara.GalsaRen.Provider.Persist;

using TraceLevel = System.Diagnostics.TraceLevel;

namespace Archive
{
  internal partial class RemoteLibrarySettings
  {
    #region Constants

    /// <summary>
    /// HasRemoteConfig looks for this file in a given directory; it is not the times file.
    /// </summary>
    internal const string RemoteConfigFileName = @"remote.config";

    // Nodes
    private const string NODE_ROOT = @"zallara.galsaren";

    /// <summary>
    /// Element under the root that holds one child per stored setting, each with its value in the
    /// value attribute.
    /// </summary>
    private const string NODE_SETTINGS = @"remotesettings";

    /// <summary>
    /// LoadTimes combines this with the directory, so it serves as the file name of the times
    /// document, not as an element name.
    /// </summary>
    private const string NODE_TIMES = @"remote.times";

    private const string NODE_TIMES_VERIFIED = @"lastverifiedtimes";

    private const string NODE_TIMES_SYNCED = @"lastsyncedtimes";

    // Elements
    private const string ELE_LOCATION = @"location";
    private const string ELE_LIBRARYTYPE = @"librarytype";
    private const string ELE_SYNCTYPE = @"synctype";
    private const string ELE_UPDATEINTERVALMINUTES = @"updateintervalminutes";
    private const string ELE_PURGEAFTERMINUTES = @"purgeafterminutes";
    private const string ELE_LASTVERIFIEDTIME = @"lastverifiedtime";
    private const string ELE_LASTSYNCEDTIME = @"lastsyncedtime";
    /// <summary>
    /// Also used as attribute names on time entries, holding the lower-cased publisher and book.
    /// </summary>
    private const string ELE_PUBLISHER = @"publisher";
    private const string ELE_BOOK = @"book";

    // Attributes
    private const string ATT_VALUE = @"value";

    // Date format
    private const string DATEFORMAT = @"yyyyMMddHHmmss";

    #endregion // Constants

    #region Private members

    /// <summary>
    /// Settings file path that Save uses when forSettings is true.
    /// </summary>
    private string _path;
    /// <summary>
    /// This value is stored by removing the element: the setter deletes it when given 10080.
    /// </summary>
    private const int DefaultUpdateInterval = 10080; // 7 days
    /// <summary>
    /// 52 × 10080 = 524160 minutes; like the update interval, this value is stored by removing its
    /// element.
    /// </summary>
    private const int DefaultPurgeAfter = 52 * DefaultUpdateInterval; // 364 days
    private const int KeepDaysBeforeDeletingUnusedPublishers = 15;

    /// <summary>
    /// Full path of the times file, built by LoadTimes from the directory passed in.
    /// </summary>
    private string _pathTimes;

    /// <summary>
    /// Save replaces this with a fresh parse of the file before each action, so actions never edit
    /// a stale copy.
    /// </summary>
    private XmlDocument _docSettings;
    /// <summary>
    /// In local-only mode (see Save) this document changes only in memory and is not reloaded.
    /// </summary>
    private XmlDocument _docTimes;

    private LibraryType _libraryType;
    private SyncType _syncType;
    private string _location;
    private int _updateInterval;
    private int _purgeAfter;
    /// <summary>
    /// Personal is written to the file only when this default is something other than Personal.
    /// </summary>
    private LibraryType _defaultLibraryType;

    #endregion // Private members

    #region Ctor

    /// <summary>
    /// Settings are loaded first, then the times file from the same directory.
    /// </summary>
    public RemoteLibrarySettings(string path, LibraryType defaultLibraryType)
    {
      _defaultLibraryType = defaultLibraryType;
      LoadSettings(path);
      LoadTimes(path);
    }

    #endregion // Ctor

    #region internal properties

    /// <summary>
    /// A library IOException is traced and leaves an empty document, so an unreadable times file
    /// behaves like one with no entries.
    /// </summary>
    private void LoadTimes(string path)
    {
      try
      {
        _pathTimes = Path.Combine(path, NODE_TIMES);

        using (FileStream stream = SafeIO.OpenRead(_pathTimes))
        {
          _docTimes = LoadConfig(stream);
        }
      }
      catch (Zallara.GalsaRen.Exceptions.IOException e)
      {
        if (Zallara.GalsaRen.Provider.Tracing.TraceSwitch.TraceError)
          Zallara.GalsaRen.Common.Tracing.TraceCall(TraceLevel.Error, e.Message);
        _docTimes = new XmlDocument();
      }
    }

    public LibraryType LibraryType
    {
      get
      {
        return _libraryType;
      }

      set
      {
        // An unchanged value causes no file access. The field is assigned only after Save returns,
        // so if Save throws after its retries the property keeps its old value.
        if (value != _libraryType)
        {
          // Personal is removed from the file only when it is also the default. With a default of
          // Personal, setting Personal deletes the librarytype element; with any other default it
          // is written as the value attribute.
          if (value == LibraryType.Personal && _defaultLibraryType == LibraryType.Personal)
          {
            Save(true, DeleteLibraryTypeSetting);
          }
          else
            Save(true, delegate
                         {
                           UpdateSetting(true, NODE_ROOT + '/' + NODE_SETTINGS + '/' + ELE_LIBRARYTYPE,
                                         new KeyValuePair<string, string>(ATT_VALUE, ToString(value)));
                         });
          _libraryType = value;
        }
      }
    }

    public SyncType SyncType
    {
      get
      {
        return _syncType;
      }

      set
      {
        if (value != _syncType)
        {
          // None is the implicit value, so it deletes the synctype element instead of writing it.
          if (value == SyncType.None)
          {
            Save(true, DeleteSyncTypeSetting);
          }
          else
            Save(true, delegate
                         {
                           UpdateSetting(true, NODE_ROOT + '/' + NODE_SETTINGS + '/' + ELE_SYNCTYPE,
                                         new KeyValuePair<string, string>(ATT_VALUE, ToString(value)));
                         });
          _syncType = value;
        }
      }
    }

    public string Location
    {
      get
      {
        return _location;
      }

      set
      {
        if (value != _location)
        {
          // Null or empty deletes the location element; the field still takes the given value, so
          // it can be null or empty.
          if (string.IsNullOrEmpty(value))
          {
            Save(true, DeleteLocationSetting);
          }
          else
            Save(true, delegate
                         {
                           UpdateSetting(true, NODE_ROOT + '/' + NODE_SETTINGS + '/' + ELE_LOCATION,
                                         new KeyValuePair<string, string>(ATT_VALUE, value));
                         });
          _location = value;
        }
      }
    }

    public int UpdateIntervalMinutes
    {
      get
      {
        return _updateInterval;
      }

      set
      {
        if (value != _updateInterval)
        {
          // 10080 deletes the element; any other value, zero or negative included, is written as
          // text.
          if (value == DefaultUpdateInterval)
          {
            Save(true, DeleteUpdateIntervalSetting);
          }
          else
            Save(true, delegate
                         {
                           UpdateSetting(true, NODE_ROOT + '/' + NODE_SETTINGS + '/' + ELE_UPDATEINTERVALMINUTES,
                                         new KeyValuePair<string, string>(ATT_VALUE, ToString(value)));
                         });
          _updateInterval = value;
        }
      }
    }
    public int PurgeAfterMinutes
    {
      get
      {
        return _purgeAfter;
      }

      set
      {
        if (value != _purgeAfter)
        {
          // As with the update interval: 524160 deletes the element, and anything else is written.
          if (value == DefaultPurgeAfter)
          {
            Save(true, DeletePurgeAfterSetting);
          }
          else
            Save(true, delegate
                         {
                           UpdateSetting(true, NODE_ROOT + '/' + NODE_SETTINGS + '/' + ELE_PURGEAFTERMINUTES,
                                         new KeyValuePair<string, string>(ATT_VALUE, ToString(value)));
                         });
          _purgeAfter = value;
        }
      }
    }

    #endregion // internal properties

    #region Private methods
    /// <summary>
    /// Returns defaultValue for null or empty input, and also when parsing throws FormatException,
    /// which is traced; other exceptions propagate.
    /// </summary>
    private static T ParseValue<T>(string value, T defaultValue)
    {
      T returnValue = defaultValue;

      if (!string.IsNullOrEmpty(value))
      {
        try
        {
          // Dates must use the 14-digit DATEFORMAT, and a string that fails it falls back to the
          // default. Either result is relabelled as UTC, not converted, to match how ToString
          // writes dates.
          if (typeof(T) == typeof(DateTime))
          {
            DateTime dt;
            object obj = defaultValue;
            if (!DateTime.TryParseExact(value, DATEFORMAT,
                                        CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
            {
              dt = (DateTime)obj;
            }

            object val = DateTime.SpecifyKind(dt, DateTimeKind.Utc);
            returnValue = (T)val;
          }
          else
          {
            // The converter comes from the default's runtime type, so the default must not be
            // null. For an int default, "30" becomes 30 under the invariant culture. If that
            // converter cannot read strings, the string converter is asked to convert to T.
            TypeConverter converter = TypeDescriptor.GetConverter(defaultValue.GetType());
            if (converter.CanConvertFrom(typeof(string)))
            {
              returnValue = (T)converter.ConvertFromInvariantString(value);
            }
            else
            {
              converter = TypeDescriptor.GetConverter(typeof(string));
              returnValue = (T)converter.ConvertTo(null, CultureInfo.InvariantCulture, value, typeof(T));
            }
          }
        }
        catch (FormatException e)
        {
          if (Zallara.GalsaRen.Provider.Tracing.TraceSwitch.TraceError)
            Zallara.GalsaRen.Common.Tracing.TraceCall(TraceLevel.Error, e.Message);
        }
      }

      return returnValue;
    }

    /// <summary>
    /// The value as an XPath string literal. A name holding an apostrophe is quoted with double
    /// quotes, and one holding both kinds of quote is joined with concat().
    /// </summary>
    private static string Literal(string value)
    {
      if (value.IndexOf('\'') < 0)
        return "'" + value + "'";
      if (value.IndexOf('"') < 0)
        return "\"" + value + "\"";
      // For a'b"c the Replace gives a', "'", 'b"c, so the result is concat('a', "'", 'b"c'), which
      // XPath evaluates back to the original text.
      return "concat('" + value.Replace("'", "', \"'\", '") + "')";
    }

    /// <summary>
    /// Inverse of ParseValue: a DateTime is converted to UTC and written as 14 invariant digits,
    /// while other values, such as enums and ints, use their own ToString.
    /// </summary>
    private static string ToString(object value)
    {
      if (value.GetType() == typeof(DateTime))
      {
        DateTime dt = (DateTime)value;
        return dt.ToUniversalTime().ToString(DATEFORMAT, DateTimeFormatInfo.InvariantInfo);
      }
      else
        return value.ToString();
    }

    private delegate void SaveAction();

    private void Save(bool forSettings, SaveAction action)
    {
      // For the times file of a local-only library (Personal or NoLibrary with no sync), the
      // action only changes _docTimes in memory and nothing reaches disk.
      if (!forSettings && (_libraryType == LibraryType.Personal || _libraryType == LibraryType.NoLibrary)
          && _syncType == SyncType.None)
      {
        action();
      }
      else
      {
        // 300 attempts with 50 ms pauses allow roughly 15 seconds of retrying before the last I/O
        // error is rethrown.
        int retryCount = 300;
        // The loop runs only while the current thread reports Running or Background; in any other
        // state, such as a pending abort, it ends without running the action or saving.
        while (Thread.CurrentThread.ThreadState == ThreadState.Running
               || Thread.CurrentThread.ThreadState == ThreadState.Background)
        {
          string path = forSettings ? _path : _pathTimes;
          try
          {
            if (!SafeIO.DirectoryExists(Path.GetDirectoryName(path)))
            {
              SafeIO.CreateDirectory(Path.GetDirectoryName(path));
            }

            // The file is reread while others may read but not write it, so the action applies to
            // the latest content and no other writer can slip in before the stream closes.
            using (FileStream stream = SafeIO.Open(path, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                                                   FileShare.Read))
            {
              // An empty or malformed file parses to an empty document, and UpdateSetting then
              // gives it a new root.
              var doc = LoadConfig(stream);

              if (forSettings)
              {
                _docSettings = doc;
              }
              else
              {
                _docTimes = doc;
              }
              action();

              // Truncating first means a shorter document leaves no old bytes at the end.
              stream.SetLength(0);
              
              // This reads as: no root, or a root with neither children nor attributes. The file
              // is then deleted instead of keeping an empty element, and the stream is closed
              // first because it holds the file open.
              if (doc.DocumentElement == null || doc.DocumentElement.ChildNodes.Count == 0 && doc.DocumentElement.Attributes.Count == 0)
              {
                stream.Close();
                SafeIO.DeleteFile(path);
              }
              else
                using (var memStream = new MemoryStream())
                using (var tw = new XmlTextWriter(memStream, Encoding.UTF8))
                {
                  tw.Formatting = Formatting.Indented;
                  doc.Save(tw);

                  // The XML goes through memory because disposing an XmlTextWriter also closes its
                  // underlying stream; the file stream stays owned by the outer using.
                  var ba = memStream.ToArray();
                  stream.Write(ba, 0, ba.Length);
                }
            }

            return;
          }
          catch (Zallara.GalsaRen.Exceptions.IOException eio)
          {
            if (Zallara.GalsaRen.Provider.Tracing.TraceSwitch.TraceError)
              Zallara.GalsaRen.Common.Tracing.TraceCall(TraceLevel.Error, eio.Message);
            // Only the library's IOException is retried; any other exception leaves at once.
            if (--retryCount <= 0)
            {
              throw;
            }
            Thread.Sleep(50);
          }
        } // end while
      }
    }

    /// <summary>
    /// Every matching node is emptied and removed, along with each ancestor that becomes empty,
    /// stopping below the root. Deleting remotesettings/location when it is the only setting
    /// removes location, then remotesettings, leaving a bare root, so Save deletes the file.
    /// </summary>
    private void DeleteSetting(bool forSettings, string nodeSearch)
    {
      XmlDocument doc = forSettings ? _docSettings : _docTimes;
      XmlNode p;
      foreach (XmlNode node in doc.SelectNodes(nodeSearch))
      {
        // RemoveAll clears both attributes and children, so the emptiness test below holds for the
        // node itself.
        node.RemoveAll();

        for (XmlNode n = node; n != doc.DocumentElement && n.ChildNodes.Count == 0 && n.Attributes.Count == 0; n = p)
        {
          p = n.ParentNode;
          p.RemoveChild(n);
        }
      }
    }

    /// <summary>
    /// Finds the element matched by nodeSearch, creates any missing elements along the path, then
    /// sets each given attribute, writing a null value as an empty string.
    /// </summary>
    private void UpdateSetting(bool forSettings, string nodeSearch, params KeyValuePair<string, string>[] attributes)
    {
      XmlDocument doc = forSettings ? _docSettings : _docTimes;
      // Adds the root element when the document lacks one, as after an empty file.
      if (doc.DocumentElement == null || doc.DocumentElement.Name != NODE_ROOT)
        doc.AppendChild(doc.CreateElement(NODE_ROOT));

      // Find the item. 
      XmlElement ele = doc.SelectSingleNode(nodeSearch) as XmlElement;
      if (ele == null)
      {
        // If not found create the nodes
        nodeSearch = nodeSearch.TrimStart('/');
        // The first segment names the root, which now exists, so the walk starts at index 1 from
        // the document element.
        String[] nodes = nodeSearch.Split('/');
        ele = doc.DocumentElement;
        for (int i = 1; i < nodes.Length; i++)
        {
          XmlElement child = ele.SelectSingleNode(nodes[i]) as XmlElement;
          if (child == null)
          {
            // Only the last segment may carry a predicate, and its bracketed part is cut off so a
            // valid element name is created. lastsyncedtime[@publisher='ab' and not(@book)]
            // becomes lastsyncedtime, and the attributes set below make the predicate match it on
            // the next search.
            if (i == nodes.Length - 1 && nodes[i].Contains("["))
            {
              nodes[i] = nodes[i].Remove(nodes[i].IndexOf('['));
            }
            child = doc.CreateElement(nodes[i]);
            ele.AppendChild(child);
          }
          ele = child;
        }
      }
      // Save the attributes
      foreach (KeyValuePair<string, string> att in attributes)
      {
        ele.SetAttribute(att.Key, att.Value == null ? string.Empty : att.Value);
      }
    }

    /// <summary>
    /// Parses into a new document with no resolver, so external DTDs and entities are not fetched.
    /// A null or empty stream gives an empty document, and so does an XmlException, which is
    /// traced; a malformed file is therefore overwritten on the next save.
    /// </summary>
    private static XmlDocument LoadConfig(FileStream stream)
    {
      XmlDocument doc = new XmlDocument();
      doc.XmlResolver = null;
      try
      {
        if (stream != null && stream.Length > 0)
        {
          doc.Load(stream);
          // Rewinds so the caller's truncate-and-write in Save starts at the beginning.
          stream.Seek(0, SeekOrigin.Begin);
        }
      }
      catch (XmlException e)
      {
        if (Zallara.GalsaRen.Provider.Tracing.TraceSwitch.TraceError)
          Zallara.GalsaRen.Common.Tracing.TraceCall(TraceLevel.Error, e.Message);
      }
      return doc;
    }

    #endregion // Private methods

    #region internal methods

    /// <summary>
    /// Deletes the times file and reloads it, retrying I/O errors as Save does, but after 300
    /// failures it gives up without throwing. If no times file exists, nothing changes, not even
    /// the in-memory document.
    /// </summary>
    public void ResetTimes()
    {
      int retryCount = 300;
      while (Thread.CurrentThread.ThreadState == ThreadState.Running
             || Thread.CurrentThread.ThreadState == ThreadState.Background)
      {
        try
        {
          if (SafeIO.FileExists(_pathTimes))
          {
            SafeIO.DeleteFile(_pathTimes);
            // LoadTimes recombines the directory with the same file name, so _pathTimes does not
            // change.
            LoadTimes(Path.GetDirectoryName(_pathTimes));
          }
        }
        catch (Zallara.GalsaRen.Exceptions.IOException e)
        {
          Zallara.GalsaRen.Common.Tracing.TraceError(
            Zallara.GalsaRen.Provider.Tracing.TraceSwitch,
            e);
          if (--retryCount <= 0)
          {
            break;
          }
          Thread.Sleep(50);
          continue;
        }
        break;
      } // while
    }

    /// <summary>
    /// Static, so it can be called without building an instance.
    /// </summary>
    public static bool HasRemoteConfig(string path)
    {
      return SafeIO.FileExists(Path.Combine(path, RemoteConfigFileName));
    }

    public void SetLastSynced(string publisher, string book, DateTime dt)
    {
      string nodeSearch = string.Format(CultureInfo.InvariantCulture,
                                        "{0}/{1}/{2}",
                                        NODE_ROOT, NODE_TIMES_SYNCED, ELE_LASTSYNCEDTIME);
      var attributes = new List<KeyValuePair<string, string>>();
      if (!string.IsNullOrEmpty(publisher))
      {
        attributes.Add(new KeyValuePair<string, string>(ATT_VALUE, ToString(dt)));
        attributes.Add(new KeyValuePair<string, string>(ELE_PUBLISHER, publisher.ToLowerInvariant()));
        if (!string.IsNullOrEmpty(book))
        {
          attributes.Add(new KeyValuePair<string, string>(ELE_BOOK, book.ToLowerInvariant()));
          // A book entry needs both attributes to match, while not(@book) below keeps the
          // publisher-wide entry apart from that publisher's book entries.
          nodeSearch +=
            string.Format(CultureInfo.InvariantCulture, "[@{0}={1} and @{2}={3}]",
                          ELE_PUBLISHER, Literal(publisher),
                          ELE_BOOK, Literal(book));
        }
        else
        {
          nodeSearch += string.Format(CultureInfo.InvariantCulture, "[@{0}={1} and not(@{2})]", ELE_PUBLISHER,
                                      Literal(publisher), ELE_BOOK);
        }
        Save(false, delegate { UpdateSetting(false, nodeSearch.ToLowerInvariant(), attributes.ToArray()); });
      }
    }
    /// <summary>
    /// Unlike SetLastSynced, an empty publisher is allowed and addresses one global entry with
    /// neither attribute; the book is ignored when there is no publisher.
    /// </summary>
    public void SetLastVerified(string publisher, string book, DateTime dt)
    {
      string nodeSearch = string.Format(CultureInfo.InvariantCulture, "{0}/{1}/{2}",
                                        NODE_ROOT, NODE_TIMES_VERIFIED, ELE_LASTVERIFIEDTIME);
      
      var attributes = new List<KeyValuePair<string, string>>();
      attributes.Add(new KeyValuePair<string, string>(ATT_VALUE, ToString(dt)));
      if (!string.IsNullOrEmpty(publisher))
      {
        attributes.Add(new KeyValuePair<string, string>(ELE_PUBLISHER, publisher.ToLowerInvariant()));
        if (!string.IsNullOrEmpty(book))
        {
          attributes.Add(new KeyValuePair<string, string>(ELE_BOOK, book.ToLowerInvariant()));
          nodeSearch +=
            string.Format(CultureInfo.InvariantCulture, "[@{0}={1} and @{2}={3}]",
                          ELE_PUBLISHER, Literal(publisher),
                          ELE_BOOK, Literal(book));
        }
        else
        {
          nodeSearch += string.Format(CultureInfo.InvariantCulture, "[@{0}={1} and not(@{2})]", ELE_PUBLISHER,
                                      Literal(publisher), ELE_BOOK);
        }
      }
      else
      {
        nodeSearch += string.Format(CultureInfo.InvariantCulture, "[not(@{0}) and not(@{1})]", ELE_PUBLISHER, ELE_BOOK);
      }
      Save(false, delegate { UpdateSetting(false, nodeSearch.ToLowerInvariant(), attributes.ToArray()); });
    }
    /// <summary>
    /// Removes matching entries from both time sections within one Save. With no book, the
    /// predicate tests only the publisher, so that publisher's book entries go too. The global
    /// verified entry has no publisher attribute and is never matched. Publisher must be non-null
    /// because Literal reads it.
    /// </summary>
    public void RemoveEntries(string publisher, string book)
    {
      Save(false, delegate
                    {
                      string nodeSearch = NODE_ROOT + '/' + NODE_TIMES_SYNCED + '/' + ELE_LASTSYNCEDTIME;
                      if (string.IsNullOrEmpty(book))
                        nodeSearch += String.Format(CultureInfo.InvariantCulture, "[@{0}={1}]",
                                                    ELE_PUBLISHER, Literal(publisher));
                      else
                        nodeSearch += String.Format(CultureInfo.InvariantCulture, "[@{0}={1} and @{2}={3}]",
                                                    ELE_PUBLISHER, Literal(publisher),
                                                    ELE_BOOK, Literal(book));

                      // Lower-casing here matches the lower-cased attribute values written by
                      // SetLastSynced and SetLastVerified.
                      DeleteSetting(false, nodeSearch.ToLowerInvariant());

                      nodeSearch = NODE_ROOT + '/' + NODE_TIMES_VERIFIED + '/' + ELE_LASTVERIFIEDTIME;
                      if (string.IsNullOrEmpty(book))
                        nodeSearch += String.Format(CultureInfo.InvariantCulture, "[@{0}={1}]",
                                                    ELE_PUBLISHER, Literal(publisher));
                      else
                        nodeSearch += String.Format(CultureInfo.InvariantCulture, "[@{0}={1} and @{2}={3}]",
                                                    ELE_PUBLISHER, Literal(publisher),
                                                    ELE_BOOK, Literal(book));

                      DeleteSetting(false, nodeSearch.ToLowerInvariant());
                    });
    }

    #endregion // internal methods

    /// <summary>
    /// Each helper below runs as a settings Save action on the freshly reloaded _docSettings;
    /// removing the last setting also prunes remotesettings.
    /// </summary>
    private void DeleteLibraryTypeSetting()
    {
      DeleteSetting(true, NODE_ROOT + '/' + NODE_SETTINGS + '/' + ELE_LIBRARYTYPE);
    }

    private void DeleteSyncTypeSetting()
    {
      DeleteSetting(true, NODE_ROOT + '/' + NODE_SETTINGS + '/' + ELE_SYNCTYPE);
    }

    private void DeleteLocationSetting()
    {
      DeleteSetting(true, NODE_ROOT + '/' + NODE_SETTINGS + '/' + ELE_LOCATION);
    }

    private void DeleteUpdateIntervalSetting()
    {
      DeleteSetting(true, NODE_ROOT + '/' + NODE_SETTINGS + '/' + ELE_UPDATEINTERVALMINUTES);
    }

    private void DeletePurgeAfterSetting()
    {
      DeleteSetting(true, NODE_ROOT + '/' + NODE_SETTINGS + '/' + ELE_PURGEAFTERMINUTES);
    }
  }
}
