// Stand-in for the viewer engine's notes DOM (Zallara.GalsaRen.Dom.Notes): user and publisher notes
// (annotations) on a publisher, book or page, their collection, and note categories.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;

namespace Zallara.GalsaRen.Dom.Notes
{
    /// <summary>
    /// Where a note is visible; ordered from widest to narrowest. Global and None are the same (no publisher),
    /// as are Publisher and Publication.
    /// </summary>
    public enum Scope
    {
        Global = 0,
        Publisher = 1,
        Book = 2,
        Page = 3,
        None = Global,
        Publication = Publisher
    }

    /// <summary>
    /// Who owns a note or category store. Published (the publisher's own files) is also named Publisher,
    /// GalsaRen and MANUAL; Public also Project and PUBLIC; Private also PRIVATE.
    /// </summary>
    public enum Access
    {
        Published = 0,
        Public = 1,
        Private = 2,
        Publisher = Published,
        GalsaRen = Published,
        MANUAL = Published,
        Project = Public,
        PUBLIC = Public,
        PRIVATE = Private
    }

    /// <summary>
    /// Edit state of a note or category. Saved (as stored) is also CLEAN and User (loaded from a file);
    /// Added also Original and NEW; Modified also Edited and UPDATED; Removed also Deleted and DELETED.
    /// </summary>
    public enum Status
    {
        Saved = 0,
        Added = 1,
        Modified = 2,
        Removed = 3,
        CLEAN = Saved,
        User = Saved,
        Original = Added,
        NEW = Added,
        Edited = Modified,
        UPDATED = Modified,
        Deleted = Removed,
        DELETED = Removed
    }

    /// <summary>What a note is attached to, beyond its scope.</summary>
    public enum Association
    {
        None,
        Parts,
        Items,
        Pictures
    }

    public enum NoteBehaviour
    {
        NotList,
        OnList,
        OffList,
        CommentForList
    }

    /// <summary>
    /// Field mapping kinds. The note file stores them as letters A-G; each writer name and the reader name
    /// for the same letter are one value (FieldId/InValue = A ... Context/OutValueReference = G).
    /// </summary>
    public enum FieldMappingType
    {
        FieldId = 0,
        Xpath = 1,
        Base = 2,
        Database = 3,
        Format = 4,
        Language = 5,
        Context = 6,
        InValue = FieldId,
        InReference = Xpath,
        OutCompoundReference = Base,
        OutCompoundValue = Database,
        OutQuery = Format,
        OutUpdate = Language,
        OutValueReference = Context
    }

    [Serializable]
    public abstract class Note
    {
        private string _publisherCode = string.Empty;
        private string _bookCode = string.Empty;
        private string _pageReference = string.Empty;
        private string _itemId = string.Empty;
        private string _partNumber = string.Empty;

        public int Id { get; set; }
        public DateTime TimeStamp { get; set; }
        public string PublisherCode { get { return _publisherCode; } set { _publisherCode = value ?? string.Empty; } }
        public string BookCode { get { return _bookCode; } set { _bookCode = value ?? string.Empty; } }
        public string PageReference { get { return _pageReference; } set { _pageReference = value ?? string.Empty; } }
        public string ItemId { get { return _itemId; } set { _itemId = value ?? string.Empty; } }
        public string PartNumber { get { return _partNumber; } set { _partNumber = value ?? string.Empty; } }
        public int PictureNumber { get; set; }
        public Access Access { get; set; }
        public Status Status { get; set; }

        /// <summary>The stored note this one is an edited copy of.</summary>
        public Note OriginalNote { get; set; }

        public Scope Scope
        {
            get { return GetScope(PublisherCode, BookCode, PageReference); }
        }

        /// <summary>Parts when a part number is set, else Items for an item id, Pictures for a picture number.</summary>
        public Association Association
        {
            get
            {
                if (PartNumber.Length > 0) return Association.Parts;
                if (ItemId.Length > 0) return Association.Items;
                if (PictureNumber > 0) return Association.Pictures;
                return Association.None;
            }
        }

