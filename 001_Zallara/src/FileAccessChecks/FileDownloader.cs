using System;
using System.Net;
using System.IO;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using System.Globalization;
using System.Diagnostics;
using Zallara.GalsaRen.Content;
using Zallara.GalsaRen.Exceptions;
using Zallara.GalsaRen.Provider;
using Localization;
using Tracing = Zallara.GalsaRen.Common.Tracing;
using ProviderTracing = Zallara.GalsaRen.Provider.Tracing;

namespace FileAccessChecks
{
	//
	// Wrapper around the .NET WebClient DownloadFileAsync method
	// Provides an easier usage paradigm, exception handling,
	// credential authentication and a progress indicator through
	// DownloadProgress events.
	//
	/// <exclude/>
	internal sealed class FileDownloader : IDisposable
	{
		#region Constructos

		public FileDownloader()
		{
            _webclient = new ProgressWebClient(this);
            // The proxy uses the process's default credentials until ProxyCredentials is set.
            _webclient.Proxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
			_webclient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(webclient_DownloadProgressChanged);
			_webclient.DownloadFileCompleted += new AsyncCompletedEventHandler(webclient_DownloadFileCompleted);
			_webclient.DownloadBegin += new DownloadRequestEventHandler(webclient_DownloadBegin);
		}

		public void Dispose()
		{
			_webclient.Dispose();
			Delete();
			_semaphore.SafeWaitHandle.Dispose();
			_semaphore.Close();
		}

		#endregion

		#region Properties

		public ICredentials Credentials
		{
			get { return _webclient.Credentials; }
			set { _webclient.Credentials = value; }
		}

		public ICredentials ProxyCredentials
		{
			get { return _webclient.Proxy.Credentials; }
			set { _webclient.Proxy.Credentials = value; }
		}

		public int InactivityTimeoutSeconds
		{
			get
			{
				return _inactivityTimeoutSeconds;
			}

			set
			{
				// Negative values are clamped to 0.
				_inactivityTimeoutSeconds = value < 0 ? 0 : value;
			}
		}

		// Returns the downloaded data
		public Byte[] Data 
        { 
            get
            {
                return _data;
            }
        }

		// Returns the last modified time in universal time
		public DateTime LastModified
		{
			get
			{
				// Computed lazily and cached in _lastModified, which each new download resets. If
				// parsing fails, the value stays DateTime.MinValue and the next read tries again.
				if (IsDateTimeValid(_lastModified) == false)
				{
					if (_uri.Scheme == Uri.UriSchemeFile || _uri.IsUnc)
					{
                        _lastModified = SafeIO.GetLastWriteTime(_uri.LocalPath);
					}
					else if (_uri.Scheme == Uri.UriSchemeHttp || _uri.Scheme == Uri.UriSchemeHttps)
					{
						if (_webclient.ResponseHeaders != null)
						{
							// Lastmodified header is expected to be UTC format
							DateTime.TryParse(_webclient.ResponseHeaders[HttpResponseHeader.LastModified], CultureInfo.InvariantCulture, DateTimeStyles.None, out _lastModified);
						}
					}
				}

				return _lastModified;
			}
		}

		//
		// This property facilities interactive cancellation of an asynchronous ongoing operation
		// under the assumption it is the only thread operating on the instance at any moment
		//
		// System exceptions raised upon cancelling an ongoing operation are not set.
		// The caller, however, must be prepares for CancelledException from DownloadIfModified().
		//
		public bool Cancelled
		{
			get { return _cancelled; }

			set
			{
				if (value == true)
				{
					if (ProviderTracing.TraceSwitch.TraceVerbose) Tracing.TraceCall(TraceLevel.Verbose, "cancelling=" + value.ToString(CultureInfo.InvariantCulture));
					// Passing false only requests cancellation and does not wait. The release that
					// follows is taken by WaitForCompletion, which then sees Cancelled and throws
					// CancelledException.
					EnableOrCancel(false);
				}

				_cancelled = value;
			}
		}

		//
		// This property facilities raising probed exceptions which occurred during the
		// operation under the assumption it is the only thread operating on the instance
		// at any moment
		//
		public Exception Exception { get { return _exception; } }

		public Boolean Offline { get { return _offline; } set { _offline = value; } }

