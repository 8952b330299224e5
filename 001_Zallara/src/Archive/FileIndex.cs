/*
 * Keeps a name-keyed index of file records, each holding a catalog index, length, position and
 * timestamp, and keeps a running total of their lengths. Records come from a binary stream through
 * ReadFileObjects or are added one at a time with AddFile. Write sends the records back out behind
 * a short header. Names are looked up in a CatalogIndex, so that catalog must be filled before the
 * records are read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FieldListReaders;




namespace Archive
{
    internal class FileIndex
    {
        #region FileObject nested class

        [System.Diagnostics.DebuggerDisplay("Name = {Name}, Position = {Position}, Length = {Length}")]
        internal class FileObject
        {
            public int Length;

            public int Position;

            public int Index;

            public string Name;

            public DateTime Time;


            public FileObject(BinaryReader content, CatalogIndex strings)
            {
                // Each stored record is four 32-bit values, read in this order: index, length,
                // position and seconds.
                Index = content.ReadInt32();
                Name = strings.GetString(Index);
                Length = content.ReadInt32();
                Position = content.ReadInt32();

                // The value counts seconds from 1970-01-01; for example, 86400 gives 1970-01-02.
                Time = new DateTime(1970, 1, 1).AddSeconds(content.ReadInt32());
            }

            public FileObject(string name, int index, int length, int position, DateTime time)
            {
                Name = name;
                Index = index;
                Length = length;
                Position = position;
                Time = time;
            }
        }
        #endregion


        private int totalFileSize;

        /// <summary>
        /// Names are compared ordinally ignoring case, so "A.TXT" and "a.txt" are the same entry.
        /// </summary>
        private Dictionary<string, FileObject> files = new Dictionary<string, FileObject>(StringComparer.OrdinalIgnoreCase);




        #region Public properties
        internal List<FileObject> FileObjects
        {
            // Each call returns a new list, but the FileObject instances in it are the ones in the
            // index.
            get { return new List<FileObject>(files.Values); }
        }


        internal int TotalFileSize
        {
            get { return totalFileSize; }
        }
        #endregion



        public void ReadFileObjects(BinaryReader content, int fileCount, CatalogIndex strings)
        {
            totalFileSize = 0;

            for (int i = 0; i < fileCount; ++i)
            {

                FileObject item = new FileObject(content, strings);
                // A record whose name is already present is still read from the stream, so the
                // stream stays aligned, but it is dropped, and its length is not added.
                if (!files.ContainsKey(item.Name))
                {

                    files.Add(item.Name, item);
                    totalFileSize += item.Length;
                }
            }
        }


        public void AddFile(FileObject item)
        {
            // Unlike ReadFileObjects, a duplicate name here makes Dictionary.Add throw
            // ArgumentException.
            files.Add(item.Name, item);
            totalFileSize += item.Length;
        }


        internal FileObject FindFile(string name)
        {
            FileObject value;
            // The result is null when no entry has that name.
            files.TryGetValue(name, out value);
            return value;
        }


        internal void Write(BinaryWriter content)
        {
            content.Write((ushort)2);
            content.Write((ushort)16);
            content.Write((uint)files.Count);

            // The total is rebuilt from the records as they are written.
            totalFileSize = 0;

            foreach (FileObject item in files.Values)
            {
                TimeSpan span = item.Time.Subtract(new DateTime(1970, 1, 1));

                content.Write((uint)item.Index);
                content.Write((uint)item.Length);
                content.Write((uint)item.Position);
                // TotalSeconds is truncated by the cast, so fractions of a second are lost.
                content.Write((uint)span.TotalSeconds);
                totalFileSize += item.Length;
            }
        }
    }
}