        /// <summary>The narrowest scope the codes give.</summary>
        public static Scope GetScope(string publisherCode, string bookCode, string pageReference)
        {
            if (!string.IsNullOrEmpty(pageReference)) return Scope.Page;
            if (!string.IsNullOrEmpty(bookCode)) return Scope.Book;
            if (!string.IsNullOrEmpty(publisherCode)) return Scope.Publisher;
            return Scope.Global;
        }
    }

    [Serializable]
    public abstract class CategorizedNote : Note
    {
        private string _category = string.Empty;
        public string Category { get { return _category; } set { _category = value ?? string.Empty; } }
    }

    [Serializable]
    public abstract class ListNote : CategorizedNote
    {
        public NoteBehaviour Behaviour { get; set; }
        public bool IsListNote { get; set; }
    }

    [Serializable]
    public abstract class TranslatedNote : ListNote
    {
        private string _languageCode = string.Empty;
        private string _group = string.Empty;
        public string LanguageCode { get { return _languageCode; } set { _languageCode = value ?? string.Empty; } }
        public string Group { get { return _group; } set { _group = value ?? string.Empty; } }
    }

    [Serializable]
    public class TextNote : TranslatedNote
    {
        private string _description = string.Empty;
        private string _annotation = string.Empty;
        public bool HideCaption { get; set; }
        public int Height { get; set; }
        public int Width { get; set; }
        public string Description { get { return _description; } set { _description = value ?? string.Empty; } }
        public string Annotation { get { return _annotation; } set { _annotation = value ?? string.Empty; } }
    }

    [Serializable]
    public class CrossReferenceNote : TranslatedNote
    {
        private string _description = string.Empty, _prompt = string.Empty;
        private string _pub = string.Empty, _book = string.Empty, _page = string.Empty, _item = string.Empty, _bookmark = string.Empty;
        public string Description { get { return _description; } set { _description = value ?? string.Empty; } }
        public string TargetPublisherCode { get { return _pub; } set { _pub = value ?? string.Empty; } }
        public string TargetBookCode { get { return _book; } set { _book = value ?? string.Empty; } }
        public string TargetPageReference { get { return _page; } set { _page = value ?? string.Empty; } }
        public string TargetItemId { get { return _item; } set { _item = value ?? string.Empty; } }
        public string TargetBookmark { get { return _bookmark; } set { _bookmark = value ?? string.Empty; } }
        public string Prompt { get { return _prompt; } set { _prompt = value ?? string.Empty; } }
    }

    [Serializable]
    public class FilterNote : TranslatedNote
    {
        private string _name = string.Empty, _value = string.Empty, _comment = string.Empty;
        public string Name { get { return _name; } set { _name = value ?? string.Empty; } }
        public string Value { get { return _value; } set { _value = value ?? string.Empty; } }
        public string Comment { get { return _comment; } set { _comment = value ?? string.Empty; } }
    }

    /// <summary>The target of a hyperlink note.</summary>
    [Serializable]
    public class Hyperlink
    {
        public Hyperlink(string address)
        {
            Address = address ?? string.Empty;
        }

        public string Address { get; private set; }
    }

    [Serializable]
    public class HyperlinkNote : TranslatedNote
    {
        private string _description = string.Empty, _link = string.Empty, _prompt = string.Empty;
        public string Description { get { return _description; } set { _description = value ?? string.Empty; } }
        /// <summary>The link address as text; Hyperlink gives the same address.</summary>
        public string Link { get { return _link; } set { _link = value ?? string.Empty; } }
        public Hyperlink Hyperlink { get { return new Hyperlink(_link); } }
        public string Prompt { get { return _prompt; } set { _prompt = value ?? string.Empty; } }
    }

    [Serializable]
    public class Bookmark : TranslatedNote
    {
        private string _name = string.Empty, _comment = string.Empty;
        private string _pub = string.Empty, _book = string.Empty, _page = string.Empty, _item = string.Empty, _bookmark = string.Empty;
        public string Name { get { return _name; } set { _name = value ?? string.Empty; } }
        public string TargetPublisherCode { get { return _pub; } set { _pub = value ?? string.Empty; } }
        public string TargetBookCode { get { return _book; } set { _book = value ?? string.Empty; } }
        public string TargetPageReference { get { return _page; } set { _page = value ?? string.Empty; } }
        public string TargetItemId { get { return _item; } set { _item = value ?? string.Empty; } }
        public string TargetBookmark { get { return _bookmark; } set { _bookmark = value ?? string.Empty; } }
        public string Comment { get { return _comment; } set { _comment = value ?? string.Empty; } }
    }