		// Not modified is a dynamically determined property which indicates the URI with
		// the specified If-Modified-Since precondition was not modified and thus the
		// download was not processed
		private Boolean NotModified { get { return _notModified; } }

		// File not found is a dynamically determined property which indicates whether the
		// URI specified was determined to be not found
		private Boolean FileNotFound
		{
			get
			{
				Boolean found = false;

				if (_uri != null)
				{
                    if (_uri.Scheme == Uri.UriSchemeFile || _uri.IsUnc)
					{
                        var file = _uri.LocalPath;

                        // Check root for cases where file is DFS
                        found = _exception != null
                                    && SafeIO.FileExists(file)        == false
                                    && String.IsNullOrEmpty(file)     == false
                                    && SafeIO.DirectoryExists(Path.GetPathRoot(file));
					}
					else if (_exception == null && _data != null && _data.Length == 0 && _webclient.ResponseHeaders != null && String.IsNullOrEmpty(_webclient.ResponseHeaders[HttpResponseHeader.LastModified]))
					{
						found = true;
					}
					else
					{
						// Exception status is nasty to query
                        var wex = _exception as WebException;

                        if (wex != null && wex.Response is HttpWebResponse)
						{
                            found = ((HttpWebResponse) wex.Response).StatusCode == HttpStatusCode.NotFound;
						}
					}
				}

				return found;
			}
		}

		#endregion

		#region Events

		public event LibraryProgressEventHandler DownloadProgress
		{
			add { _downloadProgress += value; }
			remove { _downloadProgress -= value; }
		}

		public event DownloadRequestEventHandler DownloadBegin
		{
			add { _downloadBegin += value; }
			remove { _downloadBegin -= value; }
		}

		#endregion

		#region Methods

		// Performs the blocking asynchronous download operation
		public DownloadResult Download(Uri address)
		{
			return DownloadIfModified(address, DateTime.MinValue);
		}

