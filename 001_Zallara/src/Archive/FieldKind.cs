namespace Archive
{
    /// <summary>Types of page strings</summary>
    internal enum FieldKind
    {
        /// <summary>The string is plain text</summary>
        Text,
       
        /// <summary>The string contains cross reference details (page, offset and session)</summary>
        CrossReference,

        /// <summary>The string contains filters, which control how text is displayed</summary>
        Filter,

        /// <summary>The string contains hyperlink information (format and filename)</summary>
        Hyperlink,

        /// <summary>The string contains the name of a bookmark</summary>
        Bookmark,

        /// <summary>The string contains a Mapping class identifier</summary>
        FieldMapping,

        /// <summary>The string contains a run external</summary>
        ProgramExecution,

        /// <summary>The string contains a value class identifier</summary>
        Value,

        /// <summary>The string contains a macro</summary>
        Macro,

        /// <summary>The string contains Redlining information, which controls color of text on a page</summary>
        Redline,

        /// <summary>The string was not one of the above</summary>
        Unknown
    }
}