    [Serializable]
    public class FieldMapping : TranslatedNote
    {
        private string _name = string.Empty, _mappedFrom = string.Empty;
        public string Name { get { return _name; } set { _name = value ?? string.Empty; } }
        public FieldMappingType Type { get; set; }
        public string MappedFrom { get { return _mappedFrom; } set { _mappedFrom = value ?? string.Empty; } }
    }

    [Serializable]
    public class MacroNote : TranslatedNote
    {
        private string _description = string.Empty, _scriptType = string.Empty, _script = string.Empty;
        public string Description { get { return _description; } set { _description = value ?? string.Empty; } }
        public string ScriptType { get { return _scriptType; } set { _scriptType = value ?? string.Empty; } }
        public string Script { get { return _script; } set { _script = value ?? string.Empty; } }
    }

    [Serializable]
    public class RedlineNote : TranslatedNote
    {
        private string _description = string.Empty, _drawing = string.Empty;
        public string Description { get { return _description; } set { _description = value ?? string.Empty; } }
        /// <summary>The drawing as redline XML text (see Content.Notes.RedlineNoteReader/Writer).</summary>
        public string DrawingElements { get { return _drawing; } set { _drawing = value ?? string.Empty; } }
    }

    [Serializable]
    public class ProgramNote : TranslatedNote
    {
        private string _description = string.Empty, _commandLine = string.Empty;
        private string _service = string.Empty, _topic = string.Empty, _ddeCommand = string.Empty;
        public string Description { get { return _description; } set { _description = value ?? string.Empty; } }
        public string CommandLine { get { return _commandLine; } set { _commandLine = value ?? string.Empty; } }
        public string DdeServiceName { get { return _service; } set { _service = value ?? string.Empty; } }
        public string DdeTopicName { get { return _topic; } set { _topic = value ?? string.Empty; } }
        public string DdeCommandLine { get { return _ddeCommand; } set { _ddeCommand = value ?? string.Empty; } }
    }

    [Serializable]
    public class ValueNote : TranslatedNote
    {
        private string _name = string.Empty, _value = string.Empty;
        public string Name { get { return _name; } set { _name = value ?? string.Empty; } }
        public string Value { get { return _value; } set { _value = value ?? string.Empty; } }
    }

    /// <summary>A note of a type this engine does not know, kept as its raw records.</summary>
    [Serializable]
    public class UnknownNote : Note
    {
        private string _header = string.Empty, _supplementary = string.Empty;
        private readonly List<string> _dataRecords = new List<string>();
        public string HeaderRecord { get { return _header; } set { _header = value ?? string.Empty; } }
        public string SupplementaryRecord { get { return _supplementary; } set { _supplementary = value ?? string.Empty; } }
        public IList<string> DataRecords { get { return _dataRecords; } }
    }

    /// <summary>
    /// The notes of one identity. A note matches another (IndexOf, Remove) when it is the same object or has
    /// the same id, access and publisher/book/page codes, so a deep copy finds its stored note.
    /// </summary>
    [Serializable]
    public class NoteCollection : IPersist, IEnumerable<Note>
    {
        private readonly List<Note> _notes = new List<Note>();
        private readonly Dictionary<string, bool> _canCreate = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        public NoteCollection(string name, string publisherCode, string bookCode, string masterBookCode, string pageReference)
        {
            Name = name;
            PublisherCode = publisherCode;
            BookCode = bookCode;
            MasterBookCode = masterBookCode;
            PageReference = pageReference;
        }

        public string Name { get; private set; }
        public string PublisherCode { get; private set; }
        public string BookCode { get; private set; }
        public string MasterBookCode { get; private set; }
        public string PageReference { get; private set; }

        public int Count
        {
            get { return _notes.Count; }
        }

        public void Add(Note note)
        {
            _notes.Add(note);
        }

