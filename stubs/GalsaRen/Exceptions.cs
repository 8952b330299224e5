// Stand-in for the viewer engine's exception types (Zallara.GalsaRen.Exceptions): the engine's own
// exception hierarchy that readers report in their Errors lists and that SafeIO throws.
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace Zallara.GalsaRen.Exceptions
{
    /// <summary>Base of every engine exception; message arguments are formatted into the message.</summary>
    [Serializable]
    public class BaseException : Exception
    {
        public BaseException() { }
        public BaseException(string message) : base(message) { }
        public BaseException(string message, Exception innerException) : base(message, innerException) { }
        public BaseException(string message, params object[] args) : base(Format(message, args)) { }
        protected BaseException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        protected static string Format(string message, object[] args)
        {
            if (message == null || args == null || args.Length == 0)
                return message;
            try { return string.Format(CultureInfo.CurrentCulture, message, args); }
            catch (FormatException) { return message; }
        }
    }

    /// <summary>Any I/O failure; the original exception is the InnerException.</summary>
    [Serializable]
    public class IOException : BaseException
    {
        public IOException(string message, Exception innerException) : base(message, innerException) { }
        protected IOException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class BookReadException : BaseException
    {
        public BookReadException(string message) : base(message) { }
        public BookReadException(string message, Exception innerException) : base(message, innerException) { }
        public BookReadException(string message, params object[] args) : base(message, args) { }
        protected BookReadException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>An operation stopped because the user or host cancelled it.</summary>
    [Serializable]
    public class CancelledException : BaseException
    {
        public CancelledException() { }
        public CancelledException(string message) : base(message) { }
        protected CancelledException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class BookNotFoundException : BaseException
    {
        public BookNotFoundException(string publisherCode, string bookCode, string message, params object[] args)
            : base(message, args)
        {
            PublisherCode = publisherCode;
            BookCode = bookCode;
        }
        protected BookNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        public string PublisherCode { get; private set; }
        public string BookCode { get; private set; }
    }

    [Serializable]
    public class PageNotFoundException : BaseException
    {
        public PageNotFoundException(string publisherCode, string bookCode, string pageReference, string message, params object[] args)
            : base(message, args)
        {
            PublisherCode = publisherCode;
            BookCode = bookCode;
            PageReference = pageReference;
        }
        protected PageNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        public string PublisherCode { get; private set; }
        public string BookCode { get; private set; }
        public string PageReference { get; private set; }
    }

    [Serializable]
    public class GraphicNotFoundException : BaseException
    {
        public GraphicNotFoundException(string message, params object[] args) : base(message, args) { }
        protected GraphicNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
