using Zallara.GalsaRen.Dom;

namespace Zallara.GalsaRen.Provider
{
	/// <summary>Reads and writes DOM objects by identity; implemented by <see cref="FileProvider"/>.</summary>
	public interface IPersistService
	{
		/// <summary>Loads the object named by the identity (library, publisher, book, page, resource, notes, categories).</summary>
		IPersist Load(IPersistIdentity identity);

		/// <summary>Saves an edited object (note or category collection) and returns it as stored.</summary>
		IPersist Write(IPersist persist);
	}
}
