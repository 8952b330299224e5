namespace Zallara.GalsaRen.Provider.Persist
{
	/// <summary>How much a Manager run writes to System.Diagnostics.Trace; compared by value.</summary>
	public enum ReportingLevel
	{
		Error,
		Confirm,
		Info,
		AllSyncActivity,
		Verbose,
		Detail,
		AllActivity,

		/// <summary>Book.cs reports with this name what Library and Publisher report as Error.</summary>
		Summary = Error
	}
}
