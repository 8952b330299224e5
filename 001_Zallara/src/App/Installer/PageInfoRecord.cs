/*
 * Reads one page record from a binary stream in one of two layouts and resolves its title and page
 * number indexes into the text that PageList exposes.
 */
using System.Text;
using System.IO;
using FieldListReaders;

namespace App.Installer
{
    class PageInfoRecord
    {
        int titleIndex;
        int pageNumberIndex;
        
        public string pageTitle;
        public string pageNumber;
        public int extraFieldCount;
        
        public PageInfoRecord(BinaryReader content, int version)
        {
            switch (version)
            {
                // Version 1 is 22 bytes and carries only a 16-bit title index; the page number
                // index and extra field count stay 0.
                case 1:
                    {
                        content.BaseStream.Seek(12, SeekOrigin.Current);
                        this.titleIndex = content.ReadUInt16();
                        content.BaseStream.Seek(8, SeekOrigin.Current);
                        break;
                    }
                // Other versions are 16 bytes: title index, extra field count, 6 padding bytes,
                // page number index.
                default:
                    {
                        this.titleIndex = content.ReadInt32();
                        this.extraFieldCount = content.ReadInt16();
                        content.BaseStream.Seek(6, SeekOrigin.Current);
                        this.pageNumberIndex = content.ReadInt32();
                        break;
                    }
            }
        }

        internal void Resolve(CatalogIndex strings)
        {
            pageTitle = strings.GetString(titleIndex);
            // An index of 0 or less counts as absent, so version 1 pages always get an empty page
            // number.
            pageNumber = (pageNumberIndex>0) ? strings.GetString(pageNumberIndex) : string.Empty;
        }
    }
}
