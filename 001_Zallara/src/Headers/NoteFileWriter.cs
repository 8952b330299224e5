/*
 * Queues notes for one note entry and, on Save, merges them into the entry's stored note
 * collection, then rewrites the entry's file as named records. Save gathers the ids already in
 * use, from stored notes and from queued notes that are not new, and seeds an IdAllocator so the
 * ids it hands out are not already taken. Each queued note is added, removed or replaced and
 * stamped with one shared save time. The file gets a header record, then per note the records
 * built by the WriteNote overload for its kind; an emptied collection deletes the file instead.
 */
namespace Headers
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Collections.Generic;
    using Zallara.GalsaRen.Common.Collections;
    using Zallara.GalsaRen.Content;
    using Zallara.GalsaRen.Content.File;
    using Zallara.GalsaRen.Content.Notes;
    using Zallara.GalsaRen.Dom;
    using Zallara.GalsaRen.Dom.Notes;
    using Zallara.GalsaRen.Exceptions;
    using Zallara.GalsaRen.Provider;
    using IOException = System.IO.IOException;

    internal class NoteFileWriter
    {
        /// <summary>
        /// The entry whose stored collection and file path Save reads and writes; its CanWrite
        /// gates saving and deleting.
        /// </summary>
        private NoteEntry noteEntry;
        /// <summary>
        /// Set once at the start of Save, so the header and every note stamped in that save carry
        /// the same time.
        /// </summary>
        private DateTime saveTime;

        /// <summary>
        /// Notes queued by AddNote or through Notes, each handled by its Status when Save runs.
        /// </summary>
        private IList<Note> notes = new List<Note>();

        public NoteFileWriter(NoteEntry noteReader)
        {
            noteEntry = noteReader;
        }

        /// <summary>
        /// Returns the live list, so adding to it queues a note just as AddNote does.
        /// </summary>
        public IList<Note> Notes
        {
            get { return notes; }
        }

        public void Save()
        {
            saveTime = DateTime.Now;
            // A read-only entry or an empty queue makes Save do nothing beyond updating saveTime.
            if (noteEntry.CanWrite && notes.Count > 0)
            {
                // Reloading first makes the merge start from the entry's current notes.
                if (noteEntry.HasChanged)
                {
                    noteEntry.LoadNotes();
                }

                NoteCollection domObject = noteEntry.DomObject as NoteCollection;
                // Ids of stored notes and of queued notes that are not new; Added notes are left
                // out so their own ids can be checked against this list below.
                IList<int> usedIds = new List<int>();
                foreach (Note note in domObject)
                {
                    usedIds.Add(note.Id);
                }

                foreach (Note note in notes)
                {
                    if (note.Status != Status.Added)
                    {
                        usedIds.Add(note.Id);
                    }
                }

                // The pool starts after the ids above; e.g. with 1, 2 and 5 taken, NextId gives 3,
                // then 4, then 6.
                IdAllocator noteIdPool = new IdAllocator(usedIds);
                bool notesChanged = false;
                foreach (Note note in notes)
                {
                    switch (note.Status)
                    {
                        case Status.Added:
                            {
                                // An added note keeps its own id only if it is positive and not
                                // already used. Otherwise it takes the next free id from the pool.
                                // Either way the id is then used, for later notes and the pool.
                                note.Id = ((note.Id > 0) && (!usedIds.Contains(note.Id))) ? note.Id : noteIdPool.NextId;
                                usedIds.Add(note.Id);
                                // A kept own id is marked in the pool too, so a later NextId
                                // cannot hand it out again.
                                noteIdPool.MarkUsed(note.Id);
                                note.TimeStamp = saveTime;
                                domObject.Add(Utility.DeepClone(note) as Note);
                                notesChanged = true;
                                break;
                            }

                        case Status.Removed:
                            {
                                // The removed note's id stays in usedIds, so no later note in this
                                // save takes it.
                                domObject.Remove(note);
                                notesChanged = true;
                                break;
                            }

                        case Status.Modified:
                            {
                                // If the original is still stored it is swapped for the edited
                                // note, which keeps its id; otherwise the edited note is added as
                                // a new one under a fresh id from the pool.
                                if (domObject.IndexOf(note.OriginalNote) >= 0)
                                {
                                    domObject.Remove(note.OriginalNote);
                                }
                                else
                                {
                                    note.Id = noteIdPool.NextId;
                                    usedIds.Add(note.Id);
                                }

                                note.TimeStamp = saveTime;
                                domObject.Add(Utility.DeepClone(note) as Note);
                                notesChanged = true;
                                break;
                            }
                    }
                }

                // Only Added, Removed and Modified notes set this; a queue holding other statuses
                // leaves the file untouched.
                if (!notesChanged)
                {
                    return;
                }

                // A collection that still holds notes is rewritten; one left empty by removals has
                // its file deleted.
                if (domObject.Count > 0)
                {
                    using (Stream noteFile = OpenNoteFile())
                    {
                        // Null when the entry cannot be written. The save then writes nothing.
                        if (noteFile != null)
                        {
                            using (StreamWriter writer = SafeIO.CreateStreamWriter(noteFile, noteEntry.Encoding))
                            {
                                // The whole text is built in memory first, so the file is only
                                // changed once the content is complete.
                                Csv noteContent = new Csv();
                                WriteHeader(noteContent);
                                WriteNotes(noteContent, domObject);
                                // The file keeps its old bytes when opened, so the stream is
                                // rewound and cut to zero first; otherwise a shorter new text
                                // would leave old text after it.
                                SafeIO.Seek(writer.BaseStream, 0L, SeekOrigin.Begin);
                                SafeIO.SetLength(writer.BaseStream, 0L);
                                SafeIO.Write(writer, noteContent.Content);
                            }
                        }
                    }
                }
                else
                {
                    DeleteNoteFile();
                }
            }
        }

        /// <summary>
        /// Only queues the note; nothing is written until Save.
        /// </summary>
        public void AddNote(Note note)
        {
            notes.Add(note);
        }

        /// <summary>
        /// Creates the note directory if needed and opens the file for read/write. Returns null if
        /// the entry is read-only; the library IOException is traced and passed to the caller.
        /// </summary>
        private Stream OpenNoteFile()
        {
            Stream stream = null;
            try
            {
                if (noteEntry.CanWrite)
                {
                    // The note file's folder may not exist yet, so it is created before opening.
                    string topicNoteDir = Path.GetDirectoryName(noteEntry.FilePath);
                    if (!Directory.Exists(topicNoteDir))
                    {
                        SafeIO.CreateDirectory(topicNoteDir);
                    }

                    // OpenOrCreate keeps existing content, which Save truncates; FileShare.Read
                    // lets others read the file while it is open.
                    stream = SafeIO.Open(noteEntry.FilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                }
            }
            catch (Zallara.GalsaRen.Exceptions.IOException e)
            {
                // The library's IOException is traced, then passed to the caller of Save, so
                // queued edits are not dropped silently.
                if (Zallara.GalsaRen.Provider.Tracing.TraceSwitch.TraceError)
                {
                    Zallara.GalsaRen.Common.Tracing.TraceCall(TraceLevel.Error, e.Message);
                }

                throw;
            }

            return stream;
        }

        /// <summary>
        /// Used by Save when every note was removed; does nothing for a read-only entry.
        /// </summary>
        private void DeleteNoteFile()
        {
            if (noteEntry.CanWrite)
            {
                SafeIO.DeleteFile(noteEntry.FilePath);
            }
        }

        // Note header record
        private void WriteHeader(Csv fileContent)
        {
            // Record '*' holds only the save time: three-letter weekday and month, two-digit day,
            // 24-hour time and four-digit year, with the invariant culture keeping the names in
            // English whatever the machine culture.
            const string TimeStampFormat = "ddd MMM dd HH:mm:ss yyyy";
            fileContent.Record.Name = "*";
            fileContent.Record.AddField(saveTime.ToString(TimeStampFormat, DateTimeFormatInfo.InvariantInfo));
            fileContent.Next();
        }


        /// <summary>
        /// Checks run in this order and the first match writes the note and moves on, so each note
        /// is written at most once; a note of none of these kinds writes nothing.
        /// </summary>
        private static void WriteNotes(Csv fileContent, NoteCollection collection)
        {
            foreach (Note note in collection)
            {
                if (note is TextNote)
                {
                    WriteNote((TextNote) note, fileContent);
                    continue;
                }

                if (note is CrossReferenceNote)
                {
                    WriteNote((CrossReferenceNote) note, fileContent);
                    continue;
                }

                if (note is FilterNote)
                {
                    WriteNote((FilterNote) note, fileContent);
                    continue;
                }

                if (note is HyperlinkNote)
                {
                    WriteNote((HyperlinkNote) note, fileContent);
                    continue;
                }

                if (note is Bookmark)
                {
                    WriteNote((Bookmark) note, fileContent);
                    continue;
                }

                if (note is FieldMapping)
                {
                    WriteNote((FieldMapping) note, fileContent);
                    continue;
                }

                if (note is MacroNote)
                {
                    WriteNote((MacroNote) note, fileContent);
                    continue;
                }

                if (note is RedlineNote)
                {
                    WriteNote((RedlineNote) note, fileContent);
                    continue;
                }

                if (note is ProgramNote)
                {
                    WriteNote((ProgramNote) note, fileContent);
                    continue;
                }

                if (note is ValueNote)
                {
                    WriteNote((ValueNote) note, fileContent);
                    continue;
                }

                if (note is UnknownNote)
                {
                    WriteNote((UnknownNote) note, fileContent);
                }
            }
        }

        /// <summary>
        /// Writes the '=' record: id, a two-letter place code with its key, timestamp, then height,
        /// width and hide-caption flag, which are all 0 for notes that are not TextNote.
        /// </summary>
        private static void WriteNoteRecord(Note note, Csv fileContent)
        {
            fileContent.Record.Name = "=";
            fileContent.Record.AddField(note.Id.ToString(CultureInfo.InvariantCulture));
            // A part association outside global scope wins over the scope, giving PN with the part
            // number.
            if ((note.Association == Association.Parts) && (note.Scope != Scope.Global))
            {
                fileContent.Record.AddField("PN");
                fileContent.Record.AddField(note.PartNumber);
            }
            else
            {
                // A scope other than these four adds neither field, so the later fields sit two
                // places earlier.
                switch (note.Scope)
                {
                    case Scope.Global:
                        {
                            fileContent.Record.AddField("GL");
                            fileContent.Record.AddField("");
                            break;
                        }

                    case Scope.Publication:
                        {
                            fileContent.Record.AddField("PB");
                            fileContent.Record.AddField("");
                            break;
                        }

                    case Scope.Book:
                        {
                            fileContent.Record.AddField("BK");
                            fileContent.Record.AddField("");
                            break;
                        }

                    case Scope.Page:
                        {
                            // Page scope picks its key by association: item id, picture number, or
                            // none for the page itself.
                            if (note.Association == Association.Items)
                            {
                                fileContent.Record.AddField("EN");
                                fileContent.Record.AddField(note.ItemId);
                            }
                            else if (note.Association == Association.Pictures)
                            {
                                fileContent.Record.AddField("PI");
                                fileContent.Record.AddField(note.PictureNumber.ToString(CultureInfo.InvariantCulture));
                            }
                            else
                            {
                                fileContent.Record.AddField("PG");
                                fileContent.Record.AddField("");
                            }

                            break;
                        }
                }
            }

            fileContent.Record.AddField(note.TimeStamp.ToString("ddd MMM dd HH:mm:ss yyyy", DateTimeFormatInfo.InvariantInfo));
            TextNote textNote = note as TextNote;
            fileContent.Record.AddField((textNote == null) ? "0" : textNote.Height.ToString(CultureInfo.InvariantCulture));
            fileContent.Record.AddField((textNote == null) ? "0" : textNote.Width.ToString(CultureInfo.InvariantCulture));
            fileContent.Record.AddField(((textNote == null) || !textNote.HideCaption) ? "0" : "1");
            fileContent.Next();
        }

        /// <summary>
        /// Always writes seven fields after the 'a' name: kind code, a fixed 0, category, list
        /// behaviour code, list flag, language code and group, with empty text where the note is
        /// not of the kind that has the value.
        /// </summary>
        private static void WriteAttributeRecord(Note note, string noteType, Csv fileContent)
        {
            fileContent.Record.Name = "a";
            fileContent.Record.AddField(noteType);
            fileContent.Record.AddField("0");
            CategorizedNote categorizedNote = note as CategorizedNote;
            fileContent.Record.AddField((categorizedNote == null) ? "" : categorizedNote.Category);
            ListNote listNote = note as ListNote;
            if (listNote != null)
            {
                // Behaviour codes run 0 to 3 in the order shown; any other value is written as 4.
                switch (listNote.Behaviour)
                {
                    case NoteBehaviour.NotList:
                        {
                            fileContent.Record.AddField("0");
                            break;
                        }

                    case NoteBehaviour.OnList:
                        {
                            fileContent.Record.AddField("1");
                            break;
                        }

                    case NoteBehaviour.OffList:
                        {
                            fileContent.Record.AddField("2");
                            break;
                        }

                    case NoteBehaviour.CommentForList:
                        {
                            fileContent.Record.AddField("3");
                            break;
                        }

                    default:
                        {
                            fileContent.Record.AddField("4");
                            break;
                        }
                }

                fileContent.Record.AddField(listNote.IsListNote ? "1" : "0");
            }
            else
            {
                fileContent.Record.AddField("");
                fileContent.Record.AddField("");
            }

            TranslatedNote translatedNote = note as TranslatedNote;
            fileContent.Record.AddField((translatedNote == null) ? "" : translatedNote.LanguageCode);
            fileContent.Record.AddField((translatedNote == null) ? "" : translatedNote.Group);
            fileContent.Next();
        }

        /// <summary>
        /// Splits content into '&gt;' records of at most 122 characters, breaking at each newline,
        /// which is dropped. A full 122-character piece with more text after it gets a second field
        /// 1 to show it continues. E.g. 300 characters with no newline give 122 and 122, each
        /// flagged, then 56 unflagged; exactly 122 characters give one unflagged record. The
        /// do-while writes one empty record for empty content, and a trailing newline adds no empty
        /// record.
        /// </summary>
        private static void WriteDataLines(string content, Csv fileContent)
        {
            int index = 0;
            int lengthRemaining;
            do
            {
                fileContent.Record.Name = ">";
                lengthRemaining = ((index + 122) > content.Length) ? (content.Length - index) : 122;
                // The search covers only the current piece, so a newline further on is found on a
                // later pass.
                int endOfLine = content.IndexOf(Environment.NewLine, index, lengthRemaining, StringComparison.OrdinalIgnoreCase);
                if (endOfLine == -1)
                {
                    fileContent.Record.AddField(content.Substring(index, lengthRemaining));
                    index += lengthRemaining;
                    if ((lengthRemaining == 122) && (index < content.Length))
                    {
                        fileContent.Record.AddField("1");
                    }
                }
                else
                {
                    fileContent.Record.AddField(content.Substring(index, endOfLine - index));
                    index = endOfLine + Environment.NewLine.Length;
                }

                fileContent.Next();
            }
            while (index < content.Length);
        }

        /// <summary>
        /// Null or empty counts as 0, otherwise one plus the number of newlines, so a trailing
        /// newline counts a line: "a" is 1, "a" + NewLine + "b" is 2, and "a" + NewLine is also 2.
        /// </summary>
        private static int CountLines(string content)
        {
            int retVal = 0;
            if (!string.IsNullOrEmpty(content))
            {
                retVal = 1;
                int index = 0;
                while (index < content.Length)
                {
                    int endOfLine = content.IndexOf(Environment.NewLine, index, StringComparison.OrdinalIgnoreCase);
                    if (endOfLine < 0)
                    {
                        break;
                    }

                    retVal++;
                    index = endOfLine + Environment.NewLine.Length;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Every kind but UnknownNote starts with the note and attribute records, the three-letter
        /// code naming the kind; its data records then follow in a fixed order.
        /// </summary>
        private static void WriteNote(TextNote note, Csv fileContent)
        {
            WriteNoteRecord(note, fileContent);
            WriteAttributeRecord(note, "TXT", fileContent);
            WriteDataLines(note.Description, fileContent);
            WriteDataLines(note.Annotation, fileContent);
        }

        private static void WriteNote(CrossReferenceNote note, Csv fileContent)
        {
            WriteNoteRecord(note, fileContent);
            WriteAttributeRecord(note, "REF", fileContent);
            WriteDataLines(note.Description, fileContent);
            // The target fields are packed into one CSV record named by the publisher code, and
            // its text is written as data lines.
            CsvRecord linkRecord = new CsvRecord();
            linkRecord.Name = note.TargetPublisherCode;
            linkRecord.AddField(note.TargetBookCode);
            linkRecord.AddField(note.TargetPageReference);
            linkRecord.AddField(note.TargetItemId);
            linkRecord.AddField(note.TargetBookmark);
            WriteDataLines(linkRecord.Content, fileContent);
            // The prompt's line count comes first, then the prompt; a count of 0 is still followed
            // by one empty record, as WriteDataLines writes one for empty text.
            WriteDataLines(CountLines(note.Prompt).ToString(CultureInfo.InvariantCulture), fileContent);
            WriteDataLines(note.Prompt, fileContent);
        }

        private static void WriteNote(FilterNote note, Csv fileContent)
        {
            WriteNoteRecord(note, fileContent);
            WriteAttributeRecord(note, "OPT", fileContent);
            // Name and value share one line, joined by '='.
            WriteDataLines(note.Name + "=" + note.Value, fileContent);
            WriteDataLines(note.Comment, fileContent);
        }

        private static void WriteNote(HyperlinkNote note, Csv fileContent)
        {
            WriteNoteRecord(note, fileContent);
            WriteAttributeRecord(note, "ADR", fileContent);
            WriteDataLines(note.Description, fileContent);
            WriteDataLines(note.Hyperlink.Address, fileContent);
            int promptLength = CountLines(note.Prompt);
            WriteDataLines(promptLength.ToString(CultureInfo.InvariantCulture), fileContent);
            // Unlike REF and BMK notes, an empty prompt here writes only the count 0 and no empty
            // record.
            if (promptLength > 0)
            {
                WriteDataLines(note.Prompt, fileContent);
            }
        }

        private static void WriteNote(Bookmark note, Csv fileContent)
        {
            WriteNoteRecord(note, fileContent);
            WriteAttributeRecord(note, "BMK", fileContent);
            WriteDataLines(note.Name, fileContent);
            CsvRecord linkRecord = new CsvRecord();
            linkRecord.Name = note.TargetPublisherCode;
            linkRecord.AddField(note.TargetBookCode);
            linkRecord.AddField(note.TargetPageReference);
            linkRecord.AddField(note.TargetItemId);
            linkRecord.AddField(note.TargetBookmark);
            WriteDataLines(linkRecord.Content, fileContent);
            // Same layout as a cross-reference note, with the comment in place of the prompt.
            WriteDataLines(CountLines(note.Comment).ToString(CultureInfo.InvariantCulture), fileContent);
            WriteDataLines(note.Comment, fileContent);
        }

        private static void WriteNote(FieldMapping note, Csv fileContent)
        {
            WriteNoteRecord(note, fileContent);
            WriteAttributeRecord(note, "MAP", fileContent);
            WriteDataLines(note.Name, fileContent);
            string type = "";
            // One letter names the mapping kind and prefixes the source, e.g. a Format mapping
            // from abc is written as Eabc; a type not listed gets no prefix.
            switch (note.Type)
            {
                case FieldMappingType.FieldId:
                    {
                        type = "A";
                        break;
                    }

                case FieldMappingType.Xpath:
                    {
                        type = "B";
                        break;
                    }

                case FieldMappingType.Format:
                    {
                        type = "E";
                        break;
                    }

                case FieldMappingType.Language:
                    {
                        type = "F";
                        break;
                    }

                case FieldMappingType.Context:
                    {
                        type = "G";
                        break;
                    }

                case FieldMappingType.Database:
                    {
                        type = "D";
                        break;
                    }

                case FieldMappingType.Base:
                    {
                        type = "C";
                        break;
                    }
            }

            WriteDataLines(type + note.MappedFrom, fileContent);
        }

        private static void WriteNote(MacroNote note, Csv fileContent)
        {
            WriteNoteRecord(note, fileContent);
            WriteAttributeRecord(note, "MAC", fileContent);
            WriteDataLines(note.Description, fileContent);
            WriteDataLines(note.ScriptType, fileContent);
            WriteDataLines(note.Script, fileContent);
        }

        private static void WriteNote(RedlineNote note, Csv fileContent)
        {
            WriteNoteRecord(note, fileContent);
            WriteAttributeRecord(note, "RED", fileContent);
            WriteDataLines(note.Description, fileContent);
            // The redline content is built as XML and its outer XML written as data lines, so any
            // newlines in it split records.
            string xml = RedlineNoteWriter.GenerateRedlineNoteContent(note).OuterXml;
            WriteDataLines(xml, fileContent);
        }

        private static void WriteNote(ProgramNote note, Csv fileContent)
        {
            WriteNoteRecord(note, fileContent);
            WriteAttributeRecord(note, "DDE", fileContent);
            WriteDataLines(note.Description, fileContent);
            WriteDataLines(note.CommandLine, fileContent);
            // DDE fields are written up to the last non-empty one, keeping empty ones before it so
            // positions hold; e.g. only a command line set writes an empty service, an empty
            // topic, then the command.
            if (!string.IsNullOrEmpty(note.DdeServiceName) || !string.IsNullOrEmpty(note.DdeTopicName) || !string.IsNullOrEmpty(note.DdeCommandLine))
            {
                WriteDataLines(note.DdeServiceName, fileContent);
            }

            if (!string.IsNullOrEmpty(note.DdeTopicName) || !string.IsNullOrEmpty(note.DdeCommandLine))
            {
                WriteDataLines(note.DdeTopicName, fileContent);
            }

            if (!string.IsNullOrEmpty(note.DdeCommandLine))
            {
                WriteDataLines(note.DdeCommandLine, fileContent);
            }
        }

        private static void WriteNote(ValueNote note, Csv fileContent)
        {
            WriteNoteRecord(note, fileContent);
            WriteAttributeRecord(note, "VAL", fileContent);
            WriteDataLines(note.Name, fileContent);
            WriteDataLines(note.Value, fileContent);
        }

        private static void WriteNote(UnknownNote note, Csv fileContent)
        {
            // The stored header, supplementary and data records are re-added from their kept text
            // instead of being rebuilt from note fields.
            fileContent.Add(new CsvRecord(note.HeaderRecord, false));
            fileContent.Add(new CsvRecord(note.SupplementaryRecord, false));
            foreach (string dataRecord in note.DataRecords)
            {
                CsvRecord record = new CsvRecord(dataRecord, false);
                fileContent.Add(record);
            }
        }

        /// <summary>
        /// Hands out unused ids above the last one given, starting at 1; lastId never goes down, so
        /// an id below it is not offered again even if free.
        /// </summary>
        private class IdAllocator
        {
            private int lastId;

            /// <summary>
            /// Used as a sorted set; the values are always null.
            /// </summary>
            private IDictionary<int, object> takenIds = new SortedDictionary<int, object>();

            public IdAllocator(IList<int> usedIds)
            {
                CollectionsHelper.ForEach(usedIds, MarkUsed);
            }

            public int NextId
            {
                get
                {
                    int i;
                    do
                    {
                        // Skips every taken id; the one found is then marked taken so it is given
                        // only once.
                        i = ++lastId;
                    }
                    while (takenIds.ContainsKey(i));

                    takenIds.Add(lastId, null);
                    return lastId;
                }
            }

            /// <summary>
            /// The indexer, unlike Add, accepts an id marked before, so duplicate used ids are
            /// fine.
            /// </summary>
            public void MarkUsed(int used)
            {
                takenIds[used] = null;
            }
        }
    }
}