		// Performs the blocking asynchronous download operation
		public DownloadResult DownloadIfModified(Uri address, DateTime ifModifiedSince)
		{
			// Returns before any state is reset, so Data, Exception and LastModified still
			// describe the previous call.
			if (this.Offline) { return DownloadResult.Failure; }

			LibraryProgressEventArgs progress;

            do
			{
				try
				{
					// Prepare request for new operation
					_notModified = false;
					_ignoreCancel = false;
					_cancelled = false;
					_exception = null;
					_data = null;
					_lastModified = DateTime.MinValue;
					_uri = address;
					_webclient.IfModifiedSince = ifModifiedSince;

					// Clear the cache for each new operation
					Clear();

					if (ProviderTracing.TraceSwitch.TraceVerbose) Tracing.TraceCall(TraceLevel.Verbose, "url=" + _uri.AbsoluteUri + " ifmodifiedsince=" + (IsDateTimeValid(ifModifiedSince) ? ifModifiedSince.ToUniversalTime().ToString() : String.Empty));

					// Blasting starts here
					OnDownloadProgress(new LibraryProgressEventArgs(0, _uri.ToString()));

					_webclient.DownloadFileAsync(_uri, _tempFile);
					// The inactivity clock starts only after the asynchronous download has been
					// started.
					_lastActivity = DateTime.Now;

                    WaitForCompletion();

					if (Cancelled)
					{
						if (ProviderTracing.TraceSwitch.TraceVerbose) Tracing.TraceCall(TraceLevel.Verbose, "cancelled=waiting");
						throw new CancelledException();
					}
				}
				catch (WebException ex)
				{
					// Filter synchronous WebException we cannot catch earlier
					if (_exception == null)
					{
						_exception = ex;
					}

                    Tracing.TraceError(ProviderTracing.TraceSwitch, ex);

					if (ProviderTracing.TraceSwitch.TraceVerbose) Tracing.TraceCall(TraceLevel.Verbose, "cancelling=" + ex.Message);
					// Waits for the completion handler's release and consumes it, so the semaphore
					// is back at zero before a retry starts another download. Without this, the
					// next WaitForCompletion could return at once on a stale release.
					EnableOrCancel(true);
				}

				// Grab an exception to be used for progress notification
				progress = null;

				if (_exception is WebException)
				{
                    var wex = _exception as WebException;

                    if (wex.Response != null && wex.Response is HttpWebResponse)
					{
                        var statusCode = (wex.Response as HttpWebResponse).StatusCode;

						// Only authentication, proxy and gateway failures produce a progress event
						// carrying the exception. The handler can then set Retry; every other HTTP
						// status ends the loop.
						if (   statusCode == HttpStatusCode.ProxyAuthenticationRequired
						    || statusCode == HttpStatusCode.Unauthorized
						    || statusCode == HttpStatusCode.BadGateway
						    || statusCode == HttpStatusCode.ServiceUnavailable
						    || statusCode == HttpStatusCode.GatewayTimeout)
						{
							progress = new LibraryProgressEventArgs(wex, address.ToString());
						}
					}
					else if (   wex.Status == WebExceptionStatus.ProxyNameResolutionFailure
						     || wex.Status == WebExceptionStatus.NameResolutionFailure
						     || wex.Status == WebExceptionStatus.SendFailure
						     || wex.Status == WebExceptionStatus.RequestProhibitedByProxy
						     || wex.Status == WebExceptionStatus.ConnectFailure
						     || wex.Status == WebExceptionStatus.Timeout)
					{
						progress = new LibraryProgressEventArgs(wex, address.ToString());
					}

					// A missing local or UNC file also offers a retry, replacing any progress
					// chosen above.
					if (_uri.Scheme == Uri.UriSchemeFile || _uri.IsUnc)
					{
						if (SafeIO.FileExists(_uri.LocalPath) == false
							&& String.IsNullOrEmpty(_uri.LocalPath) == false)
						{
							progress = new LibraryProgressEventArgs(wex, address.ToString());
						}
					}
				}

				// Notify progress if any
				if (progress == null)
				{
					// Complete the progress for retrieval errors that are not retried
					if (_exception != null)
					{
                        // Ends the progress display for errors that offer no retry.
                        OnDownloadProgress(new LibraryProgressEventArgs(100));
					}

                    // Breaking here means progress is never null when the loop condition reads
                    // progress.Retry.
                    break;
				}
				else
				{
					OnDownloadProgress(progress);

					// A handler can set Cancel on the error notification. OnDownloadProgress then
					// sets Cancelled, and the download stops instead of retrying.
					if (this.Cancelled == true)
					{
						if (ProviderTracing.TraceSwitch.TraceVerbose) Tracing.TraceCall(TraceLevel.Verbose, "cancelled=progress");
                        throw new CancelledException();
					}
				}
			}
			while (progress.Retry);

			// Interpret and Return asynchronous result
			DownloadResult result;

			// The checks are ordered: NotModified wins over FileNotFound, and both win over a
			// recorded exception.
			if (NotModified == true)
			{
				// The caller's own date is reported as the modification time. If no valid date was
				// given, the current time is reported.
				_lastModified = IsDateTimeValid(ifModifiedSince) == true ? ifModifiedSince : DateTime.Now;
				_exception = null;

				result = DownloadResult.NotModified;
			}
			else if (FileNotFound == true)
			{
				result = DownloadResult.FileNotFound;
			}
			else if (Exception != null)
			{
				result = DownloadResult.ExceptionOccured;
			}
			else if (Data != null)
			{
				result = DownloadResult.Success;
			}
			else
			{
				result = DownloadResult.Failure;
			}

			return result;
		}

		#endregion

		#region Private Helpers

        // Prepare cache for new operation
        private void Clear()
        {
            // Delete existing file but ignore a failure
            Delete();

            // Create temporary file
            _tempFile = SafeIO.GetTempFileName();
        }   

        // Delete cache for new operation
        private void Delete()
        {
            try
            {
                if (String.IsNullOrEmpty(_tempFile) == false && SafeIO.FileExists(_tempFile))
                {
                    SafeIO.DeleteFile(_tempFile);
                }
            }
            catch (Zallara.GalsaRen.Exceptions.IOException e)
            {
                Tracing.TraceError(ProviderTracing.TraceSwitch, e);
            }
        }

