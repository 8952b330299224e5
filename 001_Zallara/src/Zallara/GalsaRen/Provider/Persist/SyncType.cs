namespace Zallara.GalsaRen.Provider.Persist
{
	/// <summary>How a library mirrors its sync location; stored by name in remote.config.</summary>
	public enum SyncType
	{
		/// <summary>No synchronisation.</summary>
		None,
		/// <summary>Follow the remote listings, add new items and purge removed ones.</summary>
		Full,
		/// <summary>Refresh only the publisher files already present.</summary>
		Manifest,
		/// <summary>Check every indexed book file.</summary>
		VersionCheckAll,
		CheckAll,

		/// <summary>Publisher.cs tests this name where Library and Book test None.</summary>
		Offline = None
	}
}
