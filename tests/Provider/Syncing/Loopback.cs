/*
 * Sets up sync tests: a source library prepared through FileProvider, local libraries saved with
 * sync settings, and syncs run with Trace output captured. Two servers publish a folder over HTTP
 * on a free loopback port. PythonServer runs python3's http.server as a child process.
 * ListenerServer serves in-process with a 503 countdown, 404s, conditional 304s and a log of
 * requests. The libraries and servers share no state beyond the files on disk and the process-wide
 * Trace listeners.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Zallara.GalsaRen.Provider;
using Zallara.GalsaRen.Provider.Persist;

namespace Zallara.Tests.Provider.Syncing
{
    /// <summary>
    /// Source libraries served from this machine, and the host's part of a sync: a small source
    /// library prepared by the provider, local libraries pointed at a location, trace capture.
    /// </summary>
    public static class Loopback
    {
        /// <summary>
        /// The same single-byte code page is used for written text and for the provider.
        /// </summary>
        public static readonly Encoding Code = Encoding.GetEncoding(1252);

        /// <summary>
        /// At least one folder is required: `folders[0]` fixes where the private and public folders
        /// go.
        /// </summary>
        public static FileProvider Provider(params string[] folders)
        {
            XmlDocument document = new XmlDocument();
            XmlElement list = document.CreateElement("libraries");
            foreach (string folder in folders)
            {
                XmlElement element = document.CreateElement("library");
                element.SetAttribute("value", folder);
                list.AppendChild(element);
            }
            // The private and public folders are siblings of the first folder. For example, /t/src
            // gives /t/src/../private and /t/src/../public.
            FileProvider provider = new FileProvider(list, Code, "en", Path.Combine(folders[0], "..", "private"), Path.Combine(folders[0], "..", "public"));
            provider.Libraries = list; // drops what an earlier test left in the shared cache
            return provider;
        }

        /// <summary>Source: acme (man.def with an extra file readme.txt) with book pump01, plus any more books; prepared.</summary>
        public static void Source(string folder, params string[] moreBooks)
        {
            // The MAN_FILE record names readme.txt, which is written next to the publisher file.
            Text(Path.Combine(folder, "acme", "man.def"), "Acme Corporation\r\nMAN_FILE,readme.txt\r\n");
            Text(Path.Combine(folder, "acme", "readme.txt"), "extra");
            Text(Path.Combine(folder, "acme", "pump01", "book.def"), "Pump Manual\r\n");
            Text(Path.Combine(folder, "acme", "pump01", "page1.xml"), "hello");
            // Each extra book is written as "publisher/book". For example, "bolt/nut01" creates
            // bolt/man.def ("bolt Works") if it is missing, and bolt/nut01/book.def ("bolt/nut01
            // Manual").
            foreach (string book in moreBooks)
            {
                string publisher = Path.Combine(folder, book.Split('/')[0], "man.def");
                if (!File.Exists(publisher))
                    Text(publisher, book.Split('/')[0] + " Works\r\n");
                Text(Path.Combine(folder, book.Replace('/', Path.DirectorySeparatorChar), "book.def"), book + " Manual\r\n");
            }
            // Prepared only after every file exists, so the prepared output covers the extra
            // books.
            Prepare(folder);
        }

        public static void Prepare(string folder)
        {
            // The provider is disposed right after preparing, and a false result becomes an
            // exception.
            using (FileProvider provider = Provider(folder))
                if (!provider.CreateManager().Prepare(true))
                    throw new InvalidOperationException("prepare failed");
        }

        /// <summary>Creates a local library folder whose remote.config points at the location.</summary>
        public static void Local(string folder, string location, LibraryType type = LibraryType.Local, SyncType sync = SyncType.Full, int purgeMinutes = 60)
        {
            // The folder is created first so the provider has a library folder to open.
            Directory.CreateDirectory(folder);
            using (FileProvider provider = Provider(folder))
            {
                // The provider was given only this folder, so the first library is this one.
                IPersistLibrary library = provider.CreateManager().Libraries.First();
                library.LibraryType = type;
                library.SyncType = sync;
                library.SyncLocation = location;
                library.PurgeIntervalMinutes = purgeMinutes;
                // Nothing is written to disk until `Save`; the four settings above are stored
                // together.
                library.Save();
            }
        }

        /// <summary>What a host does around a sync: verbose reporting, Syncing set, then Sync. The trace is returned.</summary>
        public static string Sync(FileProvider provider, out bool result)
        {
            // Reporting level and the Syncing flag are set on the manager before `Sync`, and
            // Syncing is cleared afterwards.
            IPersistManager manager = provider.CreateManager();
            using (TraceCapture trace = new TraceCapture())
            {
                manager.ReportingLevel = ReportingLevel.Verbose;
                manager.Syncing = true;
                result = manager.Sync();
                manager.Syncing = false;
                // The text is read before disposal removes the listener, so it covers everything
                // traced during the sync.
                return trace.Text;
            }
        }

        public static string Sync(string folder)
        {
            using (FileProvider provider = Provider(folder))
            {
                bool result;
                string trace = Sync(provider, out result);
                // The captured trace is put into the exception message, so a failed sync shows
                // what it reported.
                if (!result)
                    throw new InvalidOperationException("sync failed: " + trace);
                return trace;
            }
        }

        /// <summary>Sets the synced time of a publisher (book null) or book in remote.times.</summary>
        public static void Backdate(string folder, string publisher, string book, DateTime utc)
        {
            // Times are stored as yyyyMMddHHmmss strings in remote.times. The value is formatted
            // as given, so the caller passes a UTC time.
            string path = Path.Combine(folder, "remote.times");
            XmlDocument document = new XmlDocument();
            document.Load(path);
            // With book null, the match is the publisher's entry that has no book attribute;
            // otherwise it is the entry with both attributes.
            string predicate = book == null ? "[@publisher='" + publisher + "' and not(@book)]" : "[@publisher='" + publisher + "' and @book='" + book + "']";
            XmlElement entry = (XmlElement)document.SelectSingleNode("//lastsyncedtime" + predicate);
            entry.SetAttribute("value", utc.ToString("yyyyMMddHHmmss"));
            document.Save(path);
        }

        public static void Text(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text, Code);
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick a free port. Stopping the listener releases it for the
            // server that is started next.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public sealed class TraceCapture : IDisposable
        {
            private readonly StringWriter _writer = new StringWriter();
            private readonly TextWriterTraceListener _listener;

            public TraceCapture()
            {
                _listener = new TextWriterTraceListener(_writer);
                // `Trace.Listeners` is process-wide, so output from any thread is captured while
                // this listener is registered.
                Trace.Listeners.Add(_listener);
            }

            /// <summary>
            /// `Trace.Flush` pushes buffered listener output into the writer before it is read.
            /// </summary>
            public string Text { get { Trace.Flush(); return _writer.ToString(); } }

            public void Dispose()
            {
                // Only removes the listener, which ends the capture; text already written stays in
                // the writer.
                Trace.Listeners.Remove(_listener);
            }
        }
    }

    /// <summary>python3's static file server on 127.0.0.1 over a folder, stopped when disposed.</summary>
    public sealed class PythonServer : IDisposable
    {
        private readonly Process _process;

        public PythonServer(string folder)
        {
            // The URL ends in "/", so library locations can be built from it by appending paths.
            int port = Loopback.FreePort();
            Url = "http://127.0.0.1:" + port + "/";
            _process = Process.Start(new ProcessStartInfo("python3", "-m http.server " + port + " --bind 127.0.0.1 --directory \"" + folder + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            // The redirected output and error streams are read asynchronously and discarded, so a
            // full pipe cannot block the child.
            _process.OutputDataReceived += (s, e) => { };
            _process.ErrorDataReceived += (s, e) => { };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // Polls every 100 ms until a TCP connect succeeds, for up to 15 seconds.
            for (DateTime end = DateTime.Now.AddSeconds(15); ; Thread.Sleep(100))
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                        break;
                }
                catch (SocketException)
                {
                    // Gives up once the deadline passes or python3 has already exited, such as
                    // when the port was taken.
                    if (DateTime.Now > end || _process.HasExited)
                        throw new InvalidOperationException("python3 http.server did not start");
                }
            }
        }

        public string Url { get; }

        public void Dispose()
        {
            // The process is killed only if it is still running, and exit is awaited for up to 5
            // seconds.
            if (!_process.HasExited)
                _process.Kill();
            _process.WaitForExit(5000);
            _process.Dispose();
        }
    }

    /// <summary>
    /// A static file server in the test (HttpListener): Last-Modified and If-Modified-Since, 404,
    /// and a number of 503 answers before the first real one; it records what it was asked.
    /// </summary>
    public sealed class ListenerServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _folder;
        private readonly Thread _thread;

        public ListenerServer(string folder)
        {
            _folder = folder;
            Url = "http://127.0.0.1:" + Loopback.FreePort() + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // A background thread, so a server left running does not keep the test process alive.
            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
        }

        public string Url { get; }

        /// <summary>
        /// The number of requests still to be answered with 503. Each request decrements it, and it
        /// takes precedence over 404 and file serving.
        /// </summary>
        public int Unavailable { get; set; }

        /// <summary>False: no Last-Modified header is sent.</summary>
        public bool SendsModificationTimes { get; set; } = true;

        /// <summary>Path, If-Modified-Since header, X-Host header and status of each request.</summary>
        public List<string[]> Requests { get; } = new List<string[]>();

        private void Serve()
        {
            // `Close` in `Dispose` makes `GetContext` throw, which ends the loop.
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                // The URL path is unescaped and joined to the folder. For example, "/acme/man.def"
                // maps to folder/acme/man.def.
                string path = Path.Combine(_folder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
                HttpListenerResponse response = context.Response;
                string since = context.Request.Headers["If-Modified-Since"];
                if (Unavailable > 0)
                {
                    Unavailable--;
                    response.StatusCode = 503;
                }
                else if (!File.Exists(path))
                    response.StatusCode = 404;
                else
                {
                    DateTime modified = File.GetLastWriteTimeUtc(path);
                    // Truncated to whole seconds, as an HTTP date carries no fractions. For
                    // example, 12:00:00.7 becomes 12:00:00, so an If-Modified-Since of 12:00:00
                    // gets a 304.
                    modified = modified.AddTicks(-(modified.Ticks % TimeSpan.TicksPerSecond));
                    if (SendsModificationTimes)
                        response.Headers["Last-Modified"] = modified.ToString("r");
                    DateTime sinceTime;
                    // The header is parsed as UTC; a file not newer than it gets 304 with no body,
                    // and an unparsable header gets the full file.
                    if (since != null && DateTime.TryParse(since, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out sinceTime) && modified <= sinceTime)
                        response.StatusCode = 304;
                    else
                    {
                        byte[] data = File.ReadAllBytes(path);
                        response.ContentLength64 = data.Length;
                        response.OutputStream.Write(data, 0, data.Length);
                    }
                }
                // Locked because tests read `Requests` from another thread. The recorded status is
                // the one set above, 200 when none was set.
                lock (Requests)
                    Requests.Add(new[] { context.Request.Url.AbsolutePath, since, context.Request.Headers["X-Host"], response.StatusCode.ToString() });
                // Closing the response sends it, including 503, 404 and 304 answers that have no
                // body.
                response.Close();
            }
        }

        public void Dispose()
        {
            // `Close` stops the listener, which unblocks `GetContext`; the serving thread is then
            // given up to 5 seconds to end.
            _listener.Close();
            _thread.Join(5000);
        }
    }
}
