/*
 * A Catalog node for one category code: it inherits the book and subcategory tree from Catalog and
 * adds the code plus its translated names, looked up in the publisher's category translations.
 */
using System;
using System.Collections.Generic;

using Dom = Zallara.GalsaRen.Dom;
using ProviderApi = Zallara.GalsaRen.ProviderApi;

using Zallara.GalsaRen.Common.Collections;

namespace Zallara.GalsaRen.Provider.Persist {
    /// <summary>
    /// Category in catalog.
    /// </summary>
    public sealed class Category : Catalog, IPersistCategory {
        private string categoryCode;
        private Dom.TranslationCollection bookCategoryTranslation;

        internal Category(string categoryCode, Publisher publisher) : base(publisher) {
            this.categoryCode = categoryCode;
            // A code with no stored translations gets a new collection built from the code itself.
            if (!publisher.BookCategoryTranslations.TryGetValue(categoryCode, out this.bookCategoryTranslation))
                this.bookCategoryTranslation = new Zallara.GalsaRen.Dom.TranslationCollection(categoryCode);

        }

        /// <summary>
        /// Code for this category.
        /// </summary>
        public string CategoryCode {
            get { return this.categoryCode; }
        }

        /// <summary>
        /// Description for this category.
        /// </summary>
        public string CategoryDescription {
            // Returns the code itself; translated names come from CategoryDescriptionTranslations.
            get { return this.categoryCode; }
        }

        /// <summary>
        /// Translations for category description.
        /// </summary>
        public System.Collections.Generic.IDictionary<string, string> CategoryDescriptionTranslations {
            // Builds a fresh case-insensitive copy on each call, so changes made by the caller
            // don't reach the stored translations.
            get {
                Dictionary<string, string> categoryNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                CollectionsHelper.ForEach(this.bookCategoryTranslation, delegate(Dom.ITranslation t) { categoryNames.Add(t.LanguageCode, t.TranslatedValue); });
                return categoryNames;
            }
        }
    }
}
