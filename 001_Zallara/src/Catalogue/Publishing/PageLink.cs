/*
 * Reads one page-link record whose layout depends on version; Resolve then maps its indexes to
 * text through the string index or the page table.
 */
namespace Catalogue.Publishing
{
    using System.IO;
    using global::FieldListReaders;
    using global::App.Installer;

    internal class PageLink
    {
        private bool targetIsString;

        private int targetIndex;

        private int sourceIndex;

        public string target;

        public string reference;

        public PageLink(BinaryReader content, int version, int pageIndex)
        {
            // Version 1 records take 24 bytes: 16 skipped, a signed 16-bit string offset, 6
            // skipped, with the source page given by the caller. Other versions take 8 bytes and
            // carry both page indexes.
            if (version == 1)
            {
                content.BaseStream.Seek(16, SeekOrigin.Current);
                sourceIndex = pageIndex;
                targetIndex = content.ReadInt16();
                content.BaseStream.Seek(6, SeekOrigin.Current);
                targetIsString = true;
            }
            else
            {
                content.BaseStream.Seek(4, SeekOrigin.Current);
                targetIndex = content.ReadUInt16();
                sourceIndex = content.ReadUInt16();
            }
        }

        public bool LinkExists
        {
            // Only version 1, which reads a signed value, can make this false; the unsigned reads
            // are never negative.
            get { return targetIndex >= 0; }
        }

        public void Resolve(CatalogIndex strings, PageReferenceIndex pages)
        {
            reference = pages[sourceIndex].Reference;
            target = targetIsString ? strings.GetString(targetIndex) : pages[targetIndex].Reference;
        }
    }
}
