/*
 * Loads one notes file for a single scope (global, publisher, book or page) into a NoteCollection
 * and exposes it as a cacheable resource. The main constructor keeps identity codes only down to
 * its scope and calls LoadNotes. LoadNotes uses Open to find the file and get a stream, then Parse
 * reads an optional "*" timestamp header followed by note records. Each record becomes a typed
 * Note through ParseFileNote and a per-type Parse overload. The constructor then builds a cache
 * dependency and key from the resolved file and reader. A second constructor merges other entries'
 * collections into one, and HasChanged compares the file's current header timestamp with the one
 * stored at load.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Globalization;

using Zallara.GalsaRen.Dom;
using Zallara.GalsaRen.Dom.Notes;

using Zallara.GalsaRen.Exceptions;
using Zallara.GalsaRen.Common;
using Zallara.GalsaRen.Content;
using Zallara.GalsaRen.Content.File;
using Zallara.GalsaRen.Content.Notes;

using Zallara.GalsaRen.Provider.Persist;

using AttributeReaders;
using Archive;
using Blocks;
using Catalogue.Publishing;
using FileAccessChecks;


namespace Headers
{
	using Book = Zallara.GalsaRen.Provider.Persist.Book;
	using Publisher = Zallara.GalsaRen.Provider.Persist.Publisher;

	internal class NoteEntry: ResourceBase
	{		
		const string globalNoteFileName = "global.not";	
		const string bookNoteFileName = "book$.not";
		/// <summary>
		/// Collection handed out through DomObject; both constructors assign it, and ParseData
		/// clears and refills it on every load that finds a file.
		/// </summary>
		NoteCollection notes = null;
		/// <summary>
		/// Set again by every call to Open, so FilePath, CanWrite and the cache dependency all see
		/// the path from the most recent open; it stays empty for single-file books.
		/// </summary>
		string fileName;

		Encoding encoding;
		/// <summary>
		/// Header timestamp from the last parse, or DateTime.MinValue when the header could not be
		/// parsed; HasChanged compares against this value.
		/// </summary>
		DateTime timeStamp;
		Scope scope;
		Access access;
		
		string globalDirectory;		
		PublisherReader publisherReader;
		BookHandle bookReader;	
        

		/// <summary>
		/// These three codes are null above the entry's scope, so at Book scope publisherCode and
		/// bookCode are set but pageReference is null.
		/// </summary>
		string publisherCode;
		string bookCode;
		string pageReference;
		string pageNoteFileName;


        CacheExpiryDependency cacheDependency;
		/// <summary>
		/// Built from the full identity, and BuildCacheKey then drops the parts below the scope.
		/// </summary>
		string xmlCacheKey;
    
    
		/// <summary>
		/// Merging constructor: it reads no file and leaves scope, fileName, access and the cache
		/// fields at their defaults. Non-null readers are merged in list order, each through its
		/// DomObject copy.
		/// </summary>
		public NoteEntry(IPersistIdentity identity, IList<NoteEntry> noteReaders)
		{						
			notes = new NoteCollection(null, identity.PublisherCode, identity.BookCode, identity.MasterBookCode, identity.PageReference);
			foreach (NoteEntry noteReader in noteReaders)
			{
				if (noteReader != null)
				{
					notes.Merge(noteReader.DomObject as NoteCollection);
				}
			}
		}
		
		public NoteEntry(IPersistIdentity identity, 
							BookHandle bookReader, PublisherReader publisherReader, 
							string pageFileName, string globalDirectory, 
							Encoding encoding, Scope scope)
		{			
			this.encoding = encoding;			
			this.scope = scope;
			this.access = identity.NoteAccess;		
			this.globalDirectory = globalDirectory;			
			this.publisherReader = publisherReader;
			this.bookReader = bookReader;			
			// The page's notes file has the same name with a ".not" extension, so "p12.htm"
			// becomes "p12.not".
			this.pageNoteFileName = Path.ChangeExtension(pageFileName, ".not");
			
			// The >= tests treat Scope as ordered, so each deeper scope keeps the codes of every
			// scope above it.
			this.publisherCode = (this.scope >= Scope.Publisher) ? identity.PublisherCode : null;
			this.bookCode = (this.scope >= Scope.Book) ? identity.BookCode : null;
			this.pageReference = (this.scope >= Scope.Page) ? identity.PageReference : null;
            // A master book code is kept only if a book code survived the scope trimming, so
            // publisher-scope and global collections never carry one.
            string masterBookCode = (String.IsNullOrEmpty(bookCode)) ? null : identity.MasterBookCode;
			notes = new NoteCollection(null, publisherCode, bookCode, masterBookCode, pageReference);

            // LoadNotes must run before SetCanCreate because CanWrite reads fileName, which is
            // only assigned inside Open.
            LoadNotes();
            notes.SetCanCreate(access, scope, this.bookCode == null ? string.Empty : this.bookCode, CanWrite);

			// The file becomes a dependency only when Open resolved a path; a single-file book
			// leaves fileName empty, so its entry depends only on the reader's key.
			string[] dependencies = null;
			if (!String.IsNullOrEmpty(fileName))
			{
				dependencies = new string[] {fileName};
			}




			// The dependency is chained to the nearest parent reader's cache key: the book reader
			// first, then the publisher reader, otherwise only the file. DateTime.MaxValue is
			// passed as the date.
			if (bookReader != null)
			{
				cacheDependency = new CacheExpiryDependency(bookReader.CacheKey, DateTime.MaxValue, dependencies);				
			}
			else if (publisherReader != null)
			{
				cacheDependency = new CacheExpiryDependency(publisherReader.CacheKey, DateTime.MaxValue, dependencies);
			}	
			else
			{		
				cacheDependency = new CacheExpiryDependency(DateTime.MaxValue, dependencies);
			}

			xmlCacheKey = BuildCacheKey(
                identity.PublisherCode, identity.BookCode, 
                identity.MasterBookCode, identity.PageReference, 
                identity.NoteAccess, scope);


		}
		
		public string FilePath
		{
			get 
			{ 
				return this.fileName; 
			}
		}

		public Encoding Encoding
		{
			get 
			{ 
				return this.encoding; 
			}
		}	
		
		/// <summary>
		/// Opens the file again and reads only its first line. It returns true when that line's
		/// timestamp differs from the one stored at load. A file that is missing or has no "*"
		/// header gives DateTime.MinValue, which counts as unchanged if the load also found none.
		/// </summary>
		public bool HasChanged
		{
			get
			{
				// This local hides the field; the field is only read at the final comparison.
				DateTime timeStamp = DateTime.MinValue;

				try
				{					
					using (Stream stream = Open())
					{
						if (stream != null)
						{
							// Unlike LoadNotes, no encoding is passed here; only the header line
							// is needed.
							using (StreamReader reader = SafeIO.CreateStreamReader(stream))
							{
								string line = SafeIO.ReadLine(reader);
								if (line != null)
								{
									Csv header = new Csv(line, true);					
									// To compare a timestamp with those of the page, the attribute
									// must have a name and must have successfully been parsed.
									if (header.More && header.Record.Name == "*" && !DateTime.TryParseExact(header.Record.Field(0), "ddd MMM dd HH:mm:ss yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out timeStamp))
									{	// Cannot determine the timestamp of the note.
										timeStamp = DateTime.MinValue;
									}
								}
							}
						}
					}
				}
				catch (Zallara.GalsaRen.Exceptions.IOException)
				{
					// Ignore if the notes file doesn't exist or cannot be opened.
				}

				// Any difference counts as a change, including a timestamp that became unreadable
				// after a successful load.
				return (timeStamp.CompareTo(this.timeStamp) != 0);			
			}
		}

		/// <summary>
		/// Requires a resolved path. With Published access it also requires a publisher reader, or
		/// a book reader whose book is not single-file. The file system check then decides.
		/// </summary>
		public bool CanWrite
		{
			get
			{
                if (fileName.Length > 0 &&
                   (access != Access.Published || publisherReader != null || (bookReader != null && !bookReader.BookDetail.IsSingleFileBook)))
				{
                    return WritableCheck.IsFileWritable(fileName);
				}
                return false;
			}
		}


        /// <summary>
        /// Reads the whole file in the entry's encoding and parses it. When no stream can be
        /// opened, the collection and timestamp keep whatever they held before.
        /// </summary>
        public void LoadNotes()
        {
            using (Stream stream = Open())
            {
                if (stream != null)
                {
                    using (StreamReader reader = SafeIO.CreateStreamReader(stream, encoding))
                    {
                        Csv csv = new Csv(SafeIO.ReadToEnd(reader), true);
                        Parse(csv);
                    }
                }
            }
        }
		/// <summary>
		/// Resolves fileName for the scope and returns a readable stream, or null. With Published
		/// access at publisher, book or page scope, it asks the publisher or book detail for the
		/// stream first. Otherwise, or if that gives null, it opens fileName from disk. Unpublished
		/// paths nest under the global directory: directory "G", publisher "P" and book "B" give
		/// G/P/B/book$.not at Book scope.
		/// </summary>
		private Stream Open()
		{
			// Cleared first so that a path left from an earlier call never survives into this one.
			fileName = String.Empty;		
			Stream stream = null;
				
			switch (scope)
			{
				case Scope.Global:	
					fileName = Path.Combine(this.globalDirectory, NoteEntry.globalNoteFileName);
					break;			
				case Scope.Publisher:						
					if (access == Access.Published)
					{
						Publisher publisher = publisherReader.PublisherDetail;
						stream = publisher.OpenPublisherFile("publish.not");
						fileName = Path.Combine(publisher.Location, "publish.not");
					}
					else
					{
						fileName = Path.Combine(Path.Combine(this.globalDirectory, this.publisherCode), "publish.not");					
					}
					break;
				case Scope.Book:	
					fileName = NoteEntry.bookNoteFileName;
					if (access == Access.Published)
					{
						Book book = bookReader.BookDetail;	
						stream = book.OpenFile(fileName);
						// A single-file book has no physical file to point at, so the name is
						// emptied and later write and dependency checks see no path.
						fileName = (book.IsSingleFileBook) ? String.Empty : book.GetPhysicalPath(fileName);
					}
					else
					{
						fileName = Path.Combine(Path.Combine(Path.Combine(this.globalDirectory, this.publisherCode), this.bookCode), fileName);
					}					
					break;
				case Scope.Page:
					fileName = this.pageNoteFileName;
					if (access == Access.Published)
					{
						Book book = bookReader.BookDetail;
						stream = book.OpenFile(fileName);
						fileName = (book.IsSingleFileBook) ? String.Empty : book.GetPhysicalPath(fileName);
					}
					else
					{
						fileName = Path.Combine(Path.Combine(Path.Combine(this.globalDirectory, this.publisherCode), this.bookCode), fileName);
					}									
					break;				
			}	
		
			if (stream == null)
			{
				try
				{
					// FileShare.ReadWrite lets this read succeed while another handle has the file
					// open for writing.
					stream = SafeIO.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				}
				catch (Zallara.GalsaRen.Exceptions.IOException e)
				{
					// Open failures are traced and swallowed, so callers only see a null stream.
					Zallara.GalsaRen.Common.Tracing.TraceError(Zallara.GalsaRen.Provider.Tracing.TraceSwitch, e);
				}
			}
			return stream;
		}
        


		/// <summary>
		/// The header must come first: ParseHeader moves the csv past the "*" record, and ParseData
		/// then starts at the first note.
		/// </summary>
		private void Parse(Csv csv)
		{
			ParseHeader(csv);
			ParseData(csv);
		}


		/// <summary>
		/// The header record is named "*" and its first field is a timestamp. The timestamp has the
		/// day name, month name, day, 24-hour time and four-digit year, parsed with the invariant
		/// culture. Without that record the csv is left where it was and timeStamp is not touched.
		/// </summary>
		private void ParseHeader(Csv csv)
		{
			// Check the header line.
			if (csv.More)
			{	
				if (csv.Record.Name == "*")
				{
					if (!DateTime.TryParseExact(csv.Record.Field(0), "ddd MMM dd HH:mm:ss yyyy", 
						CultureInfo.InvariantCulture, DateTimeStyles.None, out timeStamp))
					{	// Cannot determine the timestamp of the note.
						timeStamp = DateTime.MinValue;
					}
					csv.Next();
				}
			}
		}
	
		
		/// <summary>
		/// Clearing first makes a reload replace the notes rather than append. The loop ends only
		/// when IsNoteHeader is false, so ReadNote has to move the csv past each note.
		/// </summary>
		private void ParseData(Csv csv)
		{
			this.notes.Clear();

			while (NoteParser.IsNoteHeader(csv))
			{
				NoteParser annotation = new NoteParser();
				annotation.ReadNote(csv);
				this.notes.Add(ParseFileNote(annotation));
			}
		}
		



		/// <summary>
		/// Builds a note in stages. First it creates the typed note for AnnotationType and stamps
		/// the identity for the scope. Then it sets the category, list and translation properties
		/// through type tests. Then it fills the body through the matching Parse overload and marks
		/// the note Saved.
		/// </summary>
		private Note ParseFileNote(NoteParser annotation)
		{
			Note note;
	
			try
			{
				switch (annotation.AnnotationType)
				{
					case FieldKind.Text:
						TextNote textNote;
						textNote = new TextNote();
						textNote.HideCaption = annotation.HideCaption;
						textNote.Height = annotation.Height;
						textNote.Width = annotation.Width;			
						note = textNote;
						break;		
					case FieldKind.CrossReference:
						note = new CrossReferenceNote();
						break;
					case FieldKind.Filter:
						note = new FilterNote();
						break;			
					case FieldKind.Hyperlink:
						note = new HyperlinkNote();
						break;
					case FieldKind.Bookmark:
						note = new Bookmark();
						break;			
					case FieldKind.FieldMapping:
						note = new FieldMapping();
						break;
					case FieldKind.Macro:
						note = new MacroNote();
						break;
					case FieldKind.Redline:
						note = new RedlineNote();
						break;			
					case FieldKind.ProgramExecution:
						note = new ProgramNote();
						break;				
					case FieldKind.Value:
						note = new ValueNote();
						break;				
					case FieldKind.Unknown:
					default:
						note = new UnknownNote();
						break;
				}
				
				note.Id = annotation.Id;			
				note.TimeStamp = annotation.TimeStamp;
				// Global scope stamps no codes. Publisher scope stamps only the publisher code and
				// part number. Page scope also adds item and picture numbers.
				switch (this.scope)
				{
					case Scope.Publisher:
						note.PublisherCode = this.publisherCode;					
						note.PartNumber = annotation.PartNumber;
						break;
					case Scope.Book:
						note.PublisherCode = this.publisherCode;
						note.BookCode = this.bookCode;						
						note.PartNumber = annotation.PartNumber;
						break;
					case Scope.Page:
						note.PublisherCode = this.publisherCode;
						note.BookCode = this.bookCode;
						note.PageReference = this.pageReference;
						note.ItemId = annotation.ItemId;
						note.PictureNumber = annotation.PictureNumber;
						note.PartNumber = annotation.PartNumber;
						break;
				}
				note.Access = this.access;
			}
			catch (ArgumentException exception)
			{
				if (Zallara.GalsaRen.Provider.Tracing.TraceSwitch.TraceError)
				{
					Zallara.GalsaRen.Common.Tracing.TraceCall(System.Diagnostics.TraceLevel.Error, "Error Creating Note: {0}", exception.Message);
				}
				// Fallback for an ArgumentException: an UnknownNote that keeps every identity
				// field whatever the scope. Codes above the scope are already null from the
				// constructor.
				note = new UnknownNote();
				note.Id = annotation.Id;			
				note.TimeStamp = annotation.TimeStamp;
				note.PublisherCode = this.publisherCode;
				note.BookCode = this.bookCode;
				note.PageReference = this.pageReference;
				note.ItemId = annotation.ItemId;
				note.PictureNumber = annotation.PictureNumber;
				note.PartNumber = annotation.PartNumber;
				note.Access = this.access;
			}
			CategorizedNote categorizedNote = note as CategorizedNote;
			if (categorizedNote != null)
			{
				categorizedNote.Category = annotation.Category;
			}

			ListNote listNote = note as ListNote;
			if (listNote != null)
			{
				listNote.Behaviour = annotation.Behaviour;
				listNote.IsListNote = annotation.IsListNote;
			}
			TranslatedNote translatedNote = note as TranslatedNote;
			if (translatedNote != null)
			{
				translatedNote.LanguageCode = annotation.LanguageCode;
				translatedNote.Group = annotation.Group;
			}

			// After the fallback the note is an UnknownNote, so a typed cast such as "as TextNote"
			// yields null and that overload's null check skips it.
			switch (annotation.AnnotationType)
			{
				case FieldKind.Text:
					Parse(note as TextNote, annotation);
					break;		
				case FieldKind.CrossReference:
					Parse(note as CrossReferenceNote, annotation);
					break;
				case FieldKind.Filter:
					Parse(note as FilterNote, annotation);
					break;			
				case FieldKind.Hyperlink:
					Parse(note as HyperlinkNote, annotation);
					break;
				case FieldKind.Bookmark:
					Parse(note as Bookmark, annotation);
					break;			
				case FieldKind.FieldMapping:
					Parse(note as FieldMapping, annotation);
					break;
				case FieldKind.Macro:
					Parse(note as MacroNote, annotation);
					break;
				case FieldKind.Redline:
					Parse(note as RedlineNote, annotation);
					break;			
				case FieldKind.ProgramExecution:
					Parse(note as ProgramNote, annotation);
					break;	
				case FieldKind.Value:
					Parse(note as ValueNote, annotation);
					break;				
				case FieldKind.Unknown:
				default:
					Parse(note as UnknownNote, annotation);
					break;
			}

			// Marked Saved because the note matches what is on disk.
			note.Status = Status.Saved;
			return note;
		}


		/// <summary>
		/// Body[0] is the description and the remaining lines are joined with newlines. For
		/// ["Title","a","b"] the annotation is "a", a newline, "b". TrimEnd also drops trailing
		/// blank lines.
		/// </summary>
		private static void Parse(TextNote note, NoteParser annotation)
		{
			if (note != null)
			{
				if (annotation.Body.Count > 0)
				{
					note.Description = annotation.Body[0];
				}
				StringBuilder text = new StringBuilder();					
				for (int record = 1; record < annotation.Body.Count; record++)
				{	
					text.Append(annotation.Body[record]);
					text.Append(Environment.NewLine);
				}
				note.Annotation = text.ToString().TrimEnd(Environment.NewLine.ToCharArray());
			}
		}
		
        
		/// <summary>
		/// Body[1] names the script type and lines from index 2 form the script. Unlike text notes,
		/// the trailing newline is kept.
		/// </summary>
		private static void Parse(MacroNote note, NoteParser annotation)
		{
			if (note != null)
			{
				if (annotation.Body.Count > 0)
				{
					note.Description = annotation.Body[0];
				}					
				if (annotation.Body.Count > 1)
				{
					note.ScriptType = annotation.Body[1];
				}					

				StringBuilder text = new StringBuilder();					
				for (int record = 2; record < annotation.Body.Count; record++)
				{						
					text.Append(annotation.Body[record]);			
					text.Append(Environment.NewLine);
				}
				note.Script = text.ToString();
			}			
		}

		
		/// <summary>
		/// Lines after the description are joined with newlines and handed to RedlineNoteReader,
		/// which builds the drawing elements.
		/// </summary>
		private static void Parse(RedlineNote note, NoteParser annotation)
		{
			if (note != null)
			{
				if (annotation.Body.Count > 0)
				{
					note.Description = annotation.Body[0];
				}	

				StringBuilder text = new StringBuilder();					
				for (int record = 1; record < annotation.Body.Count; record++)
				{
					text.Append(annotation.Body[record]);
					text.Append(Environment.NewLine);
				}
				note.DrawingElements = RedlineNoteReader.Parse(text.ToString());
			}
		}

        
		private static void Parse(CrossReferenceNote note, NoteParser annotation)
		{
			if (note != null)
			{
				int records;
				if (annotation.Body.Count > 0)
				{
					note.Description = annotation.Body[0];
				}			
				if (annotation.Body.Count > 1)
				{	// 2nd record contains Target Page/Bookmark.
					string line = annotation.Body[1];
					line = line.TrimStart('\"');
					line = line.TrimEnd('\"');

					CsvRecord target = new CsvRecord(line, true);				
				
					note.TargetPublisherCode = target.Name;							
					note.TargetBookCode = target.Field(0);						
					note.TargetPageReference = target.Field(1);												
					note.TargetItemId = target.Field(2);
					note.TargetBookmark = target.Field(3);
				}
				// The count must be parsed before the loop bound records + 3 is meaningful; zero
				// or negative skips the prompt.
				if (annotation.Body.Count <= 2 || !Int32.TryParse(annotation.Body[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out records))
					records = 0;
				
				if (annotation.Body.Count > 3 && records > 0)
				{					
					StringBuilder text = new StringBuilder();				
					for (int record = 3; (record < annotation.Body.Count) && (record < (records + 3)); record++)
					{	
						text.Append(annotation.Body[record]);
						text.Append(Environment.NewLine);
					}
					note.Prompt = text.ToString();
				}
			}			
		}

		
		private static void Parse(FilterNote note, NoteParser annotation)
		{
			if (note != null)
			{
				if (annotation.Body.Count > 0)
				{ 
					string[] descriptors = annotation.Body[0].Split(new char[]{'='});
					if (descriptors.Length > 0)
					{
						note.Name = descriptors[0];
					}
					if (descriptors.Length > 1)
					{
						note.Value = descriptors[1];
					}
				}
				StringBuilder text = new StringBuilder();				
				for (int record = 1; record < annotation.Body.Count; record++)
				{	
					text.Append(annotation.Body[record]);
					text.Append(Environment.NewLine);
				}
				note.Comment = text.ToString();
			}
		}

        
		/// <summary>
		/// Same layout as a cross-reference, except Body[1] holds the link itself with its
		/// surrounding quotes removed.
		/// </summary>
		private static void Parse(HyperlinkNote note, NoteParser annotation)
		{
			if (note != null)
			{
				int records;
				if (annotation.Body.Count > 0)
				{
					note.Description = annotation.Body[0];
				}			
				if (annotation.Body.Count > 1)
				{
					string line = annotation.Body[1];
					line = line.TrimStart('\"');
					line = line.TrimEnd('\"');

					note.Link = line;
				}
				if (annotation.Body.Count <= 2 || !Int32.TryParse(annotation.Body[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out records))
					records = 0;
				
				if (annotation.Body.Count > 3 && records > 0)
				{					
					StringBuilder text = new StringBuilder();				
					for (int record = 3; (record < annotation.Body.Count) && (record < (records + 3)); record++)
					{	
						text.Append(annotation.Body[record]);
						text.Append(Environment.NewLine);
					}
					note.Prompt = text.ToString();
				}
			}			
		}

		/// <summary>
		/// Same layout as a cross-reference, but with the bookmark name first and the trailing
		/// lines going to Comment.
		/// </summary>
		private static void Parse(Bookmark note, NoteParser annotation)
		{
			if (note != null)
			{
				int records;
				if (annotation.Body.Count > 0)
				{
					note.Name = annotation.Body[0];
				}			
				if (annotation.Body.Count > 1)
				{
					string line = annotation.Body[1];
					line = line.TrimStart('\"');
					line = line.TrimEnd('\"');

					CsvRecord target = new CsvRecord(line, true);

					// With no fifth field the record is read in the shorter layout of page, item
					// and bookmark, and the publisher and book are blanked.
					if (target[3] == null) // This is an old style format.
					{
						note.TargetPublisherCode = String.Empty;
						note.TargetBookCode = String.Empty;

						note.TargetPageReference = target.Name;
						note.TargetItemId = target.Field(0);
						note.TargetBookmark = target.Field(1);
					}
					else
					{
						note.TargetPublisherCode = target.Name;
						note.TargetBookCode = target.Field(0);

						note.TargetPageReference = target.Field(1);		
						note.TargetItemId = target.Field(2);
						note.TargetBookmark = target.Field(3);
					}
				}
				if (annotation.Body.Count <= 2 || !Int32.TryParse(annotation.Body[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out records))
					records = 0;
				
				if (annotation.Body.Count > 3 && records > 0)
				{					
					StringBuilder text = new StringBuilder();				
					for (int record = 3; (record < annotation.Body.Count) && (record < (records + 3)); record++)
					{	
						text.Append(annotation.Body[record]);
						text.Append(Environment.NewLine);
					}
					note.Comment = text.ToString();
				}
			}			
		}
		
		/// <summary>
		/// The first character of Body[1] is a type letter A to G in either case, and any other
		/// letter means InValue. The rest is the source, so "bPartNo" gives InReference from
		/// "PartNo". An empty Body[1] leaves both unset.
		/// </summary>
		private static void Parse(FieldMapping note, NoteParser annotation)
		{
			if (note != null)
			{
				if (annotation.Body.Count > 0)
				{
					note.Name = annotation.Body[0];
				}			
				if (annotation.Body.Count > 1 && annotation.Body[1].Length > 0)
				{
					char type = annotation.Body[1][0];

					switch(Char.ToUpperInvariant(type))
					{
						case 'A':
							note.Type = FieldMappingType.InValue;
							break;
						case 'B':
							note.Type = FieldMappingType.InReference;
							break;
						case 'C':
							note.Type = FieldMappingType.OutCompoundReference;
							break;
						case 'D':
							note.Type = FieldMappingType.OutCompoundValue;
							break;
						case 'E':
							note.Type = FieldMappingType.OutQuery;
							break;
						case 'F':
							note.Type = FieldMappingType.OutUpdate;
							break;
						case 'G':
							note.Type = FieldMappingType.OutValueReference;
							break;
						default:
							note.Type = FieldMappingType.InValue;
							break;
					}
					note.MappedFrom = annotation.Body[1].Substring(1);
				}
			}
		}

		/// <summary>
		/// Up to five lines are read by position: description, command line, then DDE service,
		/// topic and command. Any lines after the fifth are ignored.
		/// </summary>
		private static void Parse(ProgramNote note, NoteParser annotation)
		{
			if (note != null)
			{
				if (annotation.Body.Count > 0)
				{
					note.Description = annotation.Body[0];
				}			
				if (annotation.Body.Count > 1)
				{
					note.CommandLine = annotation.Body[1];
				}
				if (annotation.Body.Count > 2)
				{
					note.DdeServiceName = annotation.Body[2];
				}
				if (annotation.Body.Count > 3)
				{
					note.DdeTopicName = annotation.Body[3];
				}
				if (annotation.Body.Count > 4)
				{
					note.DdeCommandLine = annotation.Body[4];
				}
			}
		}
				
		/// <summary>
		/// Newlines go between lines rather than after each one, so ["N","1","2"] gives the value
		/// "1", a newline, "2" with no trailing newline.
		/// </summary>
		private static void Parse(ValueNote note, NoteParser annotation)
		{
			if (note != null)
			{
				if (annotation.Body.Count > 0)
				{
					note.Name = annotation.Body[0];
				}	

				StringBuilder text = new StringBuilder();				
				for (int value = 1; value < annotation.Body.Count; value++)
				{	
					if (value > 1)
					{
						text.Append(Environment.NewLine);
					}
					text.Append(annotation.Body[value]);
				}

				note.Value = text.ToString();
			}
		}

		/// <summary>
		/// Keeps the raw records unchanged: index 0 is the header, index 1 the supplementary record
		/// and the rest are data. RawData needs at least two entries.
		/// </summary>
		private static void Parse(UnknownNote note, NoteParser annotation)
		{
			if (note != null)
			{
				note.HeaderRecord = annotation.RawData[0];
				note.SupplementaryRecord = annotation.RawData[1];
				note.DataRecords.Clear();
				for (int value = 2; value < annotation.RawData.Count; value++)
				{	
					note.DataRecords.Add(annotation.RawData[value]);
				}
			}
		}
		
		/// <summary>
		/// Callers get the collection through Utility.DeepClone rather than the field itself; the
		/// result is null only when no collection exists.
		/// </summary>
		public override IPersist DomObject
		{
			get
			{
				if (notes != null)
				{
					return Utility.DeepClone(notes) as IPersist;
				}

				return null;
			}
		}

		public override CacheExpiryDependency CacheDependency
		{
			get
			{
				return cacheDependency;
			}
		}

		public override string CacheKey
		{
			get
			{
				return xmlCacheKey;
			}
		}



        /// <summary>
        /// Keeps only the identity parts down to the scope. Book scope drops the page reference,
        /// Publisher keeps only the publisher code, and any other scope keeps just the access. The
        /// remaining two arguments are always null and 0.
        /// </summary>
        public static string BuildCacheKey(string publisherCode, string bookCode,
            string masterBookCode, string pageReference,
            Access access, Scope scope)
        {
            switch (scope)
            {
                case Scope.Page:
                    return PersistIdentity.Notes(publisherCode, bookCode,
                        masterBookCode, pageReference, null, 0, access).ToString();
                case Scope.Book:
                    return PersistIdentity.Notes(publisherCode, bookCode,
                        masterBookCode, null, null, 0, access).ToString();
                case Scope.Publisher:
                    return PersistIdentity.Notes(publisherCode, null,
                        null, null, null, 0, access).ToString();
                default:
                    return PersistIdentity.Notes(null, null,
                        null, null, null, 0, access).ToString();
            }
        }
	}
}
