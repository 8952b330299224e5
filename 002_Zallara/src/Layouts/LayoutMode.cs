/*
 * Enumerates three layout modes, Vertical, Horizontal and Tabbed, numbered 0 to 2.
 */
using System.Windows.Forms;

using Zallara.Windows.Shell.Utility;

namespace Layouts
{
    internal enum LayoutMode
    {
        Vertical,
        Horizontal,
        Tabbed
    }
}
