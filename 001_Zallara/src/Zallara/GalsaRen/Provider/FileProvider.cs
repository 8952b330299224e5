using System;
using System.Net.NetworkInformation;
using System.Text;
using System.Xml;
using FileAccessChecks;
using Zallara.GalsaRen.Dom;
using Zallara.GalsaRen.Provider.Persist;

namespace Zallara.GalsaRen.Provider
{
	/// <summary>
	/// The file-based provider a host creates. It serves DOM objects read from the configured
	/// library folders through <see cref="IPersistService"/>, owns the shared downloader, and
	/// raises the progress, download and dynamic-book events of every library operation.
	/// </summary>
	public sealed class FileProvider : IPersistService, IDisposable
	{
		private readonly object _downloadLock = new object();
		private XmlElement _libraries;
		private readonly Encoding _encoding;
		private readonly string _languageCode;
		private readonly string _privateNotesDirectory;
		private readonly string _publicNotesDirectory;
		private FileDownloader _fileDownload;
		private volatile bool _workOffline;
		private volatile bool _cancelled;
		private string _viewerVersion = typeof(FileProvider).Assembly.GetName().Version.ToString();

		/// <summary>Creates a provider.</summary>
		/// <param name="libraries">The library list, <c>&lt;libraries&gt;&lt;library value="folder" [disabled="True"]/&gt;...</c>.</param>
		/// <param name="encoding">Code page of .def and .lst files; null gives the system default.</param>
		/// <param name="languageCode">Language of the user interface.</param>
		/// <param name="privateNotesDirectory">Folder of private notes and category.pri.</param>
		/// <param name="publicNotesDirectory">Folder of public notes and category.pub.</param>
		public FileProvider(XmlElement libraries, Encoding encoding, string languageCode, string privateNotesDirectory, string publicNotesDirectory)
		{
			_libraries = libraries;
			_encoding = encoding ?? Encoding.Default;
			_languageCode = languageCode;
			_privateNotesDirectory = privateNotesDirectory;
			_publicNotesDirectory = publicNotesDirectory;
			DefaultLibraryType = LibraryType.Local;
		}

		#region Events

		/// <summary>Progress and errors of synchronising, purging and downloading. Handlers may set Retry or Cancel.</summary>
		public event LibraryProgressEventHandler LibraryProgress;

		/// <summary>Progress and errors of preparing listings and manifests.</summary>
		public event LibraryProgressEventHandler PrepareProgress;

		/// <summary>Progress and errors of expanding single-file books.</summary>
		public event LibraryProgressEventHandler ExpandProgress;

		/// <summary>Progress and errors of compressing books into single files.</summary>
		public event LibraryProgressEventHandler CompressProgress;

		/// <summary>Raised with each web request before it is sent, so a host can set credentials, headers or proxy.</summary>
		public event DownloadRequestEventHandler DownloadRequest;

		/// <summary>Raised before a dynamic book plug-in builds its book.</summary>
		public event ConfigureBookEventHandler ConfigureBook;

		#endregion

		#region Settings

		/// <summary>The library list element; setting it drops every cached object.</summary>
		public XmlElement Libraries
		{
			get { return _libraries; }
			set
			{
				_libraries = value;
				PersistCache.ClearCache();
			}
		}

		public Encoding Encoding
		{
			get { return _encoding; }
		}

		public string LanguageCode
		{
			get { return _languageCode; }
		}

		public string PrivateNotesDirectory
		{
			get { return _privateNotesDirectory; }
		}

		public string PublicNotesDirectory
		{
			get { return _publicNotesDirectory; }
		}

		/// <summary>True: listings are man.lstx/book.lstx in UTF-8 instead of man.lst/book.lst.</summary>
		public bool UseUnicodeListings { get; set; }

		/// <summary>Type of a library whose remote.config names none.</summary>
		public LibraryType DefaultLibraryType { get; set; }

		/// <summary>True: every library is treated as <see cref="DefaultLibraryType"/>.</summary>
		public bool ForceDefaultLibraryType { get; set; }

		/// <summary>Version of the viewer reported to books; defaults to this assembly's version.</summary>
		public string ViewerVersion
		{
			get { return _viewerVersion; }
			set { _viewerVersion = value; }
		}