		//
		// Cancel and/or enable the synchronization semaphore upon the completion or cancellation of the operation
		//
		private void EnableOrCancel(Boolean value)
		{
			_webclient.CancelAsync();

			if (value == true)
			{
				// Give 15 seconds to let the WebClient Release the Semaphore
				DateTime waitTimeout = DateTime.Now.AddSeconds(DefaultWaitTimeoutSeconds);

				Boolean waited = false;

				while (waitTimeout > DateTime.Now && waited == false)
				{
					waited = _semaphore.WaitOne(1000, true);

					if (waited == false)
					{
						Application.DoEvents();
					}
				}

				// Milliseconds is only the millisecond component (0-999) of the time left before
				// the 15 s limit, not the total time.
				if (ProviderTracing.TraceSwitch.TraceVerbose) Tracing.TraceCall(TraceLevel.Verbose, "cancel-completed=" + waited.ToString(CultureInfo.InvariantCulture) + " waited=" + waitTimeout.Subtract(DateTime.Now).Milliseconds.ToString(CultureInfo.InvariantCulture) + "ms");
			}
		}

		//
		// Blocks the current thread to await successful locking of the synchronization semaphore
		// while yielding the CPU allowing other process to run on the system making it suitable
		// for client side processing
		//
		// Additionally, this routine attances timeout by checking the duration since the last
		// activity occurred against the InactivityTimeout value
		//
		private void WaitForCompletion()
		{
			if (ProviderTracing.TraceSwitch.TraceVerbose) Tracing.TraceCall(TraceLevel.Verbose, "waiting=timeout " + InactivityTimeoutSeconds.ToString(CultureInfo.InvariantCulture) + "s");

            // WebClient raises its progress and completion events through the synchronization
            // context of the thread that started the download. On a UI thread they arrive only
            // while messages are pumped, so the wait is split into 100 ms slices with DoEvents
            // between them.
            while (_semaphore.WaitOne(100, true) == false)
			{
				// Every progress or completion event resets _lastActivity, so this measures
				// silence rather than total time. With the default of 15, a download that stalls
				// for 15 s is stopped even if it has run for minutes. A value of 0 stops it on the
				// first empty 100 ms slice.
				if ((DateTime.Now - _lastActivity).TotalSeconds >= InactivityTimeoutSeconds)
				{
					// Set before cancelling so the completion handler does not treat the
					// cancellation it receives as a user cancel.
					_ignoreCancel = true;

					if (ProviderTracing.TraceSwitch.TraceVerbose) Tracing.TraceCall(TraceLevel.Verbose, "cancelling=timeout " + InactivityTimeoutSeconds.ToString(CultureInfo.InvariantCulture) + "s");
					EnableOrCancel(false);

					_exception = new WebException(String.Format(CultureInfo.InvariantCulture, InstallerStrings.Exception_FileDownload_ConnectionNotResponding, _uri.Host), WebExceptionStatus.Timeout);
					// The thrown WebException is caught in DownloadIfModified, which then drains
					// the semaphore. Because _exception is already set here, that catch and the
					// completion handler both keep this timeout error.
					throw _exception;
				}

                // Only a UI thread has messages to pump (Mono's DoEvents needs a display; a console host has none).
                if (Thread.CurrentThread.IsBackground == false && SynchronizationContext.Current is WindowsFormsSynchronizationContext)
				{
					// Yield the CPU to continue making progress
					Application.DoEvents();
				}
			}

			if (ProviderTracing.TraceSwitch.TraceVerbose) Tracing.TraceCall(TraceLevel.Verbose, "semaphore-obtained");
		}

		private static Boolean IsDateTimeValid(DateTime value)
		{
			// Both DateTime.MinValue and 1601-01-01 UTC, the zero point of Windows file times,
			// mean "no date". Neither is sent as a precondition or used as a modification time.
			return value != DateTime.MinValue && value.ToUniversalTime() != new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		}

		private void OnDownloadProgress(LibraryProgressEventArgs e)
		{
			if (_downloadProgress != null)
			{
				_downloadProgress(this, e);
			}

			if (e.Exception != null && ProviderTracing.TraceSwitch.TraceError)
			{
				Tracing.TraceCall(TraceLevel.Error, e.Exception.Message);
			}

			if (e.Cancel == true)
			{
				if (ProviderTracing.TraceSwitch.TraceVerbose) Tracing.TraceCall(TraceLevel.Verbose, "cancelling=user");
				this.Cancelled = true;
			}
		}

		private void OnDownloadBegin(DownloadRequestEventArgs e)
		{
			if (_downloadBegin != null)
			{
				_downloadBegin(this, e);
			}
		}

        #endregion

        #region Event Handlers

