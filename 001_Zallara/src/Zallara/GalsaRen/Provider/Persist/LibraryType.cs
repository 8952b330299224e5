namespace Zallara.GalsaRen.Provider.Persist
{
	/// <summary>
	/// Kind of a library folder; stored by name in remote.config. Several names denote one kind:
	/// the files test the same kind under different names (e.g. "never expires" is written
	/// Local/Browse, Deployed/Browse and None/CD).
	/// </summary>
	public enum LibraryType
	{
		/// <summary>Local folder; no download, never expires.</summary>
		Local,
		/// <summary>Read-only media; browsed in place, never expires.</summary>
		Browse,
		/// <summary>Fetches listed content on demand from its sync location.</summary>
		Cached,
		/// <summary>Listing taken from the sync location when absent locally.</summary>
		Remote,
		Normal,
		Mobile,
		ReadOnlyClient,
		Mini,
		Desktop,
		MultipleDisciplineDirect,
		SingleDisciplineDirect,
		Folder,
		Packed,
		EmbeddedPacked,

		None = Local,
		Deployed = Local,
		Personal = Local,
		NoLibrary = Local,
		CD = Browse,
		Client = Browse,
		Simple = Cached,
		Usb = Cached,
		Online = Remote
	}
}
