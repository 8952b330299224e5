using System;
using System.Net;

namespace Zallara.GalsaRen.Provider
{
  /// <summary>
  /// Encapsulates a web request for the event arguments of the provider web
  /// download request event.
  /// </summary>
  public sealed class DownloadRequestEventArgs : EventArgs
  {
    /// <summary>
    /// The request is held by reference, so event handlers can configure it before it is sent.
    /// </summary>
    private WebRequest _request;

    /// <summary>
    /// Constructs a <see cref="DownloadRequestEventArgs"/> object.
    /// </summary>
    /// <param name="request">The web request to process.</param>
    public DownloadRequestEventArgs(WebRequest request)
    {
      _request = request;
    }

    /// <summary>
    /// The web request to process.  A web request can return downloaded
    /// bytes from its response stream or XML content to represent a 
    /// simple publisher object such as a provider manifest.
    /// </summary>
    public WebRequest Request
    {
      get { return _request; }
    } 
  }
}
