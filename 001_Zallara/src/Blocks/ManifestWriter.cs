using System.Text;
using System.IO;
using Zallara.GalsaRen.Content;

namespace Blocks
{
  /// <summary>
  /// Creates a publisher's man.def file under the library root.
  /// </summary>
  internal static class ManifestWriter
  {
    /// <summary>
    /// Writes a multi-discipline direct manifest to the specified publisher folder.
    /// </summary>
    /// <remarks>
    /// The manifest is only written if it does not already exist.
    /// </remarks>
    /// <param name="encoding">An encoding format for a .def file e.g. UTF8.</param>
    /// <param name="rootLocation">The root library folder.</param>
    /// <param name="publisherCode">The code for the publisher.</param>
    /// <param name="manifestContent">File contents for the man.def file.</param>
    public static void WriteManifest(Encoding encoding, string rootLocation, 
      string publisherCode, string manifestContent)
    {
      WriteManifestCore(encoding, rootLocation, publisherCode, manifestContent);
    }

    /// <summary>
    /// Writes a multi-discipline direct manifest to the specified publisher folder.
    /// </summary>
    /// <remarks>
    /// The manifest is only written if it does not already exist.
    /// </remarks>
    private static void WriteManifestCore(Encoding encoding, string rootLocation, 
      string publisherCode, string manifestContent)
    {
      // Combines the root location and the publisher
      // code to address the folder location to write to
      string publisherLocation = Path.Combine(rootLocation, publisherCode);
      // The manifest file name is fixed, so each publisher folder holds at most one manifest.
      string publisherManifest = Path.Combine(publisherLocation, "man.def");

      // Create the publisher folder and man.def file only if the
      // file does not already exist.
      if (!SafeIO.FileExists(publisherManifest))
      {
        // The folder is created before the stream is opened, because FileStream cannot create
        // missing directories.
        SafeIO.CreateDirectory(publisherLocation);

        // FileMode.Create would truncate the file, but the existence check above means an existing
        // manifest is never overwritten. Two writers racing past that check can still both write
        // the file.
        using (FileStream fs = new FileStream(publisherManifest, FileMode.Create))
        {
          using (StreamWriter sw = SafeIO.CreateStreamWriter(fs, encoding))
          {
            // WriteLine appends a line terminator after the content.
            SafeIO.WriteLine(sw, manifestContent);
          }
        }
      }
    }
  }
}
