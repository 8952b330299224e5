using System;
using Zallara.GalsaRen.Dom.Filtering;

namespace Zallara.GalsaRen.Provider
{
	/// <summary>
	/// Context handed to a dynamic book plug-in (book.net.dll) before it builds its book. Handlers of
	/// <see cref="FileProvider.ConfigureBook"/> fill in the page, item, current book and filters.
	/// Serializable, because it crosses into the plug-in's AppDomain.
	/// </summary>
	[Serializable]
	public class ConfigureBookEventArgs : EventArgs
	{
		private readonly string _publisherCode;
		private readonly string _bookCode;
		private readonly string _languageCode;

		public ConfigureBookEventArgs(string publisherCode, string bookCode, string languageCode)
		{
			_publisherCode = publisherCode;
			_bookCode = bookCode;
			_languageCode = languageCode;
		}

		public string PublisherCode
		{
			get { return _publisherCode; }
		}

		public string BookCode
		{
			get { return _bookCode; }
		}

		public string LanguageCode
		{
			get { return _languageCode; }
		}

		public string PageReference { get; set; }

		public string ItemId { get; set; }

		public string CurrentPublisherCode { get; set; }

		public string CurrentBookCode { get; set; }

		public FilterCollection Filters { get; set; }
	}

	/// <summary>Represents the method that handles the <c>ConfigureBook</c> event.</summary>
	public delegate void ConfigureBookEventHandler(object sender, ConfigureBookEventArgs e);
}
