using System.Collections.Generic;
using Zallara.GalsaRen.Common.Collections;
using Zallara.GalsaRen.Dom.Reader;
using Zallara.GalsaRen.Exceptions;

namespace Annotations
{
    /// <summary>
    /// A name and value read from XML, handed to a Dom field or attribute.
    /// </summary>
    internal class XmlNameValue : IFieldReader, IDomReader
    {
        private readonly string _name;
        private readonly string _value;

        public XmlNameValue(string name, string value)
        {
            _name = name;
            _value = value;
        }

        public string Name { get { return _name; } }

        public string Value { get { return _value; } }

        public IEnumerable<BaseException> Errors
        {
            get { return CollectionsHelper.ZeroElementEnumerable<BaseException>(); }
        }
    }
}
