/*
 * Holds the picture records of a file and sets them up in two steps. ReadPictures builds one
 * record per index from the binary reader, and ResolveAll then gives every record the shared
 * string, option, record, zone and alias tables.
 */
using System.Collections.Generic;
using System.IO;
namespace AttributeReaders
{
    internal class PictureList : List<FilterReaders.PictureRecord>
    {
        public const int MaxPictures = 256;
        /// <summary>
        /// Appends to any records already in the list, and sets the capacity to count first so the
        /// list is not resized while adding.
        /// </summary>
        public void ReadPictures(BinaryReader reader, int count, int offset, int version)
        {
            this.Capacity = count;
            for (int index = 0; index < count; index++)
            {
                this.Add(new FilterReaders.PictureRecord(reader, offset, version, index));
            }
        }
        public void ResolveAll(FieldListReaders.CatalogIndex catalog, Annotations.RecordList options, EmbeddedData.RecordList records, FieldListReaders.ZoneList fields, App.Installer.NameMapList aliases, string name)
        {
            foreach (FilterReaders.PictureRecord current in this)
            {
                current.Initialize(catalog, options, records, fields, aliases, name);
            }
        }
    }
}
