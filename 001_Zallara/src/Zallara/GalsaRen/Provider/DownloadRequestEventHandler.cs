namespace Zallara.GalsaRen.Provider
{
	/// <summary>Represents the method that handles the <c>DownloadRequest</c> event.</summary>
	public delegate void DownloadRequestEventHandler( object sender, DownloadRequestEventArgs e );
}
