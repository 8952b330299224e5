/*
 * Reports whether a path can be written. An existing file must open exclusively for read and write
 * and lack the ReadOnly attribute. For a missing path, it checks that a temporary file can be
 * created in the nearest existing ancestor folder.
 */
using System;
using Zallara.GalsaRen.Content;
using System.IO;
using Zallara.GalsaRen.Exceptions;
using Zallara.GalsaRen.Provider.Persist;

namespace FileAccessChecks
{
  internal static class WritableCheck
  {
    public static bool IsFileWritable(string path)
    {
      bool result = false;

      if (SafeIO.FileExists(path))
      {
        if (CanOpenExclusively(path))
        {
          if ((SafeIO.GetAttributes(path) & FileAttributes.ReadOnly) == 0)
          {
            result = true;
          }
        }
      }
      else if (CanOpenExclusively(path))
      {
        result = true;
      }

      return result;
    }

    private static bool CanOpenExclusively(string path)
    {
      bool result = false;

      try
      {
        // FileMode.Open never creates a file, so a missing path ends up in the catch block.
        using (SafeIO.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
          result = true;
        }
      }
      catch (Zallara.GalsaRen.Exceptions.IOException io)
      {
        // Could have failed because the file doesn't exist..
        // check that a file can be created in the nearest existing folder.
        if (io.InnerException is System.IO.IOException)
        {
          while (path != null && !SafeIO.DirectoryExists(path))
          {
            path = Path.GetDirectoryName(path);
          }

          if (path != null)
          {
            try
            {
              // A GUID keeps the probe name from clashing with existing files.
              string tempFileName = "~galsaren" + Guid.NewGuid().ToString("N",
                System.Globalization.CultureInfo.InvariantCulture)
                + ".tmp";

              path = Path.Combine(path, tempFileName);
              using (FileStream fs = SafeIO.Open(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
              {
                result = true;
              }
              SafeIO.DeleteFile(path);
            }
            catch (Zallara.GalsaRen.Exceptions.IOException)
            {
            }
          }
        }
      }

      return result;
    }
  }
}
