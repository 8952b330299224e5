/*
 * Defines an enum whose members are Entry, fixed at 0, and List, fixed at 1.
 */
namespace App.Installer
{
	internal enum ListingMode
	{
		Entry = 0, List = 1
	}
}
