/*
 * A list of DictionaryWriter records read one after another from a stream, each built with the
 * same record length. ResolveStrings then hands a string catalog to every record. Filter picks out
 * records by class type and by extraText, ignoring case.
 */
using System;
using System.Collections.Generic;
using Book;
using FieldListReaders;
using Zallara.GalsaRen.Provider.Content.File;

namespace EmbeddedData
{
    internal class RecordList : List<DictionaryWriter>
    {
        public void ReadRecords(System.IO.BinaryReader bi, int count, int recordLength)
        {
            // Setting the capacity first sizes the list once for the expected count.
            Capacity = count;

            for (int i = 0; i < count; i++)
            {
                Add(new DictionaryWriter(bi, recordLength));
            }
        }


        public void ResolveStrings(CatalogIndex strings)
        {
            foreach (DictionaryWriter entry in this)
            {
                entry.ResolveStrings(strings);
            }
        }



        /// <summary>
        /// This is an iterator, so nothing runs until the result is enumerated. LowercaseName is
        /// called on each match as it is yielded, and again every time the result is enumerated.
        /// </summary>
        public IEnumerable<DictionaryWriter> Filter(GeneralStringClassType fieldType, string name, bool expandMatches)
        {
            foreach (DictionaryWriter item in this)
            {
                if (item.classType == fieldType && string.Equals(item.extraText, name, StringComparison.OrdinalIgnoreCase))
                {
                    if (expandMatches)
                    {
                        item.LowercaseName();
                    }

                    yield return item;
                }
            }
        }
    }


}