        private void webclient_DownloadFileCompleted(Object sender, AsyncCompletedEventArgs e)
		{
			_lastActivity = DateTime.Now;

			if (ProviderTracing.TraceSwitch.TraceVerbose) Tracing.TraceCall(TraceLevel.Verbose, "processed=" + _webclient.Processed.ToString(CultureInfo.InvariantCulture) + " cancelled=" + e.Cancelled.ToString(CultureInfo.InvariantCulture) +" ignorecancel=" + _ignoreCancel.ToString(CultureInfo.InvariantCulture));

            var wex = e.Error as WebException;

			if (wex != null && wex.Response is HttpWebResponse)
			{
                var wresponse = (HttpWebResponse) wex.Response;

                _notModified = wresponse.StatusCode == HttpStatusCode.NotModified;

                if (ProviderTracing.TraceSwitch.TraceError) Tracing.TraceCall((_notModified == false ? TraceLevel.Error : TraceLevel.Info), wresponse.StatusCode.ToString());
			}
			else if (e.Error != null)
			{
				Tracing.TraceError(ProviderTracing.TraceSwitch, e.Error);
			}

			// Cancellation counts as the user's only when a request was actually issued. It does
			// not count when GetWebRequest refused the request (FTP or an unchanged local file) or
			// when the inactivity timeout caused it.
			_cancelled |= (_webclient.Processed == true && e.Cancelled == true && _ignoreCancel == false);
			// An error already recorded, such as the timeout, takes precedence over the completion
			// error. When no request was issued, the completion error is not recorded at all.
			_exception = (_webclient.Processed == true && _exception == null ? e.Error : _exception);
			_data = null;

			//
			// Since the ProgressChanged percentage was observed to be unreliable
			// in reporting the full 100% completion, we must assume completion event
			// reports 100% completion.
			//
			if (_webclient.Processed == true && _cancelled == false && _exception == null)
			{
				try
				{
                    // A failure to read the temporary file is recorded as the result's exception,
                    // and progress is not completed.
                    _data = SafeIO.ReadAllBytes(_tempFile);
                    OnDownloadProgress(new LibraryProgressEventArgs(100));
				}
				catch (Zallara.GalsaRen.Exceptions.IOException ex)
				{
					_exception = ex;
                    Tracing.TraceError(ProviderTracing.TraceSwitch, ex);
				}
			}

			// The temporary file is removed after reading, so Data holds the only copy of the
			// content.
			Delete();

			if (ProviderTracing.TraceSwitch.TraceVerbose && _cancelled == false && _webclient.ResponseHeaders != null)
			{
				foreach (String header in _webclient.ResponseHeaders.AllKeys)
				{
					Tracing.TraceCall(TraceLevel.Verbose, "header=" + header + " value=" + _webclient.ResponseHeaders[header]);
				}
			}

			// Enable the loop, effectively the thread synchronization, to resume execution
			try
			{
                _semaphore.Release();

                if (ProviderTracing.TraceSwitch.TraceVerbose) Tracing.TraceCall(TraceLevel.Verbose, "semaphore-released");
			}
			catch (SemaphoreFullException)
			{
				// Ignore - We tried to release an already enabled semaphore 
			}
		}

		private void webclient_DownloadProgressChanged(Object sender, DownloadProgressChangedEventArgs e)
		{
			_lastActivity = DateTime.Now;

			// Ignore 0 as a starting event and 100 as a completion event.
			// We handle starting and completion manually since DownloadFileAcomplete does not always return 100
			// leading to race-conditions. We use our forced 100% as completion event. In some cases the 
			// ProgressChanged even will stop at 63%, skipping the last two events we use to signal completion as it 
			// dones not understand compression.
			if (e.ProgressPercentage > 0 && e.ProgressPercentage < 100)
			{
				if (ProviderTracing.TraceSwitch.TraceVerbose) Tracing.TraceCall(TraceLevel.Verbose, "file=" + _uri.ToString() + " bytes_received =" + e.BytesReceived + " bytes_total=" + e.TotalBytesToReceive + " completed=" + e.ProgressPercentage + "%");
				OnDownloadProgress(new LibraryProgressEventArgs(e.ProgressPercentage));
			}
		}

		private void webclient_DownloadBegin(Object sender, DownloadRequestEventArgs e)
		{
			OnDownloadBegin(e);
		}

		#endregion

		#region ProgressWebClient

