// Stand-in for the viewer engine's translated texts (Zallara.GalsaRen.Dom): a default text plus one text
// per language code.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Zallara.GalsaRen.Dom
{
    public interface ITranslation
    {
        string LanguageCode { get; }
        string TranslatedValue { get; }
    }

    [Serializable]
    public class Translation : ITranslation
    {
        public Translation(string languageCode, string translatedValue)
        {
            LanguageCode = languageCode;
            TranslatedValue = translatedValue;
        }

        public string LanguageCode { get; private set; }
        public string TranslatedValue { get; private set; }
    }

    /// <summary>
    /// Translations keyed by language code (case ignored). Count and enumeration cover the languages only;
    /// the indexer gives the default text for a language without a translation.
    /// </summary>
    [Serializable]
    public class TranslationCollection : IEnumerable<Translation>
    {
        private readonly List<Translation> _items = new List<Translation>();

        public TranslationCollection(string defaultTranslatedValue)
        {
            DefaultTranslatedValue = defaultTranslatedValue;
        }

        public TranslationCollection(TranslationCollection source)
        {
            DefaultTranslatedValue = source.DefaultTranslatedValue;
            _items.AddRange(source._items);
        }

        public string DefaultTranslatedValue { get; set; }

        public int Count
        {
            get { return _items.Count; }
        }

        public string this[string languageCode]
        {
            get
            {
                int index = IndexOf(languageCode);
                return index < 0 ? DefaultTranslatedValue : _items[index].TranslatedValue;
            }
            set { Add(languageCode, value); }
        }

        public bool Contains(string languageCode)
        {
            return IndexOf(languageCode) >= 0;
        }

        /// <summary>Adds a translation, replacing one for the same language.</summary>
        public void Add(Translation translation)
        {
            int index = IndexOf(translation.LanguageCode);
            if (index < 0)
                _items.Add(translation);
            else
                _items[index] = translation;
        }

        public void Add(string languageCode, string translatedValue)
        {
            Add(new Translation(languageCode, translatedValue));
        }

        public void Clear()
        {
            _items.Clear();
        }

        /// <summary>Takes the other collection's languages that this one lacks.</summary>
        public void Merge(TranslationCollection other)
        {
            if (other == null)
                return;
            foreach (Translation translation in other._items)
                if (!Contains(translation.LanguageCode))
                    _items.Add(translation);
        }

        public IEnumerator<Translation> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private int IndexOf(string languageCode)
        {
            return _items.FindIndex(t => string.Equals(t.LanguageCode, languageCode, StringComparison.OrdinalIgnoreCase));
        }
    }
}