        public bool Remove(Note note)
        {
            int index = IndexOf(note);
            if (index < 0)
                return false;
            _notes.RemoveAt(index);
            return true;
        }

        public int IndexOf(Note note)
        {
            if (note == null)
                return -1;
            int index = _notes.IndexOf(note);
            return index >= 0 ? index : _notes.FindIndex(n => SameNote(n, note));
        }

        public void Clear()
        {
            _notes.Clear();
        }

        public void Merge(IEnumerable<Note> notes)
        {
            if (notes != null)
                _notes.AddRange(notes);
        }

        /// <summary>Takes the other collection's notes and its create permissions.</summary>
        public void Merge(NoteCollection notes)
        {
            if (notes == null)
                return;
            _notes.AddRange(notes._notes);
            foreach (KeyValuePair<string, bool> flag in notes._canCreate)
                _canCreate[flag.Key] = flag.Value;
        }

        /// <summary>Records whether notes of this access and scope can be created (for the book code given).</summary>
        public void SetCanCreate(Access access, Scope scope, string bookCode, bool canCreate)
        {
            _canCreate[CreateKey(access, scope, bookCode)] = canCreate;
        }

        public IEnumerator<Note> GetEnumerator()
        {
            return _notes.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private static string CreateKey(Access access, Scope scope, string bookCode)
        {
            return (int)access + "|" + (int)scope + "|" + (bookCode ?? string.Empty);
        }

        private static bool SameNote(Note a, Note b)
        {
            return a.Id == b.Id && a.Access == b.Access && a.GetType() == b.GetType()
                && string.Equals(a.PublisherCode, b.PublisherCode, StringComparison.OrdinalIgnoreCase)
                && string.Equals(a.BookCode, b.BookCode, StringComparison.OrdinalIgnoreCase)
                && string.Equals(a.PageReference, b.PageReference, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>A note category: a code, its image, and its text in one language.</summary>
    [Serializable]
    public class Category
    {
        public Category(Access access, string code, string publisherCode, string imageId, bool isPredefinedImage, bool visible,
            string languageCode, string translation, DateTime timeStamp)
        {
            Access = access;
            Code = code;
            PublisherCode = publisherCode;
            ImageId = imageId;
            IsPredefinedImage = isPredefinedImage;
            Visible = visible;
            LanguageCode = languageCode;
            Translation = translation;
            TimeStamp = timeStamp;
        }

        public Access Access { get; set; }
        public string Code { get; set; }
        public string PublisherCode { get; set; }
        public string ImageId { get; set; }
        public bool IsPredefinedImage { get; set; }
        public bool Visible { get; set; }
        public string LanguageCode { get; set; }
        public string Translation { get; set; }
        public DateTime TimeStamp { get; set; }
        public Status Status { get; set; }

        /// <summary>The stored category this one is an edited copy of.</summary>
        public Category OriginalCategory { get; set; }
    }

    /// <summary>Note categories from every store, with the category images and which stores can be written.</summary>
    [Serializable]
    public class CategoryCollection : IPersist, IEnumerable<Category>
    {
        private readonly List<Category> _categories = new List<Category>();
        private readonly Dictionary<Access, bool> _canWrite = new Dictionary<Access, bool>();

        /// <summary>The user's own category images (one strip of square icons).</summary>
        public Bitmap PrivateImages { get; set; }

        /// <summary>The images supplied with the publisher's categories.</summary>
        public Bitmap SuppliedImages { get; set; }

        public int Count
        {
            get { return _categories.Count; }
        }

        public void Add(Category category)
        {
            _categories.Add(category);
        }

        /// <summary>Takes the other collection's categories and write permissions.</summary>
        public void Merge(CategoryCollection categories)
        {
            if (categories == null)
                return;
            _categories.AddRange(categories._categories);
            foreach (KeyValuePair<Access, bool> flag in categories._canWrite)
                _canWrite[flag.Key] = flag.Value;
        }

        public void SetCanWrite(Access access, bool canWrite)
        {
            _canWrite[access] = canWrite;
        }

        public bool CanWrite(Access access)
        {
            bool result;
            return _canWrite.TryGetValue(access, out result) && result;
        }

        public IEnumerator<Category> GetEnumerator()
        {
            return _categories.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
