namespace Zallara.GalsaRen.Provider.Content.File
{
    /// <summary>The possible classTypes for a string on the General pages of a book</summary>
    public enum GeneralStringClassType
    {
        /// <summary>Identifies the class as unknown</summary>
        Unknown,

        /// <summary>Identifies the class as a text class</summary>
        General,

        /// <summary>Identifies the class as a ListField class</summary>
        ListField,

        /// <summary>Identifies the class as Picture 1 class</summary>
        PictureFieldFirst,

        /// <summary>Identifies the class as Picture 26 class</summary>
        PictureFieldTwentySixth = 28,

        /// <summary>Identifies the class as a BookField class</summary>
        BookField,

        /// <summary>Identifies the class as a Picture class</summary>
        PictureField,

        /// <summary>Identifies the class as a Hidden class</summary>
        Hidden
    }
}
