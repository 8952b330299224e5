// Stand-in for the viewer engine's file access wrapper (Zallara.GalsaRen.Content.SafeIO): the framework's
// file calls, with every I/O failure rethrown as the engine's IOException holding the original exception.
using System;
using System.IO;
using System.Security;
using System.Text;
using IOFile = System.IO.File;
using EngineIOException = Zallara.GalsaRen.Exceptions.IOException;

namespace Zallara.GalsaRen.Content
{
    public static class SafeIO
    {
        private static T Run<T>(Func<T> action)
        {
            try
            {
                return action();
            }
            catch (Exception ex)
            {
                if (ex is System.IO.IOException || ex is UnauthorizedAccessException || ex is SecurityException
                    || ex is NotSupportedException || ex is ArgumentException || ex is ObjectDisposedException)
                    throw new EngineIOException(ex.Message, ex);
                throw;
            }
        }

        private static void Run(Action action)
        {
            Run<object>(() => { action(); return null; });
        }

        public static string Combine(string path1, string path2) { return Run(() => Path.Combine(path1, path2)); }
        public static string GetDirectoryName(string path) { return Run(() => Path.GetDirectoryName(path)); }
        public static string GetTempFileName() { return Run(() => Path.GetTempFileName()); }

        public static bool FileExists(string path) { return IOFile.Exists(path); }
        public static bool DirectoryExists(string path) { return Directory.Exists(path); }
        public static void CreateDirectory(string path) { Run(() => Directory.CreateDirectory(path)); }
        public static void DeleteDirectory(string path, bool recursive) { Run(() => Directory.Delete(path, recursive)); }
        public static void DeleteFile(string path) { Run(() => IOFile.Delete(path)); }
        public static void CopyFile(string source, string destination, bool overwrite) { Run(() => IOFile.Copy(source, destination, overwrite)); }

        public static string[] GetDirectories(string path) { return Run(() => Directory.GetDirectories(path)); }
        public static string[] GetFiles(string path) { return Run(() => Directory.GetFiles(path)); }
        public static string[] GetFiles(string path, string searchPattern) { return Run(() => Directory.GetFiles(path, searchPattern)); }
        public static string[] GetFiles(string path, string searchPattern, SearchOption searchOption) { return Run(() => Directory.GetFiles(path, searchPattern, searchOption)); }

        public static long GetFileLength(string path) { return Run(() => new FileInfo(path).Length); }
        public static FileAttributes GetAttributes(string path) { return Run(() => IOFile.GetAttributes(path)); }
        public static void SetAttributes(string path, FileAttributes attributes) { Run(() => IOFile.SetAttributes(path, attributes)); }
        public static DateTime GetLastWriteTime(string path) { return Run(() => IOFile.GetLastWriteTime(path)); }
        public static DateTime GetLastWriteTimeUtc(string path) { return Run(() => IOFile.GetLastWriteTimeUtc(path)); }
        public static void SetLastWriteTime(string path, DateTime lastWriteTime) { Run(() => IOFile.SetLastWriteTime(path, lastWriteTime)); }

        public static FileStream Open(string path, FileMode mode) { return Run(() => IOFile.Open(path, mode)); }
        public static FileStream Open(string path, FileMode mode, FileAccess access, FileShare share) { return Run(() => IOFile.Open(path, mode, access, share)); }
        public static FileStream OpenRead(string path) { return Run(() => IOFile.OpenRead(path)); }

        public static byte[] ReadAllBytes(string path) { return Run(() => IOFile.ReadAllBytes(path)); }
        public static string ReadAllText(string path) { return Run(() => IOFile.ReadAllText(path)); }
        public static string ReadAllText(string path, Encoding encoding) { return Run(() => IOFile.ReadAllText(path, encoding)); }
        public static void WriteAllBytes(string path, byte[] bytes) { Run(() => IOFile.WriteAllBytes(path, bytes)); }
        public static void WriteAllText(string path, string contents, Encoding encoding) { Run(() => IOFile.WriteAllText(path, contents, encoding)); }

        public static StreamReader CreateStreamReader(Stream stream) { return Run(() => new StreamReader(stream)); }
        public static StreamReader CreateStreamReader(Stream stream, Encoding encoding) { return Run(() => new StreamReader(stream, encoding)); }
        public static string ReadLine(TextReader reader) { return Run(() => reader.ReadLine()); }
        public static string ReadToEnd(TextReader reader) { return Run(() => reader.ReadToEnd()); }

        public static StreamWriter CreateStreamWriter(Stream stream, Encoding encoding) { return Run(() => new StreamWriter(stream, encoding)); }
        public static void Write(TextWriter writer, string value) { Run(() => writer.Write(value)); }
        public static void WriteLine(TextWriter writer, string value) { Run(() => writer.WriteLine(value)); }

        public static long Seek(Stream stream, long offset, SeekOrigin origin) { return Run(() => stream.Seek(offset, origin)); }
        public static void SetLength(Stream stream, long length) { Run(() => stream.SetLength(length)); }
    }
}
