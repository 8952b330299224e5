namespace BookFiles
{
  using System;
  using System.Collections.Generic;
  using Zallara.GalsaRen.Exceptions;
  using Zallara.GalsaRen.Provider;
  using Zallara.GalsaRen.Provider.Persist;

  /// <summary>
  /// Installs books of one library into another: for every publisher of the source books the
  /// publisher step runs once, then the book step for each book. Subclasses copy or download.
  /// </summary>
  internal abstract class InstallerBase
  {
    private readonly FileProvider _provider;
    private readonly Library _destinationLibrary;
    private readonly IList<Book> _sourceBooks;
    private string _unit = string.Empty;
    private string _destination = string.Empty;
    private int _stageSteps;
    private int _stageStep;

    protected InstallerBase(FileProvider provider, Library destinationLibrary, IList<Book> sourceBooks)
    {
      _provider = provider;
      _destinationLibrary = destinationLibrary;
      _sourceBooks = sourceBooks ?? new List<Book>();
    }

    protected FileProvider Provider
    {
      get { return _provider; }
    }

    protected Library DestinationLibrary
    {
      get { return _destinationLibrary; }
    }

    /// <summary>
    /// Installs every source book, then rewrites the destination listings as a sync does.
    /// Throws <see cref="CancelledException"/> when the provider is cancelled.
    /// </summary>
    public void Run()
    {
      Dictionary<string, Publisher> targets = new Dictionary<string, Publisher>(StringComparer.OrdinalIgnoreCase);
      foreach (Book source in _sourceBooks)
      {
        ThrowIfCancelled();
        Publisher target;
        if (!targets.TryGetValue(source.PublisherCode, out target))
        {
          target = new Publisher(_destinationLibrary, source.Publisher.PublisherCode, null);
          targets.Add(source.PublisherCode, target);
          SyncPublisher(source.Publisher, target);
          ThrowIfCancelled();
        }
        SyncBook(source, new Book(target, source.BookCode, (BookCollection.BookEntry)null));
      }

      if (targets.Count > 0)
      {
        foreach (Publisher target in targets.Values)
        {
          target.SaveBookList();
        }
        _destinationLibrary.WritePublisherListing();
        _destinationLibrary.Refresh();
        global::FileAccessChecks.PersistCache.ClearCache();
      }
    }

    /// <summary>Installs the publisher-level files of <paramref name="source"/> into <paramref name="target"/>.</summary>
    protected abstract void SyncPublisher(Publisher source, Publisher target);

    /// <summary>Installs the files of <paramref name="source"/> into <paramref name="target"/>.</summary>
    protected abstract void SyncBook(Book source, Book target);

    /// <summary>Records the publisher (empty book code) or book now being installed and reports it.</summary>
    protected void BeginUnit(string publisherCode, string publisherDescription, string bookCode, string bookDescription,
      string source, string destination, bool isUpdate)
    {
      _unit = string.IsNullOrEmpty(bookCode)
        ? (string.IsNullOrEmpty(publisherDescription) ? publisherCode : publisherDescription)
        : (string.IsNullOrEmpty(bookDescription) ? bookCode : bookDescription);
      _destination = destination;
      _stageSteps = 0;
      _stageStep = 0;
      Report(new LibraryProgressEventArgs(0, _unit));
    }

    /// <summary>Sets the number of steps of the current publisher or book.</summary>
    protected void InitStageProgress(int steps)
    {
      _stageSteps = steps;
      _stageStep = 0;
    }

    /// <summary>Completes one step of the current publisher or book and reports the progress.</summary>
    protected void NextStageProgress()
    {
      _stageStep++;
      Report(new LibraryProgressEventArgs(Percent, _unit));
    }

    /// <summary>Reports a status text for the current publisher or book.</summary>
    protected void SetStatus(string status)
    {
      Report(new LibraryProgressEventArgs(Percent, status));
    }

    /// <summary>Reports an error; returns whether a handler asked to retry.</summary>
    protected bool ShouldRetry(Exception exception)
    {
      return Report(new LibraryProgressEventArgs(exception, _destination));
    }

    /// <summary>Reports the progress of a download; returns the handler's answer.</summary>
    protected bool ShouldRetry(int percent)
    {
      return Report(new LibraryProgressEventArgs(percent, _unit));
    }

    private int Percent
    {
      get { return _stageSteps <= 0 ? 0 : Math.Min(100, _stageStep * 100 / _stageSteps); }
    }

    private bool Report(LibraryProgressEventArgs e)
    {
      bool retry = _provider.OnProgress(e);
      ThrowIfCancelled();
      return retry;
    }

    private void ThrowIfCancelled()
    {
      if (_provider.Cancelled)
      {
        throw new CancelledException();
      }
    }
  }
}
