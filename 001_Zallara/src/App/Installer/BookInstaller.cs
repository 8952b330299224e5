namespace App.Installer
{
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.IO;
  using Zallara.GalsaRen.Common;
  using Zallara.GalsaRen.Content;
  using Zallara.GalsaRen.Provider;
  using Zallara.GalsaRen.Provider.Persist;

  /// <include file="Zallara.GalsaRen.Comments.xml" path="/Zallara.GalsaRen.Comments/Utilities/Utility[@name='StaffClassUsageNotes']/Usage"/>
  /// <include file="Zallara.GalsaRen.Comments.xml" path="/Zallara.GalsaRen.Comments/Utilities/Utility[@name='StaffClassCodingStandards']/Status"/>
  internal class BookInstaller : global::BookFiles.InstallerBase
  {
    /// <summary>
    /// Constructs a new instance of <see cref="BookInstaller"/>.
    /// </summary>
    /// <param name="provider"></param>
    /// <param name="destinationLibrary"></param>
    /// <param name="sourceBooks"></param>
    public BookInstaller(FileProvider provider, Library destinationLibrary, IList<Book> sourceBooks)
      : base(provider, destinationLibrary, sourceBooks)
    {
    }

    /// <summary>
    /// Installs the contents of a source publisher to a destination <see cref="Publisher"/>.
    /// </summary>
    protected override void SyncPublisher(Publisher publisher, Publisher targetPublisher)
    {
      // Empty book code and description mark this as a publisher-level install.
      BeginUnit(publisher.PublisherCode, publisher.PublisherDescription, string.Empty, string.Empty, publisher.Location, targetPublisher.Location, false);
      CopyPath(publisher.Location, targetPublisher.Location);
    }

    /// <summary>
    /// Installs the specified source contents to the destination.
    /// </summary>
    protected override void SyncBook(Book book, Book targetBook)
    {
      BeginUnit(book.Publisher.PublisherCode, book.Publisher.PublisherDescription, book.BookCode, book.BookDescription, book.Location, targetBook.Location, false);
      CopyPath(book.Location, targetBook.Location);
    }

    /// <summary>
    /// Copies the contents of one folder to another.
    /// </summary>
    /// <param name="sourcePath"></param>
    /// <param name="destinationPath"></param>
    private void CopyPath(string sourcePath, string destinationPath)
    {
      string[] files = SafeIO.GetFiles(sourcePath, "*", SearchOption.TopDirectoryOnly);
      // One step per top-level file; subfolders are neither copied nor counted.
      InitStageProgress(files.Length);

      while (true)
      {
        try
        {
          if (!SafeIO.DirectoryExists(destinationPath))
          {
            SafeIO.CreateDirectory(destinationPath);
          }
        }
        catch (Zallara.GalsaRen.Exceptions.IOException ex)
        {
          // If the retry is declined, the loop breaks and the file copies below run against a
          // folder that may not exist.
          if (ShouldRetry(ex))
          {
            continue;
          }
        }
        break;
      }

      foreach (string sourceFile in files)
      {
        string fileName = Path.GetFileName(sourceFile);
        string destinationFile = Path.Combine(destinationPath, fileName);
        string format = Translator.TranslateProperty("Description_BooksInstaller_Installing", global::Localization.InstallerStrings.Description_BooksInstaller_Installing);
        SetStatus(string.Format(CultureInfo.CurrentCulture, format, fileName));

        while (true)
        {
          try
          {
            // Overwrite is on, so a file left by an earlier install is replaced instead of failing
            // the copy.
            SafeIO.CopyFile(sourceFile, destinationFile, true);
            // Keeps the source attributes but drops ReadOnly, so a later install can overwrite
            // this copy again.
            SafeIO.SetAttributes(destinationFile, SafeIO.GetAttributes(sourceFile) & ~FileAttributes.ReadOnly);
          }
          catch (Zallara.GalsaRen.Exceptions.IOException ex)
          {
            // When ShouldRetry declines, the file is skipped and still counted as a completed
            // step, so progress always reaches the step count.
            if (ShouldRetry(ex))
            {
              continue;
            }
          }
          break;
        }

        NextStageProgress();
      }
    }

    /// <summary>
    /// Converts a set of manifests into a list of books.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Skips mappings with a missing publisher code or book code.
    /// </para>
    /// </remarks>
    /// <param name="library">
    /// The library associated with the publishers and books.
    /// </param>
    /// <param name="manifests">
    /// A collection of publisher codes and book codes.  Keys are publisher codes, values are book codes.
    /// </param>
    /// <returns>
    /// A read-only collection of books for the specified manifests.
    /// </returns>
    public static IList<Book> BuildBooks(Library library, IList<KeyValuePair<string, string>> manifests)
    {
      List<Book> books = new List<Book>();
      if (manifests != null)
      {
        IDictionary<string, Publisher> publishers = new Dictionary<string, Publisher>(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, string> manifest in manifests)
        {
          // A pair missing either code is skipped silently, so the result can be shorter than the
          // input.
          if (manifest.Key == null || manifest.Value == null)
          {
            continue;
          }

          Publisher publisher;
          if (!publishers.TryGetValue(manifest.Key, out publisher))
          {
            publisher = new Publisher(library, manifest.Key, null);
            // Keyed by the publisher's own code, so later pairs that differ only in letter case
            // from this key reuse the same publisher instead of making another.
            publishers[publisher.PublisherCode] = publisher;
          }
          // Each pair yields one book, so a repeated pair yields duplicate books under one shared
          // publisher.
          books.Add(new Book(publisher, manifest.Value, (BookCollection.BookEntry)null));
        }
      }
      // Null input gives an empty read-only list, never null.
      return books.AsReadOnly();
    }
  }
}