		/// <summary>The user's "work offline" choice: no downloads are attempted.</summary>
		public bool WorkOffline
		{
			get { return _workOffline; }
			set
			{
				_workOffline = value;
				lock (_downloadLock)
				{
					if (_fileDownload != null)
					{
						_fileDownload.Offline = value;
					}
				}
			}
		}

		/// <summary>True when working offline or when no network is available.</summary>
		public bool IsOffline
		{
			get { return _workOffline || !NetworkInterface.GetIsNetworkAvailable(); }
		}

		/// <summary>Cancels the running operation; setting it also aborts a running download.</summary>
		public bool Cancelled
		{
			get { return _cancelled; }
			set
			{
				_cancelled = value;
				if (value)
				{
					lock (_downloadLock)
					{
						if (_fileDownload != null)
						{
							_fileDownload.Cancelled = true;
						}
					}
				}
			}
		}

		/// <summary>The downloader shared by every library of this provider, created on first use.</summary>
		internal FileDownloader FileDownload
		{
			get
			{
				lock (_downloadLock)
				{
					if (_fileDownload == null)
					{
						FileDownloader download = new FileDownloader();
						download.Offline = _workOffline;
						download.DownloadProgress += new LibraryProgressEventHandler(FileDownload_DownloadProgress);
						download.DownloadBegin += new DownloadRequestEventHandler(FileDownload_DownloadBegin);
						_fileDownload = download;
					}
					return _fileDownload;
				}
			}
		}

		#endregion

		#region Library management

		/// <summary>Creates a manager over the current library list, to sync, prepare, compress, expand or install.</summary>
		public IPersistManager CreateManager()
		{
			return new Manager(this, _libraries);
		}

		/// <summary>Takes the library list (order and disabled flags) of a manager as the provider's list.</summary>
		public void SaveLibraries(IPersistManager manager)
		{
			Libraries = LibraryCollection.CreateXml(manager.Libraries);
		}

		#endregion

		#region IPersistService

		public IPersist Load(IPersistIdentity identity)
		{
			return PersistCache.LoadPersist(this, identity);
		}

		public IPersist Write(IPersist persist)
		{
			return PersistCache.WritePersist(this, persist);
		}

		#endregion

		#region Event raising

		/// <summary>Raises <see cref="LibraryProgress"/>; returns whether a handler asked to retry.</summary>
		internal bool OnProgress(LibraryProgressEventArgs e)
		{
			return Raise(LibraryProgress, e);
		}

		internal bool OnPrepareProgress(LibraryProgressEventArgs e)
		{
			return Raise(PrepareProgress, e);
		}

		internal bool OnExpandProgress(LibraryProgressEventArgs e)
		{
			return Raise(ExpandProgress, e);
		}

		internal bool OnCompressProgress(LibraryProgressEventArgs e)
		{
			return Raise(CompressProgress, e);
		}

		internal void OnConfigureBook(ConfigureBookEventArgs e)
		{
			ConfigureBookEventHandler handler = ConfigureBook;
			if (handler != null)
			{
				handler(this, e);
			}
		}

		private bool Raise(LibraryProgressEventHandler handler, LibraryProgressEventArgs e)
		{
			if (handler != null)
			{
				handler(this, e);
			}
			if (e.Cancel)
			{
				Cancelled = true;
			}
			return e.Retry;
		}

		private void FileDownload_DownloadProgress(object sender, LibraryProgressEventArgs e)
		{
			// The downloader itself stops on e.Cancel; the flag stops the operation around it.
			LibraryProgressEventHandler handler = LibraryProgress;
			if (handler != null)
			{
				handler(this, e);
			}
			if (e.Cancel)
			{
				_cancelled = true;
			}
		}

		private void FileDownload_DownloadBegin(object sender, DownloadRequestEventArgs e)
		{
			DownloadRequestEventHandler handler = DownloadRequest;
			if (handler != null)
			{
				handler(this, e);
			}
		}

		#endregion

		public void Dispose()
		{
			lock (_downloadLock)
			{
				if (_fileDownload != null)
				{
					_fileDownload.Dispose();
					_fileDownload = null;
				}
			}
		}
	}
}
