using System.IO;

namespace FilterReaders
{
    /// <summary>
    /// Holds no data; constructing it only moves the stream past one header.
    /// </summary>
    internal class SectionHeader
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="content">The content stream to read this record from.</param>
        /// <param name="version">The volume version of this book.</param>
        public SectionHeader(BinaryReader content, int version)
        {
            // pad/skip extra unknown/undocumented field added in version 2.
            content.BaseStream.Seek((version == 1 ? 4 : 8), SeekOrigin.Current);
        }
    }
}