        /// <summary>
        /// WebClient that applies the If-Modified-Since precondition, refuses FTP, skips unchanged
        /// local files and raises DownloadBegin for each request it creates.
        /// </summary>
        private class ProgressWebClient : WebClient
        {
            #region Constructors

            public ProgressWebClient(FileDownloader fileDownload)
            {
                _fileDownload = fileDownload;
            }

            #endregion
            #region Properties


            public DateTime IfModifiedSince { set { _ifModifiedSince = value; } }

            public Boolean Processed { get { return _processed; } }

            #endregion
            #region Methods

            protected override WebRequest GetWebRequest(Uri address)
            {
                var request = base.GetWebRequest(address);

                // Marks that a real request was made. The FTP and unchanged-file branches reset
                // this to false so that their self-inflicted cancellation is not reported as an
                // error or a user cancel.
                _processed = true;

                var httpWebRequest = request as HttpWebRequest;

                if (httpWebRequest != null)
                {
                    // Sends credentials with the first request rather than waiting for an
                    // authentication challenge.
                    httpWebRequest.PreAuthenticate = true;

                    // Download() passes DateTime.MinValue, so no If-Modified-Since header is sent
                    // and the request is unconditional.
                    if (IsDateTimeValid(_ifModifiedSince) == true)
                    {
                        httpWebRequest.IfModifiedSince = _ifModifiedSince;
                    }
                }
                else
                {
                    var ftpWebRequest = request as FtpWebRequest;

                    if (ftpWebRequest != null)
                    {
                        _processed = false;
                        this.CancelAsync();

                        // Disable support for downloading from ftp sites at server level
                        return null;
                    }

                    var fileWebRequest = request as FileWebRequest;

                    if (fileWebRequest != null)
                    {
                        // Local files get their last-modified time before the transfer.
                        // LastModified then does not need response headers, which file requests do
                        // not have.
                        _fileDownload._lastModified = SafeIO.GetLastWriteTime(address.LocalPath);

                        // The file is skipped only when both dates are real and the file is not
                        // newer. For example, a file written at 10:00 with an If-Modified-Since of
                        // 10:05 yields NotModified.
                        if (IsDateTimeValid(_ifModifiedSince) == true
                            && IsDateTimeValid(_fileDownload._lastModified) == true
                            && _fileDownload._lastModified <= _ifModifiedSince)
                        {
                            _fileDownload._notModified = true;
                            _processed = false;
                            this.CancelAsync();

                            return null;
                        }
                    }
                }

                OnDownloadBegin(new DownloadRequestEventArgs(request));

                return request;
            }

            private void OnDownloadBegin(DownloadRequestEventArgs e)
            {
                if (_downloadBegin != null)
                {
                    _downloadBegin(this, e);
                }
            }

            #endregion
            #region Events

            public event DownloadRequestEventHandler DownloadBegin
            {
                add { _downloadBegin += value; }
                remove { _downloadBegin -= value; }
            }

            #endregion
            #region Variables

            private DateTime _ifModifiedSince;
            private FileDownloader _fileDownload;
            private Boolean _processed;
            private DownloadRequestEventHandler _downloadBegin;

            #endregion
        }

		#endregion
		
		#region Types

		public enum DownloadResult
		{
			Success,
			NotModified,
			ExceptionOccured,
			FileNotFound,
			Failure
		}

		#endregion

		#region Constants

		internal const int DefaultInactivityTimeoutSeconds = 15;
		internal const int DefaultWaitTimeoutSeconds = 15;

		#endregion

		#region Variables

		private ProgressWebClient _webclient;
		private Uri _uri;
		private Exception _exception;

		private Boolean _cancelled;
		private Boolean _notModified;

        private DateTime _lastModified;
        private Byte[] _data;

		private LibraryProgressEventHandler _downloadProgress;
        private DownloadRequestEventHandler _downloadBegin;

		private Boolean _offline;

        /// <summary>
        /// Starts unsignalled with a maximum count of one: only the completion handler releases it
        /// and only the waiting loops take it. A second release while it is already signalled
        /// raises SemaphoreFullException, which the handler ignores.
        /// </summary>
        private Semaphore _semaphore = new Semaphore(0, 1);

		private int _inactivityTimeoutSeconds = DefaultInactivityTimeoutSeconds;
		private DateTime _lastActivity;

		private Boolean _ignoreCancel;
        private String _tempFile;

		#endregion
	}
}
