// Stand-in for the viewer engine's content utilities (Zallara.GalsaRen.Content.Utility): deep copies,
// path resolution and tolerant URI building.
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Zallara.GalsaRen.Content
{
    public static class Utility
    {
        /// <summary>A deep copy of a serializable object graph; null gives null.</summary>
        public static object DeepClone(object source)
        {
            if (source == null)
                return null;
            BinaryFormatter formatter = new BinaryFormatter();
            using (MemoryStream buffer = new MemoryStream())
            {
                formatter.Serialize(buffer, source);
                buffer.Position = 0;
                return formatter.Deserialize(buffer);
            }
        }

        /// <summary>The full path with environment variables expanded; the input when it cannot be resolved.</summary>
        public static string GetResolvedPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;
            try
            {
                return Path.GetFullPath(Environment.ExpandEnvironmentVariables(path));
            }
            catch (Exception ex)
            {
                if (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException || ex is System.Security.SecurityException)
                    return path;
                throw;
            }
        }

        /// <summary>An absolute URI for a URL, UNC or file path; null when there is none.</summary>
        public static Uri GetValidUri(string location)
        {
            if (string.IsNullOrEmpty(location))
                return null;
            Uri uri;
            if (Uri.TryCreate(location, UriKind.Absolute, out uri))
                return uri;
            string resolved = GetResolvedPath(location);
            return Path.IsPathRooted(resolved) && Uri.TryCreate(resolved, UriKind.Absolute, out uri) ? uri : null;
        }

        /// <summary>relative resolved under baseUri (taken as a folder); null for a null base or an invalid result.</summary>
        public static Uri GetValidUri(Uri baseUri, string relative)
        {
            if (baseUri == null)
                return null;
            string folder = baseUri.AbsoluteUri.EndsWith("/", StringComparison.Ordinal) ? baseUri.AbsoluteUri : baseUri.AbsoluteUri + "/";
            Uri result;
            return Uri.TryCreate(new Uri(folder), relative ?? string.Empty, out result) ? result : null;
        }
    }
}
