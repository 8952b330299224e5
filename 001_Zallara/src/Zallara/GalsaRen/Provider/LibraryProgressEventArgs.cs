using System;
using System.Globalization;

namespace Zallara.GalsaRen.Provider
{
	/// <summary>
	/// Progress or error of a library operation (sync, prepare, expand, compress, download).
	/// A handler may set <see cref="Retry"/> on an error, or <see cref="Cancel"/> to stop the operation.
	/// </summary>
	public class LibraryProgressEventArgs : EventArgs
	{
		private readonly int _progressPercentage;
		private readonly string _message;
		private readonly string _path;
		private readonly Exception _exception;

		public LibraryProgressEventArgs(int progressPercentage)
			: this(progressPercentage, null, null)
		{
		}

		public LibraryProgressEventArgs(int progressPercentage, string message)
			: this(progressPercentage, message, null)
		{
		}

		/// <summary>The message is a format string taking the path as {0}.</summary>
		public LibraryProgressEventArgs(int progressPercentage, string message, string path)
		{
			_progressPercentage = progressPercentage;
			_path = path;
			_message = path == null ? message : Format(message, new object[] { path });
		}

		/// <summary>The message is a format string taking the arguments.</summary>
		public LibraryProgressEventArgs(string message, params object[] args)
		{
			_message = Format(message, args);
			if (args != null && args.Length > 0 && args[0] != null)
			{
				_path = args[0].ToString();
			}
		}

		public LibraryProgressEventArgs(Exception exception)
			: this(exception, null)
		{
		}

		/// <summary>An error at the given address (file or URI).</summary>
		public LibraryProgressEventArgs(Exception exception, string address)
		{
			_exception = exception;
			_path = address;
			_message = exception == null ? address : exception.Message;
		}

		public int ProgressPercentage
		{
			get { return _progressPercentage; }
		}

		public string Message
		{
			get { return _message; }
		}

		/// <summary>The file, folder or address the event is about, if any.</summary>
		public string Path
		{
			get { return _path; }
		}

		/// <summary>The error being reported, or null for progress.</summary>
		public Exception Exception
		{
			get { return _exception; }
		}

		/// <summary>Set by a handler to retry the failed step.</summary>
		public bool Retry { get; set; }

		/// <summary>Set by a handler to cancel the running operation.</summary>
		public bool Cancel { get; set; }

		private static string Format(string message, object[] args)
		{
			if (message == null || args == null || args.Length == 0)
			{
				return message;
			}
			return string.Format(CultureInfo.CurrentCulture, message, args);
		}
	}

	/// <summary>Represents the method that handles library progress events.</summary>
	public delegate void LibraryProgressEventHandler(object sender, LibraryProgressEventArgs e);
}
