using System.Collections.Generic;

namespace Blocks
{
    /// <summary>
    /// The entry fields every book has; the position in List numbers the e-NNNN.pix index files.
    /// </summary>
    internal static class PredefinedEntryFieldNames
    {
        private static readonly string[] _names = new string[]
        {
            "Item Id", "Part Number", "Description", "Alternate Code", "Weight", "Units", "Quantity",
        };

        public static IEnumerable<string> List
        {
            get { return _names; }
        }
    }
}
