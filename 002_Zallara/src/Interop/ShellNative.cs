/*
 * Declares the shell32 call that writes a special folder's path into a caller-sized StringBuilder,
 * and the folder number passed to it.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Interop
{
    internal class ShellNative
    {
        public const int FolderId = 46;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern bool SHGetSpecialFolderPath(IntPtr hwndOwner, [Out] StringBuilder lpszPath, int nFolder, [MarshalAs(UnmanagedType.Bool)] bool fCreate);

        /// <summary>
        /// Private, so the class is never instantiated and only its static members are used.
        /// </summary>
        private ShellNative()
        {
        }
    }
}
