using System;
using System.Globalization;
using System.IO;
using System.Xml;

using Zallara.GalsaRen.Content;
using Zallara.GalsaRen.Provider.Persist;

using TraceLevel = System.Diagnostics.TraceLevel;

namespace Archive
{
  /// <summary>Reading side of remote.config and remote.times.</summary>
  internal partial class RemoteLibrarySettings
  {
    /// <summary>
    /// Reads remote.config of the library folder. A missing element, or a missing or unreadable
    /// file, gives the default of that setting.
    /// </summary>
    private void LoadSettings(string path)
    {
      _path = Path.Combine(path, RemoteConfigFileName);
      try
      {
        using (FileStream stream = SafeIO.OpenRead(_path))
        {
          _docSettings = LoadConfig(stream);
        }
      }
      catch (Zallara.GalsaRen.Exceptions.IOException e)
      {
        if (Zallara.GalsaRen.Provider.Tracing.TraceSwitch.TraceInfo)
          Zallara.GalsaRen.Common.Tracing.TraceCall(TraceLevel.Info, e.Message);
        _docSettings = new XmlDocument();
      }

      _location = ReadSetting(ELE_LOCATION);
      _libraryType = ParseValue(ReadSetting(ELE_LIBRARYTYPE), _defaultLibraryType);
      _syncType = ParseValue(ReadSetting(ELE_SYNCTYPE), SyncType.None);
      _updateInterval = ParseValue(ReadSetting(ELE_UPDATEINTERVALMINUTES), DefaultUpdateInterval);
      _purgeAfter = ParseValue(ReadSetting(ELE_PURGEAFTERMINUTES), DefaultPurgeAfter);
    }

    private string ReadSetting(string element)
    {
      XmlElement ele = _docSettings.SelectSingleNode(NODE_ROOT + '/' + NODE_SETTINGS + '/' + element) as XmlElement;
      return ele == null || !ele.HasAttribute(ATT_VALUE) ? null : ele.GetAttribute(ATT_VALUE);
    }

    /// <summary>Last verified (checked) time, UTC, of the library, a publisher or a book.</summary>
    public DateTime GetLastCheckedTimeUtc(string publisher, string book, DateTime defaultValue)
    {
      string nodeSearch = NODE_ROOT + '/' + NODE_TIMES_VERIFIED + '/' + ELE_LASTVERIFIEDTIME;
      if (string.IsNullOrEmpty(publisher))
        nodeSearch += string.Format(CultureInfo.InvariantCulture, "[not(@{0}) and not(@{1})]", ELE_PUBLISHER, ELE_BOOK);
      else
        nodeSearch += TimePredicate(publisher, book);
      return ReadTime(nodeSearch, defaultValue);
    }

    /// <summary>Last synced (modified) time, UTC, of a publisher or a book; none is kept for the library.</summary>
    public DateTime GetLastModifiedTimeUtc(string publisher, string book, DateTime defaultValue)
    {
      if (string.IsNullOrEmpty(publisher))
        return defaultValue;
      return ReadTime(NODE_ROOT + '/' + NODE_TIMES_SYNCED + '/' + ELE_LASTSYNCEDTIME + TimePredicate(publisher, book), defaultValue);
    }

    private static string TimePredicate(string publisher, string book)
    {
      // Same predicates as SetLastVerified and SetLastSynced write.
      if (string.IsNullOrEmpty(book))
        return string.Format(CultureInfo.InvariantCulture, "[@{0}={1} and not(@{2})]", ELE_PUBLISHER, Literal(publisher), ELE_BOOK);
      return string.Format(CultureInfo.InvariantCulture, "[@{0}={1} and @{2}={3}]", ELE_PUBLISHER, Literal(publisher), ELE_BOOK, Literal(book));
    }

    private DateTime ReadTime(string nodeSearch, DateTime defaultValue)
    {
      XmlElement ele = _docTimes.SelectSingleNode(nodeSearch.ToLowerInvariant()) as XmlElement;
      return ele == null ? defaultValue : ParseValue(ele.GetAttribute(ATT_VALUE), defaultValue);
    }
  }
}
